// Plays the NAntBuilder debugger's side: publishes a DebugService, runs NAnt with the listener and steps through the build.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using NAntBuilder.NAntListener;

namespace NAntBuilder.Debugger
{
	static class Program
	{
		/// <summary>
		/// The service's events are raised by calls arriving from the NAnt process; the handlers
		/// signal paused to hand the stop over to the main thread.
		/// </summary>
		static readonly DebugService service = new DebugService();
		/// <summary>
		/// An AutoResetEvent resets itself after it wakes one WaitOne, so each signal leads to one
		/// Step.
		/// </summary>
		static readonly AutoResetEvent paused = new AutoResetEvent(false);

		/// <summary>
		/// CanContinue is cleared before the signal, so the build is already held when Step runs;
		/// Step sets it back at the end.
		/// </summary>
		static void Pause()
		{
			service.CanContinue = false;
			paused.Set();
		}

		static int Main(string[] args)
		{
			// The process id keeps the pipe names of several debuggers apart; the same name goes
			// into the URI given to NAnt.
			string port = "NAntBuilderDebugger" + Process.GetCurrentProcess().Id;
			ChannelServices.RegisterChannel(new IpcServerChannel(port), false);
			RemotingServices.Marshal(service, "DebugService");
			service.ProjectStarted += (name, line, col) => Console.WriteLine("Project started: {0} at {1}:{2}", name, line, col);
			service.ProjectFinished += (error, line, col) => Console.WriteLine("Project finished: {0} at {1}:{2}", error ?? "no error", line, col);
			service.TargetStarted += (name, line, col) => { Console.WriteLine("Target started: {0} at {1}:{2}", name, line, col); Pause(); };
			service.TargetFinished += name => Console.WriteLine("Target finished: {0}", name);
			service.TaskStarted += (name, line, col) => { Console.WriteLine("Task started: {0} at {1}:{2}", name, line, col); Pause(); };
			service.TaskFinished += name => Console.WriteLine("Task finished: {0}", name);
			service.MessageLogged += (message, level) => Console.WriteLine("Message ({1}): {0}", message, level);

			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Each argument is quoted so that one containing spaces stays a single argument.
			Process nant = Process.Start(new ProcessStartInfo(Path.Combine(dir, "NAnt.exe"),
				string.Join(" ", args.Select(arg => "\"" + arg + "\"")) + " \"-extension:" + Path.Combine(dir, "NAntListener.dll")
				+ "\" -listener:NAntBuilder.NAntListener.Listener -D:" + DebugService.DebuggerUriName + "=ipc://" + port + "/DebugService") { UseShellExecute = false });
			// The 100 ms timeout lets the loop notice that NAnt has exited even when no pause
			// comes.
			while (!nant.HasExited) {
				if (paused.WaitOne(100))
					Step();
			}
			return nant.ExitCode;
		}

		// Lists the build's properties, takes name=value lines until an empty one or the end of input, then lets the build go on
		static void Step()
		{
			foreach (PropertyInfo property in service.Properties)
				Console.WriteLine("  {0} = {1}{2}", property.Name, property.Value, property.IsReadOnly ? " (read-only)" : "");
			Console.WriteLine("Paused: name=value changes a property, an empty line goes on");
			string line;
			while (!string.IsNullOrEmpty(line = Console.ReadLine())) {
				// Matches on the "name=" prefix, so "greeting=hi" finds greeting and Substring(9)
				// gives "hi"; any further "=" stays in the value.
				PropertyInfo property = service.Properties.FirstOrDefault(p => line.StartsWith(p.Name + "="));
				if (property == null)
					Console.WriteLine("No property " + line);
				else try {
					// Writing a read-only property throws; the message is printed and the loop
					// takes the next line.
					property.Value = line.Substring(property.Name.Length + 1);
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}
			service.CanContinue = true;
		}
	}
}
