/*
 * Entry point that prepares the environment and the log files, then either runs a one-shot command
 * given as the first argument or runs the main form as a single instance. The control commands
 * only set a named event and exit. The debug commands build an agent through debugGetAgent and
 * then log its output or dump it. A named mutex allows only one instance, and a static field holds
 * it while the form runs.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Remoting;
using WINAgentMng;
using Legacy;
using System.Configuration;
using System.Threading;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using WinAgent;

namespace WINAgentMng
{
	public static class App
	{
		#region private constants
		private const string m_mutexName = "Global\\WINAgentMng";
		#endregion	  
		
		#region public constants
		public const string m_KillEventName = "Global\\WINAgentMngKill";
		public const string m_StartEventName = "Global\\WINAgentMngStart";
		public const string m_StopEventName = "Global\\WINAgentMngStop";	
		#endregion

		#region private fields
		private	static Mutex m_mutex;
		#endregion
		
		/// <summary>
		/// Main puts the base directory first in PATH, so native libraries looked up through PATH
		/// load from beside the executable before any other copy.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Prepend the base directory to the process %PATH%.
			Environment.SetEnvironmentVariable(
				"PATH",
				AppDomain.CurrentDomain.BaseDirectory + ';' + Environment.GetEnvironmentVariable("PATH")
				);

			// Set archiver library path
			if (System.Configuration.ConfigurationManager.AppSettings["ArchiverLibrary"] != null)
			{
				Environment.SetEnvironmentVariable("ARCHIVER_LIBRARY", ConfigurationManager.AppSettings["ArchiverLibrary"]);
			}

			// Old logs are deleted before the writer is added, so each run starts with a fresh
			// file and the file being written is never removed.
			LogHelper.CleanUpLogs();
			LogHelper.InitAgentLog();


			if (args.Length > 0)
			{
				switch (args[0]) 
				{
					// Each control command sets its named event and returns before the mutex is
					// requested, so it does not collide with a running instance.
					case "--exit":
					{
						var killEvent = WinAPI.CreateEvent(m_KillEventName, false, false);
						killEvent.Set();
						return;
					}
					case "--start":
					{
						var startEvent = WinAPI.CreateEvent(m_StartEventName, false, false);
						startEvent.Set();
						return;
					}
					case "--stop":
					{
						var stopEvent = WinAPI.CreateEvent(m_StopEventName, false, false);
						stopEvent.Set();
						return;
					}
					case "--debug-get-accounts":
					{
						var pair = debugGetAgent();
						Logger.Debug("GetQuickInfoXml: {0}", pair.Item1.GetQuickInfoXml());
						return;
					}

					case "--debug-make-full-backup":
					{
						var pair = debugGetAgent();
						var selected = pair.Item1.GetQuickInfoXml();
						Logger.Debug("GetQuickInfoXml: {0}", selected);
						pair.Item1.PrepareDump(pair.Item2, selected);
						return;
					}
					// args[1] must name a file whose text is passed to PrepareDump as the
					// selection XML.
					case "--debug-make-backup-selected":
					{
						var pair = debugGetAgent();
						var accounts = pair.Item1.GetQuickInfoXml();
						Logger.Debug("GetQuickInfoXml: {0}", accounts);
						Logger.Debug("Loading selected objects from {0}", args[1]);
						var selected = System.IO.File.ReadAllText(args[1]);
						Logger.Debug("Selected objects XML: {0}", selected);
						Logger.Debug("GetQuickInfoXml: {0}", selected);
						pair.Item1.PrepareDump(pair.Item2, selected);
						return;
					}
				}
			}

			// A null result shows an error box and exits without showing the form. Otherwise the
			// static field keeps the mutex reachable for the life of the process.
			Mutex mutex = WinAPI.CreateMutex(m_mutexName);
			if (mutex==null)
			{
				MessageBox.Show(Translator.GetString(Translator.GUI_AGENT_ALREADY_RUNNING), 
					Translator.GetString(Translator.GUI_MAIN_FORM_CAPTION) ,
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			m_mutex = mutex;
			Application.Run(new MainForm());
		}

		/// <summary>
		/// Loader and agent initialization come before construction. The panel type read from the
		/// host info XML selects the internal agent and names the dump. A NullReferenceException is
		/// thrown if no detected-panel element carries an agent attribute.
		/// </summary>
		static Tuple<WinAgentImpl, DumpDescription> debugGetAgent()
		{
			AssemblyLoader.Init();
			WinAgentImpl.Init();
			var agent = new WinAgentImpl();
			var hostInfo = agent.GetHostInfo();
			Logger.Debug("GetHostInfo: {0}", hostInfo);
			var xmlDocument = new System.Xml.XmlDocument();
			xmlDocument.LoadXml(hostInfo);
			var panelType = xmlDocument.SelectSingleNode("//detected-panel/@agent").Value;
			agent.InitializeInternalAgent(panelType);
			var dumpDescription = new DumpDescription(panelType, new MigrationParameters());
			agent.Initialize(dumpDescription.m_MigrationParameters);
			agent.InitializeDump(dumpDescription);

			return Tuple.Create(agent, dumpDescription);
		}
	}
}
