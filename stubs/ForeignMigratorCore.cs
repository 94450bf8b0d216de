// Stand-in for the migration manager's core library (ForeignMigratorCore): the exception, the
// dump description and parameters passed over remoting, the agent interfaces the manager calls,
// the translator of the locale files and the logger the agent writes to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ForeignMigratorCore
{
	[Serializable]
	public class MigratorException : Exception
	{
		public MigratorException(string message) : base(message)
		{
		}

		protected MigratorException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class MigrationParameters
	{
	}

	[Serializable]
	public class DumpDescription
	{
		public string m_PanelType;
		public MigrationParameters m_MigrationParameters;
		public string m_RemoteNativeDumpDirectory;

		public DumpDescription(string panelType, MigrationParameters parameters)
		{
			m_PanelType = panelType;
			m_MigrationParameters = parameters;
		}
	}

	public class ConnectionParameters
	{
		public enum TransportType
		{
			http
		}
	}

	public interface IWindowsScout
	{
		/// <summary>
		/// XML naming the panel found on the host in detected-panel/@agent.
		/// </summary>
		string GetHostInfo();
	}

	public interface IAgent
	{
		void InitializeInternalAgent(string panelType);
		void Initialize(MigrationParameters parameters);
		DumpDescription InitializeDump(DumpDescription dumpDescription);
		string GetQuickInfoXml();
		string GetIpAddressXml(string selectedAccounts);
		DumpDescription PrepareDump(DumpDescription dumpDescription, string selectedAccounts);
	}

	public interface IFileSender
	{
	}

	public interface IRemoteFileSystemProvider
	{
	}

	public interface IContentHandler
	{
	}

	public static class Msc
	{
		/// <summary>
		/// Logs the exception and, when asked, shows its message.
		/// </summary>
		public static void HandleException(Exception e, bool show = true, bool log = true)
		{
			if (log)
			{
				Logger.Logger.Error(e.Message, e.ToString());
			}
			if (show)
			{
				MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}

	/// <summary>
	/// The texts of one assembly, read from DIRECTORY/ASSEMBLYNAME.xml: string elements, each with
	/// its key in an attribute. A key the file has not is an error.
	/// </summary>
	public class NewTranslator
	{
		private readonly Dictionary<string, string> m_texts;

		public NewTranslator(string directory, string assemblyName)
		{
			m_texts = XElement.Load(Path.Combine(directory, assemblyName + ".xml")).Elements("string")
				.ToDictionary(text => (string)text.Attribute("key"), text => text.Value);
		}

		public string GetString(string key)
		{
			string text;
			if (!m_texts.TryGetValue(key, out text))
			{
				throw new MigratorException("No text for " + key);
			}
			return text;
		}

		public string Format(string key, params object[] args)
		{
			return String.Format(GetString(key), args);
		}
	}
}

namespace ForeignMigratorCore.Logger
{
	public abstract class LogWriter
	{
		protected LogWriter(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public abstract void Write(string level, string message, string details);
	}

	/// <summary>
	/// Appends each message, and its details on the following lines, to one file.
	/// </summary>
	public class FileLogWriter : LogWriter
	{
		private readonly string m_fileName;

		public FileLogWriter(string name, string fileName) : base(name)
		{
			m_fileName = fileName;
		}

		public override void Write(string level, string message, string details)
		{
			lock (this)
			{
				File.AppendAllText(m_fileName, String.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}{4}", DateTime.Now, level,
					message, details == null ? "" : Environment.NewLine + details, Environment.NewLine));
			}
		}
	}

	public static class Logger
	{
		private static readonly List<LogWriter> s_writers = new List<LogWriter>();

		public static void AddLogWriter(LogWriter writer)
		{
			lock (s_writers)
			{
				s_writers.Add(writer);
			}
		}

		public static void Error(string message, string details = null) { write("Error", message, details); }
		public static void Warning(string message, string details = null) { write("Warning", message, details); }
		public static void Info(string message, string details = null) { write("Info", message, details); }
		public static void Admin(string message, string details = null) { write("Admin", message, details); }
		public static void Debug(string message, string details = null) { write("Debug", message, details); }

		public static void IgnoreError(Exception e)
		{
			write("Debug", "Ignored error: " + e.Message, e.ToString());
		}

		private static void write(string level, string message, string details)
		{
			LogWriter[] writers;
			lock (s_writers)
			{
				writers = s_writers.ToArray();
			}
			foreach (LogWriter writer in writers)
			{
				writer.Write(level, message, details);
			}
		}
	}
}
