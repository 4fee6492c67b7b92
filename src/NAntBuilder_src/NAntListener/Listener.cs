/*
 * Implements a NAnt build listener that reports build progress to an external debugger over IPC
 * remoting and pauses the build at each target and task. BuildStarted reads the debugger URI from
 * a project property, connects a DebugService proxy and sends the first property snapshot. Later
 * events forward names and source positions through the proxy's On... methods. At target and task
 * starts the listener polls until CanContinue is true, then copies back property values edited on
 * the debugger side. Any failure shows a message box and kills the NAnt process.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using NAnt.Core;
using System.Collections.Generic;

namespace NAntBuilder.NAntListener
{
	public class Listener : IBuildListener
	{
		/// <summary>
		/// Poll interval in milliseconds while waiting for CanContinue.
		/// </summary>
		private const int DebuggerLoopTime = 100;
		
		private Project project;
		private DebugService debugService;
		/// <summary>
		/// False after a further BuildStarted arrives while a project is already held; every
		/// handler except BuildFinished then returns early.
		/// </summary>
		private bool enabled = true;
		
		// Constructor for NAnt
		public Listener()
		{
		}
		
		/// <summary>
		/// Shows the message, then terminates the current process, so code after a LogError call is
		/// not expected to run.
		/// </summary>
		private static void LogError(string errorMsg)
		{
			MessageBox.Show(errorMsg, "NAntBuilder");
			Process.GetCurrentProcess().Kill();
			Process.GetCurrentProcess().WaitForExit();
		}
		
		private void ConnectToDebugger(string uri)
		{
			try {
				IpcClientChannel channel = new IpcClientChannel();
				ChannelServices.RegisterChannel(channel, false);
				
				// Activator.GetObject only builds a proxy without contacting the server, so a bad
				// URI typically surfaces at the first remote call.
				debugService = (DebugService)Activator.GetObject(typeof(DebugService), uri);
			} catch (Exception ex) {
				LogError("Connect debug service failed\n" + ex.ToString());
			}
		}
		
		static Location GetElementLocation(Element elem)
		{
			// Reads the Location property by reflection, including non-public accessors; the
			// as-cast yields null if the result is not a Location.
			object loc = typeof(Element).InvokeMember("Location",
			                                          BindingFlags.DeclaredOnly |
			                                          BindingFlags.Public |
			                                          BindingFlags.NonPublic |
			                                          BindingFlags.Instance |
			                                          BindingFlags.GetProperty,
			                                          null, elem, null);
			return loc as Location;
		}
		
		public static Location GetProjectLocation(Project project)
		{
			string fname = project.BuildFileLocalName;
			try {
				XmlTextReader reader = new XmlTextReader(fname);
				reader.XmlResolver = null;
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.Element
					    && reader.Name == "project") {
						return new Location(fname,
						                   reader.LineNumber,
						                   reader.LinePosition);
					}
				}
			} catch (XmlException) {
			}
			return new Location(fname, 1, 1);
		}
		
		void SendProperties()
		{
			// Does nothing before the project is known and the proxy is connected.
			if (project == null || debugService == null)
				return;
			
			List<PropertyInfo> list = new List<PropertyInfo>();
			string key, value;
			foreach (System.Collections.DictionaryEntry pair
			         in project.Properties) {
				key = pair.Key as string;
				value = pair.Value as string;
				
				if (key == DebugService.DebuggerUriName)
					continue;
				
				// Hide these for now
				if (key.StartsWith("nant.tasks."))
					continue;

				// The read-only flag travels with each PropertyInfo, so any edit to such a
				// property on the debugger side throws in the setter.
				bool isreadonly = project.Properties.IsReadOnlyProperty(key);
				list.Add(new PropertyInfo(key, value, isreadonly));
			}
			
			// Replaces the whole snapshot, discarding the previous array and its modified flags.
			debugService.Properties = list.ToArray();
		}
		
		void SyncronizeProperties()
		{
			// Reading Properties fetches the current array from the service; only entries marked
			// IsModified are written into the project.
			if (project == null || debugService == null || debugService.Properties == null)
				return;
			
			foreach (PropertyInfo prop in debugService.Properties) {
				if (prop.IsModified)
					project.Properties[prop.Name] = prop.Value;
			}
		}
		
		// Events
		public void BuildStarted(object sender, BuildEventArgs e)
		{
			// A further BuildStarted does not reconnect; it disables forwarding until the next
			// BuildFinished.
			if (project != null) {
				enabled = false;
				return;
			}
			project = e.Project;
			
			try {
				// LogError kills the process, so a missing URI never reaches the lookup below.
				if (!project.Properties.Contains(DebugService.DebuggerUriName))
					LogError("NAntBuilder debugger uri not set");
				
				string uri = project.Properties[DebugService.DebuggerUriName];
				
				ConnectToDebugger(uri);
				
				SendProperties();
				
				Location projLoc = GetProjectLocation(project);
				debugService.OnProjectStarted(project.ProjectName,
				                              projLoc.LineNumber,
				                              projLoc.ColumnNumber);
			} catch (Exception ex) {
				LogError("NAntBuilder Debugger Error!.\n" + ex.ToString());
			}
		}
		
		public void BuildFinished(object sender, BuildEventArgs e)
		{
			// The first BuildFinished after an ignored BuildStarted only re-enables forwarding and
			// reports nothing.
			if (!enabled) {
				enabled = true;
				return;
			}
			try {
				// Successful builds send a null message, and failures that are not a
				// BuildException send line and column 0.
				Location location = new Location("", 0, 0);
				BuildException errorEx = e.Exception as BuildException;
				if (errorEx != null) {
					location = errorEx.Location;
				}
				string exstr = e.Exception == null ? null : e.Exception.ToString();
				debugService.OnProjectFinished(exstr, location.LineNumber, location.ColumnNumber);
			} catch (Exception ex) {
				LogError("NAntBuilder Debugger Error!.\n" + ex.ToString());
			}
		}

		public void TargetStarted(object sender, BuildEventArgs e)
		{
			if (!enabled)
				return;
			
			try {
				// Syncing before sending makes edits from the previous pause reach the project
				// before the new snapshot replaces them.
				SyncronizeProperties();
				SendProperties();
				
				Target target = e.Target;
				Location loc = GetElementLocation(target);
				debugService.OnTargetStarted(target.Name, loc.LineNumber, loc.ColumnNumber);
				// Loop while not disconnected or canceled
				while (!debugService.CanContinue) {
					Thread.Sleep(DebuggerLoopTime);
				}
				
				// Applies edits made during the pause before the target runs.
				SyncronizeProperties();
			} catch (Exception ex) {
				LogError("NAntBuilder Debugger Error!.\n" + ex.ToString());
			}
		}
		
		public void TargetFinished(object sender, BuildEventArgs e)
		{
			if (!enabled)
				return;
			try {
				debugService.OnTargetFinished(e.Target.Name);
			} catch (Exception ex) {
				LogError("NAntBuilder Debugger Error!.\n" + ex.ToString());
			}
		}
		
		public void TaskStarted(object sender, BuildEventArgs e)
		{
			if (!enabled)
				return;
			try {
				// Edits from the previous pause were already synced when that pause ended, so a
				// new snapshot is sent directly.
				SendProperties();
				
				Task task = e.Task;
				Location loc = GetElementLocation(task);
				// A null location terminates the process through LogError, so the dereference
				// below is not reached with null.
				if (loc == null) {
					// Seems like Location can be null in some task
					LogError("Failed to get task location");
				}
				
				debugService.OnTaskStarted(task.Name, loc.LineNumber, loc.ColumnNumber);
				// Loop while not disconnected or paused
				while (!debugService.CanContinue) {
					Thread.Sleep(DebuggerLoopTime);
				}
				
				SyncronizeProperties();
			} catch (Exception ex) {
				LogError("NAntBuilder Debugger Error!.\n" + ex.ToString());
			}
		}
		
		public void TaskFinished(object sender, BuildEventArgs e)
		{
			if (!enabled)
				return;
			try {
				debugService.OnTaskFinished(e.Task.Name);
			} catch (Exception ex) {
				LogError("NAntBuilder Debugger Error!.\n" + ex.ToString());
			}
		}
		
		public void MessageLogged(object sender, BuildEventArgs e)
		{
			if (!enabled)
				return;
			try {
				// The MessageLevel enum is sent as its integer value.
				debugService.OnMessageLogged(e.Message, (int)e.MessageLevel);
			} catch (Exception ex) {
				LogError("NAntBuilder Debugger Error!.\n" + ex.ToString());
			}
		}
	}
}
