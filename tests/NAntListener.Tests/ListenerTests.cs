/*
 * Runs the NAnt runner as a child process against build files written to a fresh temp folder,
 * passing the listener, through a -D property, the URI of a DebugService published over this
 * process's IPC channel. The service's handlers record each event as a string in a locked list,
 * and each test compares that list with the sequence of events, names and line:column positions it
 * expects. Start publishes the service under a new URI, writes main.build and launches NAnt.
 * Finish reads the output, then waits for the exit and checks the exit code. One test pauses the
 * build at a task by clearing CanContinue, then reads and writes properties through the service
 * before letting it go on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using NAntBuilder.NAntListener;
using Xunit;

namespace NAntListener.Tests
{
	// Each test plays NAntBuilder's debugger: it publishes a DebugService and runs NAnt with the listener.
	public class ListenerTests
	{
		/// <summary>
		/// Static, so the channel is created and registered once for every test in the process; the
		/// process id in its name keeps two test runs from using the same pipe name.
		/// </summary>
		static readonly IpcServerChannel channel = Register();
		static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// CanContinue starts true, so a build runs straight through unless a test clears it.
		/// </summary>
		readonly DebugService service = new DebugService { CanContinue = true };
		readonly List<string> events = new List<string>();
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder, named by a
		/// GUID in the dash-free "N" format.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Holds the message from the last ProjectFinished event; the passing test expects it to be
		/// null.
		/// </summary>
		string error;

		static IpcServerChannel Register()
		{
			IpcServerChannel server = new IpcServerChannel("NAntListenerTests" + Process.GetCurrentProcess().Id);
			ChannelServices.RegisterChannel(server, false);
			return server;
		}

		public ListenerTests()
		{
			Directory.CreateDirectory(dir);
			service.ProjectStarted += (name, line, col) => Add("ProjectStarted " + name + " " + line + ":" + col);
			// Only line and column go into the event text, so the failure message is checked on
			// its own; a build that succeeds is expected to report 0:0.
			service.ProjectFinished += (message, line, col) => { error = message; Add("ProjectFinished " + line + ":" + col); };
			service.TargetStarted += (name, line, col) => Add("TargetStarted " + name + " " + line + ":" + col);
			service.TargetFinished += name => Add("TargetFinished " + name);
			service.TaskStarted += (name, line, col) => Add("TaskStarted " + name + " " + line + ":" + col);
			service.TaskFinished += name => Add("TaskFinished " + name);
			service.MessageLogged += (message, level) => Add("MessageLogged " + message + " " + level);
		}

		void Add(string e)
		{
			// Remoting calls add events on their own threads while the test thread may be reading
			// the list in Events().
			lock (events)
				events.Add(e);
		}

		string[] Events()
		{
			lock (events)
				return events.ToArray();
		}

		Process Start(string build, string arguments = "")
		{
			string uri = Guid.NewGuid().ToString("N");
			RemotingServices.Marshal(service, uri);
			File.WriteAllText(Path.Combine(dir, "main.build"), build);
			// Output is redirected so that Finish can return what the echo tasks printed.
			return Process.Start(new ProcessStartInfo(Path.Combine(bin, "NAnt.exe"),
				"-buildfile:" + Path.Combine(dir, "main.build") + " -extension:" + Path.Combine(bin, "NAntListener.dll")
				+ " -listener:NAntBuilder.NAntListener.Listener -D:" + DebugService.DebuggerUriName + "="
				+ channel.GetChannelUri() + "/" + uri + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
		}

		static string Finish(Process nant, int exitCode)
		{
			// The output is read to the end before waiting, so the child can't block on a full
			// output pipe while the test waits for it to exit.
			string output = nant.StandardOutput.ReadToEnd();
			Assert.True(nant.WaitForExit(60000));
			Assert.Equal(exitCode, nant.ExitCode);
			return output;
		}

		[Fact]
		public void ReportsProjectTargetsTasksAndMessages()
		{
			Finish(Start(@"<project name=""demo"" default=""build"">
	<target name=""init"">
		<property name=""who"" value=""world""/>
	</target>
	<target name=""build"" depends=""init"">
		<echo message=""hello ${who}""/>
	</target>
</project>"), 0);
			// Positions are 1-based, and the column is that of the element's name: the
			// tab-indented "<target" has the tab at column 1 and "<" at column 2, so it gives 2:3.
			// init runs before build because build depends on it.
			Assert.Equal(new[] {
				"ProjectStarted demo 1:2",
				"TargetStarted init 2:3", "TaskStarted property 3:4", "TaskFinished property", "TargetFinished init",
				"TargetStarted build 5:3", "TaskStarted echo 6:4", "MessageLogged hello world 0", "TaskFinished echo", "TargetFinished build",
				"ProjectFinished 0:0" }, Events());
			Assert.Null(error);
		}

		[Fact]
		public void WaitsWhilePausedAndHandsPropertiesBothWays()
		{
			// This handler runs after the constructor's, so the build stops at the echo task,
			// while the property task before it passes.
			service.TaskStarted += (name, line, col) => service.CanContinue = name != "echo";
			// -D properties become read-only in the runner; the test expects nant.tasks.echo to be
			// left out of the service's property list.
			Process nant = Start(@"<project name=""props"">
	<property name=""greeting"" value=""hello""/>
	<echo message=""greeting=${greeting}""/>
</project>", "-D:mode=release -D:nant.tasks.echo=true");
			// Polls for up to 600 × 100 ms = 60 s for the echo task to start, then waits another
			// 500 ms to see that the build stays paused and reports nothing more.
			for (int i = 0; i < 600 && !Events().Contains("TaskStarted echo 3:3"); i++)
				Thread.Sleep(100);
			Thread.Sleep(500);
			Assert.False(nant.HasExited);
			Assert.Equal("TaskStarted echo 3:3", Events().Last());

			PropertyInfo[] properties = service.Properties;
			Assert.Equal(new[] { "greeting", "mode" }, properties.Select(p => p.Name).OrderBy(n => n));
			properties.Single(p => p.Name == "greeting").Value = "changed";
			// mode came from -D and is read-only, so writing it is expected to throw with this
			// message; greeting was set by a property task and can be changed.
			Exception refused = Assert.Throws<Exception>(() => properties.Single(p => p.Name == "mode").Value = "debug");
			Assert.Equal("The property is read only", refused.Message);
			service.CanContinue = true;

			// The runner reads echo's message attribute only after TaskStarted, so ${greeting}
			// picks up the value changed while paused.
			Assert.Contains("greeting=changed", Finish(nant, 0));
		}

		[Fact]
		public void ReportsTheFailureWithItsLocation()
		{
			Finish(Start(@"<project name=""broken"">
	<target name=""go"">
		<fail message=""stop here""/>
	</target>
</project>", "go"), 1);
			// TaskFinished and TargetFinished still arrive because the runner fires them in
			// finally blocks; ProjectFinished carries the location of the fail element, 3:4.
			Assert.Equal(new[] {
				"ProjectStarted broken 1:2", "TargetStarted go 2:3", "TaskStarted fail 3:4", "TaskFinished fail", "TargetFinished go",
				"ProjectFinished 3:4" }, Events());
			Assert.Contains("stop here", error);
		}

		[Fact]
		public void IgnoresANestedBuild()
		{
			// Written next to main.build because the nant task resolves buildfile relative to the
			// outer build file's folder.
			File.WriteAllText(Path.Combine(dir, "inner.build"), @"<project name=""inner"" default=""t""><target name=""t""><echo message=""inside""/></target></project>");
			string output = Finish(Start(@"<project name=""outer"" default=""all"">
	<target name=""all"">
		<nant buildfile=""inner.build""/>
		<echo message=""after""/>
	</target>
</project>"), 0);
			Assert.Contains("inside", output);
			// The inner build prints "inside", yet none of its events are expected in this list.
			Assert.Equal(new[] {
				"ProjectStarted outer 1:2", "TargetStarted all 2:3", "TaskStarted nant 3:4", "TaskFinished nant",
				"TaskStarted echo 4:4", "MessageLogged after 0", "TaskFinished echo", "TargetFinished all", "ProjectFinished 0:0" }, Events());
		}
	}
}
