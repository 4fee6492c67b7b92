// Stand-in for NAnt's console runner: `NAnt.exe -buildfile:FILE -extension:ASSEMBLY -listener:TYPE [-D:name=value ...] [target ...]`.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace NAnt.Core
{
	static class Program
	{
		static int Main(string[] args)
		{
			try {
				string buildFile = null;
				string extension = null, listener = null;
				List<string> properties = new List<string>(), targets = new List<string>();
				foreach (string arg in args) {
					if (arg.StartsWith("-buildfile:"))
						buildFile = arg.Substring(11);
					else if (arg.StartsWith("-extension:"))
						extension = arg.Substring(11);
					else if (arg.StartsWith("-listener:"))
						listener = arg.Substring(10);
					else if (arg.StartsWith("-D:"))
						properties.Add(arg.Substring(3));
					else
						targets.Add(arg);
				}
				List<IBuildListener> listeners = new List<IBuildListener>();
				if (listener != null)
					listeners.Add((IBuildListener)Activator.CreateInstance(Assembly.LoadFrom(extension).GetType(listener, true)));
				// Without -buildfile this stub passes null to Project, while NAnt's runner looks
				// in the current directory for a build file.
				Project project = new Project(buildFile, listeners);
				foreach (string property in properties) {
					int equals = property.IndexOf('=');
					project.Properties.AddReadOnly(property.Substring(0, equals), property.Substring(equals + 1));
				}
				project.Execute(targets);
				Console.WriteLine("BUILD SUCCEEDED");
				return 0;
			} catch (Exception ex) {
				Console.WriteLine("BUILD FAILED\n\n" + ex.Message);
				return 1;
			}
		}
	}
}
