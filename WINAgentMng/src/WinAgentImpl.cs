using System;
using System.IO;
using System.Xml.Linq;
using CyteVo;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using psadumpagent;
using WINAgentMng;

namespace WinAgent
{
	/// <summary>
	/// The agent served to the migration manager: tells which panel the host has, and hands the
	/// account list, IP map and dump calls on to the panel's agent.
	/// </summary>
	public class WinAgentImpl : MarshalByRefObject, IAgent, IWindowsScout
	{
		public const string c_PsaAgent = "psa";

		private static string s_dumpDirectory;
		private string m_panelType;
		private PsaInfoBase m_psaInfo;

		/// <summary>
		/// Reads where dumps go: the DumpDirectory setting, or the temp folder when it is empty or
		/// relative.
		/// </summary>
		public static void Init()
		{
			ConfigurationWorker configWorker = new ConfigurationWorker();
			s_dumpDirectory = String.IsNullOrEmpty(configWorker.DumpDirectory) || !configWorker.IsValidDumpDirectory()
				? Path.Combine(Path.GetTempPath(), @"migrator backup/") : configWorker.DumpDirectory;
			Logger.Info("Agent started, dumps are written to " + s_dumpDirectory);
		}

		public static void DeInit()
		{
			Logger.Info("Agent stopped");
		}

		/// <summary>
		/// Served as a singleton that keeps its state for as long as the service runs.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public string GetHostInfo()
		{
			XElement hostInfo = new XElement("host-info", new XElement("os", Environment.OSVersion.ToString()));
			string installDir = PsaUtils.getPSAInstallDir();
			if (installDir != null)
			{
				hostInfo.Add(new XElement("detected-panel", new XAttribute("agent", c_PsaAgent), new XAttribute("path", installDir)));
			}
			return hostInfo.ToString();
		}

		public void InitializeInternalAgent(string panelType)
		{
			if (panelType != c_PsaAgent)
			{
				throw new MigratorException("Unknown panel type: " + panelType);
			}
			m_panelType = panelType;
		}

		public void Initialize(MigrationParameters parameters)
		{
			if (m_panelType == null)
			{
				throw new MigratorException("No panel agent is initialized");
			}
			m_psaInfo = new PsaInfo<DumpEnv>(parameters);
		}

		/// <summary>
		/// Gives the dump a folder of its own under the dump directory.
		/// </summary>
		public DumpDescription InitializeDump(DumpDescription dumpDescription)
		{
			dumpDescription.m_RemoteNativeDumpDirectory = Path.Combine(s_dumpDirectory, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
			return dumpDescription;
		}

		public string GetQuickInfoXml()
		{
			return psaInfo().getQuickInfo();
		}

		public string GetIpAddressXml(string selectedAccounts)
		{
			return psaInfo().getIpAddressXml(selectedAccounts);
		}

		public DumpDescription PrepareDump(DumpDescription dumpDescription, string selectedAccounts)
		{
			return psaInfo().Dump(dumpDescription, selectedAccounts);
		}

		private PsaInfoBase psaInfo()
		{
			if (m_psaInfo == null)
			{
				throw new MigratorException("The agent is not initialized");
			}
			return m_psaInfo;
		}
	}
}
