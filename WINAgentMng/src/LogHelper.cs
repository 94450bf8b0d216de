/*
 * Sets up and clears per-domain log files whose names come from the config file and a domain name,
 * and logs the current domain's unhandled exceptions.
 */
using System;
using ForeignMigratorCore.Logger;
using System.IO;
using ForeignMigratorCore;
using psabackupcommon;

namespace WINAgentMng
{
	class LogHelper
	{
		public static void InitAgentLog()
		{
			// A null friendly name becomes empty, which getLogFilename rejects with
			// ArgumentException.
			string domainName = AppDomain.CurrentDomain.FriendlyName == null 
				? string.Empty 
				: AppDomain.CurrentDomain.FriendlyName;
			string logFileName = getLogFilename(domainName);
			Logger.AddLogWriter(new WINAgentMng.AgentLog( "{D28474EA-2C1D-4265-9B9B-9658DF1C2C48}",logFileName));
			Logger.Info("Agent log has been successfully initialized");
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(unhandledException);
		}

		public static void CleanUpLogs()
		{
			// Deletes both this domain's log and the remoting domain's log, so neither carries
			// over from an earlier run.
			string logFileName = getLogFilename(AppDomain.CurrentDomain.FriendlyName);
			if (FileUtils.IsFileExists(logFileName))
			{
				FileUtils.DeleteFile(logFileName);
			}

			logFileName = getLogFilename(RemotingManager.c_RemotingDomainName);
			if (FileUtils.IsFileExists(logFileName))
			{
				FileUtils.DeleteFile(logFileName);
			}
		}

		#region private methods
		private static void unhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Logger.Error("Domain unhandled exception", e.ExceptionObject.ToString());
		}			
		
		private static string getLogFilename(string domainName)
		{
			if (domainName == null || domainName == string.Empty)
			{
				throw new ArgumentException("domainName");
			}

			// For config "C:\app\A.exe.config" and domain "A.exe", the base name "A.exe" has
			// ".exe" replaced by ".A.exe.log", giving "C:\app\A.A.exe.log".
			string logFileName = Path.ChangeExtension(
				Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile),
				domainName + ".log");
			return Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile),
				logFileName);
		}
		#endregion
	}
}
