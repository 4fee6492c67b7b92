// Stand-in for NAnt's NAnt.Core: only the members that the NAntBuilder listener uses, and the runner's work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace NAnt.Core
{
	/// <summary>
	/// This stub has only Info, with the value 0; NAnt's Level also has Debug, Verbose, Warning,
	/// Error and None.
	/// </summary>
	public enum Level { Info }

	public interface IBuildListener
	{
		void BuildStarted(object sender, BuildEventArgs e);
		void BuildFinished(object sender, BuildEventArgs e);
		void TargetStarted(object sender, BuildEventArgs e);
		void TargetFinished(object sender, BuildEventArgs e);
		void TaskStarted(object sender, BuildEventArgs e);
		void TaskFinished(object sender, BuildEventArgs e);
		void MessageLogged(object sender, BuildEventArgs e);
	}

	public class BuildEventArgs : EventArgs
	{
		public Project Project { get; set; }
		public Target Target { get; set; }
		public Task Task { get; set; }
		public string Message { get; set; }
		public Level MessageLevel { get; set; }
		public Exception Exception { get; set; }
	}

	public class Location
	{
		public int LineNumber { get; private set; }
		public int ColumnNumber { get; private set; }

		/// <summary>
		/// This stub drops the file name, while NAnt's Location keeps it and exposes it as
		/// FileName.
		/// </summary>
		public Location(string fileName, int lineNumber, int columnNumber)
		{
			LineNumber = lineNumber;
			ColumnNumber = columnNumber;
		}
	}

	public class BuildException : Exception
	{
		public Location Location { get; private set; }

		public BuildException(string message, Location location) : base(message)
		{
			Location = location;
		}
	}

	public class Element
	{
		internal XElement Xml;
		internal Project Project;

		internal Location Location {
			get { return Project.LocationOf(Xml); }
		}

		// An attribute's value with each ${name} replaced by that property's value
		internal string this[string attribute] {
			get {
				return Regex.Replace((string)Xml.Attribute(attribute) ?? "", @"\$\{([^}]*)\}", m => Project.Properties[m.Groups[1].Value]
					?? throw new BuildException("Property '" + m.Groups[1].Value + "' has not been set.", Location));
			}
		}
	}

	public class Target : Element
	{
		public string Name {
			get { return (string)Xml.Attribute("name"); }
		}
	}

	public class Task : Element
	{
		public string Name {
			get { return Xml.Name.LocalName; }
		}
	}

	public class PropertyDictionary : DictionaryBase
	{
		readonly HashSet<string> readOnly = new HashSet<string>();

		// Setting a read-only property leaves its value as it is
		public string this[string name] {
			get { return (string)Dictionary[name]; }
			set {
				if (!IsReadOnlyProperty(name))
					Dictionary[name] = value;
			}
		}

		public bool Contains(string name)
		{
			return Dictionary.Contains(name);
		}

		public bool IsReadOnlyProperty(string name)
		{
			return readOnly.Contains(name);
		}

		internal void AddReadOnly(string name, string value)
		{
			this[name] = value;
			readOnly.Add(name);
		}
	}

	public class Project
	{
		readonly XElement root;
		readonly List<IBuildListener> listeners;
		readonly HashSet<string> executed = new HashSet<string>();

		public string ProjectName { get; private set; }
		public string BuildFileLocalName { get; private set; }
		public PropertyDictionary Properties { get; private set; }

		public Project(string buildFile, List<IBuildListener> listeners)
		{
			BuildFileLocalName = Path.GetFullPath(buildFile);
			root = XDocument.Load(BuildFileLocalName, LoadOptions.SetLineInfo).Root;
			ProjectName = (string)root.Attribute("name");
			Properties = new PropertyDictionary();
			this.listeners = listeners;
		}

		internal Location LocationOf(IXmlLineInfo node)
		{
			return new Location(BuildFileLocalName, node.LineNumber, node.LinePosition);
		}

		void Fire(Action<IBuildListener, BuildEventArgs> handler, BuildEventArgs e)
		{
			e.Project = this;
			foreach (IBuildListener listener in listeners)
				handler(listener, e);
		}

		// Runs the tasks under <project>, then the targets (or the default one); throws what failed the build
		public void Execute(IList<string> targets)
		{
			Fire((l, e) => l.BuildStarted(this, e), new BuildEventArgs());
			Exception error = null;
			try {
				foreach (XElement task in root.Elements())
					if (task.Name != "target")
						ExecuteTask(task);
				if (targets.Count == 0 && root.Attribute("default") != null)
					targets = new[] { (string)root.Attribute("default") };
				foreach (string name in targets)
					ExecuteTarget(name);
			} catch (Exception ex) {
				error = ex;
				throw;
			} finally {
				Fire((l, e) => l.BuildFinished(this, e), new BuildEventArgs { Exception = error });
			}
		}

		void ExecuteTarget(string name)
		{
			if (!executed.Add(name))
				return;
			Target target = new Target { Xml = root.Elements("target").FirstOrDefault(t => (string)t.Attribute("name") == name), Project = this };
			if (target.Xml == null)
				throw new BuildException("Target '" + name + "' does not exist in this project.", LocationOf(root));
			foreach (string depends in target["depends"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				ExecuteTarget(depends.Trim());
			BuildEventArgs args = new BuildEventArgs { Target = target };
			Fire((l, e) => l.TargetStarted(this, e), args);
			try {
				foreach (XElement task in target.Xml.Elements())
					ExecuteTask(task);
			} finally {
				Fire((l, e) => l.TargetFinished(this, e), args);
			}
		}

		void ExecuteTask(XElement xml)
		{
			Task task = new Task { Xml = xml, Project = this };
			BuildEventArgs args = new BuildEventArgs { Task = task };
			Fire((l, e) => l.TaskStarted(this, e), args);
			try {
				switch (task.Name) {
					case "property":
						Properties[task["name"]] = task["value"];
						break;
					case "echo":
						string message = task["message"];
						Console.WriteLine(message);
						Fire((l, e) => l.MessageLogged(this, e), new BuildEventArgs { Task = task, Message = message, MessageLevel = Level.Info });
						break;
					case "fail":
						throw new BuildException(task["message"], task.Location);
					case "nant":
						new Project(Path.Combine(Path.GetDirectoryName(BuildFileLocalName), task["buildfile"]), listeners).Execute(new string[0]);
						break;
					default:
						throw new BuildException("Invalid element <" + task.Name + ">.", task.Location);
				}
			} finally {
				Fire((l, e) => l.TaskFinished(this, e), args);
			}
		}
	}
}
