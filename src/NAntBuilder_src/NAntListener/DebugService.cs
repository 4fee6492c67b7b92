/*
 * Defines the remoting object shared by the NAnt listener process and the debugger side, plus the
 * serializable property record passed between them. Calls to the On... methods raise the matching
 * events for whatever handlers have subscribed. Subscribing and unsubscribing are synchronized on
 * the instance. CanContinue and Properties are plain fields read and written through the proxy.
 * The listener publishes a property snapshot there, edits may be made to it, and
 * PropertyInfo.IsModified marks which values the listener must write back into the build.
 */
using System;
using System.Runtime.CompilerServices;

namespace NAntBuilder.NAntListener
{
	/// <summary>
	/// Serializable, so remoting passes copies by value: an edit to a copy reaches the other side
	/// only when the array is set or read again through DebugService.Properties.
	/// </summary>
	[Serializable]
	public class PropertyInfo
	{
		string name;
		string value;
		bool readOnly;
		bool modified;
		
		public string Name {
			get { return name; }
		}
		
		public string Value {
			get { return value; }
			// Read-only properties reject every write with an exception. The modified flag is set
			// only when the value really changes and is never cleared, so setting "a" to "b" and
			// back to "a" still leaves IsModified true.
			set {
				if (readOnly) {
					throw new Exception("The property is read only");
				}
				if (this.value != value) {
					modified = true;
				}
				this.value = value;
			}
		}
		
		public bool IsReadOnly {
			get { return readOnly; }
		}
		
		public bool IsModified {
			get { return modified; }
		}
		
		/// <summary>
		/// Name and value must both be non-null; modified starts false so a fresh snapshot reports
		/// no edits.
		/// </summary>
		public PropertyInfo(string name, string value, bool readOnly)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			if (value == null)
				throw new ArgumentNullException("value");
			
			this.name = name;
			this.value = value;
			this.readOnly = readOnly;
			this.modified = false;
		}
	}
	
	/// <summary>
	/// As a MarshalByRefObject, clients hold a proxy and every member call runs on the process that
	/// hosts the instance.
	/// </summary>
	public class DebugService : MarshalByRefObject
	{
		/// <summary>
		/// Property key that carries the IPC URI; the listener reads it to connect and leaves it
		/// out of property snapshots.
		/// </summary>
		public const string DebuggerUriName = "__NAntBuilderDebuggerUri__";
		
		/// <summary>
		/// The listener blocks at each target and task start until this becomes true.
		/// </summary>
		bool cancontinue;
		
		PropertyInfo[] properties;
		
		#region Events
		
		TripleCallback<string, int, int> projectStarted;
		public event TripleCallback<string, int, int> ProjectStarted {
			// Synchronized on the instance so concurrent add and remove calls cannot lose a
			// handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { projectStarted += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { projectStarted -= value; }
		}
		
		TripleCallback<string, int, int> projectFinished;
		public event TripleCallback<string, int, int> ProjectFinished {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { projectFinished += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { projectFinished -= value; }
		}
		
		TripleCallback<string, int, int> targetStarted;
		public event TripleCallback<string, int, int> TargetStarted {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { targetStarted += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { targetStarted -= value; }
		}
		
		ValueCallback<string> targetFinished;
		public event ValueCallback<string> TargetFinished {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { targetFinished += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { targetFinished -= value; }
		}

		TripleCallback<string, int, int> taskStarted;
		public event TripleCallback<string, int, int> TaskStarted {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { taskStarted += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { taskStarted -= value; }
		}
		
		ValueCallback<string> taskFinished;
		public event ValueCallback<string> TaskFinished {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { taskFinished += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { taskFinished -= value; }
		}
		
		PairCallback<string, int> messageLogged;
		public event PairCallback<string, int> MessageLogged {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { messageLogged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { messageLogged -= value; }
		}
		
		#endregion
		
		public bool CanContinue {
			get { return cancontinue; }
			set { cancontinue = value; }
		}
		
		public PropertyInfo[] Properties {
			get { return properties; }
			set { properties = value; }
		}

		/// <summary>
		/// Raises only when a handler is attached, since invoking a null delegate would throw.
		/// </summary>
		public void OnProjectStarted(string name, int line, int col)
		{
			if (projectStarted != null)
				projectStarted(name, line, col);
		}
		
		/// <summary>
		/// The listener passes a null errorMsg on success, and line and column 0 when it has no
		/// BuildException location.
		/// </summary>
		public void OnProjectFinished(string errorMsg, int errorLine, int errorCol)
		{
			if (projectFinished != null)
				projectFinished(errorMsg, errorLine, errorCol);
		}
		
		public void OnTargetStarted(string name, int line, int col)
		{
			if (targetStarted != null)
				targetStarted(name, line, col);
		}
		
		public void OnTargetFinished(string name)
		{
			if (targetFinished != null)
				targetFinished(name);
		}
		
		public void OnTaskStarted(string name, int line, int col)
		{
			if (taskStarted != null)
				taskStarted(name, line, col);
		}
		
		public void OnTaskFinished(string name)
		{
			if (taskFinished != null)
				taskFinished(name);
		}
		
		public void OnMessageLogged(string message, int level)
		{
			if (messageLogged != null)
				messageLogged(message, level);
		}
	}
}
