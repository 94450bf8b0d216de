// Stand-in for the panel backup engine's dump library (psadumpagent): the dump environment that
// reads the panel database and runs the version plug-in, the quick info XML, content files and
// the panel's command-line utilities.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using MySqlConnector;
using psabackupcommon;
using psabackupcommon.Info;
using psabackupcommon.Logger;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psadumpagent
{
	public enum DumpConfigurationMode
	{
		DumpAll,
		DumpConfigurationOnly,
		DumpStatisticsOnly
	}

	public enum QuickInfoBackupFilter
	{
		Full,
		Configuration,
		Statistics
	}

	public class DumpParams
	{
		public bool MigrationMode;
		public bool ConfigurationOnly;
		public bool ForConflicts;
		public int m_verboseLevel;
		public string m_sessionPath;
		public string m_repositoryUrl;
		public bool m_dumpAdminInfo;
		public bool m_dumpServerInfo;
		public DumpConfigurationMode m_dumpConfigutaionMode = DumpConfigurationMode.DumpAll;
	}

	/// <summary>
	/// Stops the current item without reporting an error.
	/// </summary>
	public class SilentException : Exception
	{
		public SilentException(string message) : base(message)
		{
		}
	}

	public class ExecutionResult
	{
		public int ExitCode;
		public string Error;
	}

	public class ApiCliExecutionException : Exception
	{
		public ApiCliExecutionException(string utility, ExecutionResult result)
			: base(String.Format("{0} exited with code {1}: {2}", utility, result.ExitCode, result.Error))
		{
			ExecutionResult = result;
		}

		public ExecutionResult ExecutionResult { get; }
	}

	public class CommonEnv
	{
		private const string c_configKey = @"SOFTWARE\ZALNOTOR\PSA Config\Config";

		/// <summary>
		/// A value of the panel's configuration key, or null when it is missing. Read one at a
		/// time, as Mono's registry is not safe for threads.
		/// </summary>
		public static string GetConfigValue(string name)
		{
			lock (typeof(CommonEnv))
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(c_configKey))
			{
				return key == null ? null : (string)key.GetValue(name);
			}
		}

		public static string GetTempFileName()
		{
			return Path.GetTempFileName();
		}
	}

	/// <summary>
	/// One dump run: its parameters, the panel database, what is selected, and the plug-in of the
	/// panel's version that writes the dump.
	/// </summary>
	public class DumpEnv : CommonEnv, IDisposable
	{
		private readonly Dictionary<string, HashSet<string>> m_selected = new Dictionary<string, HashSet<string>>();
		private readonly HashSet<string> m_excluded = new HashSet<string>();

		public DumpEnv(DumpParams dumpParams)
		{
			Params = dumpParams;
			Db = new PSADb(GetConfigValue("DB_CONNECTION"));
			PsaStructure = new PsaStructure(Db);
			ProductRoot = GetConfigValue("PRODUCT_ROOT_D");
		}

		public DumpParams Params { get; }

		/// <summary>
		/// The panel's install folder.
		/// </summary>
		public string ProductRoot { get; }
		public PSADb Db { get; }
		public PsaStructure PsaStructure { get; }

		public void SelectResellers(string[] logins) { m_selected["reseller"] = new HashSet<string>(logins); }
		public void SelectClients(string[] logins) { m_selected["client"] = new HashSet<string>(logins); }
		public void SelectDomains(string[] names) { m_selected["domain"] = new HashSet<string>(names); }
		public void ExcludeResellers(string[] logins) { exclude("reseller", logins); }
		public void ExcludeClients(string[] logins) { exclude("client", logins); }
		public void ExcludeDomains(string[] names) { exclude("domain", names); }

		private void exclude(string kind, string[] names)
		{
			foreach (string name in names)
			{
				m_excluded.Add(kind + ":" + name);
			}
		}

		/// <summary>
		/// With nothing selected of a kind, every object of that kind is selected unless excluded.
		/// </summary>
		public bool IsSelected(string kind, string name)
		{
			HashSet<string> selected;
			return (!m_selected.TryGetValue(kind, out selected) || selected.Contains(name)) && !m_excluded.Contains(kind + ":" + name);
		}

		/// <summary>
		/// Loads the plug-in named after the panel version (10.1: psa101dumpagent.Psa101DumpAgent)
		/// and dumps; false when the dump could not be finished.
		/// </summary>
		public bool Dump()
		{
			try
			{
				string version = PsaStructure.GetVersion().Replace(".", "");
				string assemblyName = "psa" + version + "dumpagent";
				Type agentType = Assembly.Load(assemblyName).GetType(assemblyName + ".Psa" + version + "DumpAgent", true);
				Psa9DumpAgent agent = (Psa9DumpAgent)Activator.CreateInstance(agentType, this,
					new FileNameStructureCreator(Params.m_sessionPath));
				agent.Dump();
				return true;
			}
			catch (Exception e)
			{
				onError("Dump failed", e);
				return false;
			}
		}

		public void onError(string message, Exception ex)
		{
			Logger.Write(LogLevel.Error, message, ex.ToString());
		}

		public static void writeExecuteResult(string sessionPath, bool failed)
		{
			new XElement("execution-result", new XAttribute("status", failed ? "error" : "success"))
				.Save(Path.Combine(sessionPath, "execute_result.xml"));
		}

		public string getCustomButtonFile(string fileName)
		{
			return Path.Combine(ProductRoot, "admin", "htdocs", "images", "custom_buttons", fileName);
		}

		/// <summary>
		/// Runs a utility from the panel's bin folder; a parameter with a null value is passed as a
		/// flag. A non-zero exit code is an ApiCliExecutionException.
		/// </summary>
		public void execApiCli(string utility, Dictionary<string, string> parameters)
		{
			string arguments = String.Join(" ", parameters.Select(parameter =>
				parameter.Value == null ? parameter.Key : parameter.Key + " \"" + parameter.Value + "\""));
			ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(ProductRoot, "bin", utility), arguments);
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardError = true;
			using (Process process = Process.Start(startInfo))
			{
				ExecutionResult result = new ExecutionResult();
				result.Error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				result.ExitCode = process.ExitCode;
				if (result.ExitCode != 0)
				{
					throw new ApiCliExecutionException(utility, result);
				}
			}
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The panel database. Values are passed as parameters @p0, @p1, ...
	/// </summary>
	public class PSADb
	{
		private readonly string m_connectionString;

		public PSADb(string connectionString)
		{
			m_connectionString = connectionString;
		}

		public PSASQLRecordSet query(string sql, params object[] values)
		{
			using (MySqlConnection connection = new MySqlConnection(m_connectionString))
			using (MySqlCommand command = new MySqlCommand(sql, connection))
			{
				for (int i = 0; i < values.Length; i++)
				{
					command.Parameters.AddWithValue("@p" + i, values[i]);
				}
				connection.Open();
				using (DbDataReader reader = command.ExecuteReader())
				{
					return new PSASQLRecordSet(reader);
				}
			}
		}

		/// <summary>
		/// The first column of every row.
		/// </summary>
		public string[] column(string sql, params object[] values)
		{
			List<string> result = new List<string>();
			using (PSASQLRecordSet rs = query(sql, values))
			{
				while (rs.next())
				{
					result.Add(rs.first());
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// The value as a quoted SQL string literal.
		/// </summary>
		public string escape(string value)
		{
			return "'" + MySqlHelper.EscapeString(value) + "'";
		}
	}

	/// <summary>
	/// The rows of a query, read at once, so other queries can run while it is walked.
	/// </summary>
	public class PSASQLRecordSet : IDisposable
	{
		private readonly List<Dictionary<string, string>> m_rows = new List<Dictionary<string, string>>();
		private readonly List<string> m_columns = new List<string>();
		private int m_index = -1;

		internal PSASQLRecordSet(DbDataReader reader)
		{
			for (int i = 0; i < reader.FieldCount; i++)
			{
				m_columns.Add(reader.GetName(i));
			}
			while (reader.Read())
			{
				Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				for (int i = 0; i < reader.FieldCount; i++)
				{
					row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
				}
				m_rows.Add(row);
			}
		}

		public bool next()
		{
			return ++m_index < m_rows.Count;
		}

		/// <summary>
		/// The value of a column of the current row; a column the query has not is an error.
		/// </summary>
		public string this[string name]
		{
			get { return m_rows[m_index][name]; }
		}

		internal string first()
		{
			return m_rows[m_index][m_columns[0]];
		}

		/// <summary>
		/// Like the indexer, but null for a column the query has not.
		/// </summary>
		public string getItemByName(string name)
		{
			string value;
			m_rows[m_index].TryGetValue(name, out value);
			return value;
		}

		public int getInt32(string name)
		{
			return int.Parse(this[name], CultureInfo.InvariantCulture);
		}

		public T getEnum<T>(string name)
		{
			return (T)Enum.Parse(typeof(T), this[name]);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The account list XML: reseller, client and domain elements with a name at any depth, the
	/// admin-info and server markers and a backup filter; and the IP map XML.
	/// </summary>
	public static class QuickInfo
	{
		public static void parseQuickInfo(string xml, out Dictionary<string, object> backupParams,
			out string[] resellers, out string[] clients, out string[] domains)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			backupParams = new Dictionary<string, object>();
			foreach (string marker in new[] { "admin-info", "server" })
			{
				if (document.SelectSingleNode("//" + marker) != null)
				{
					backupParams.Add(marker, true);
				}
			}
			XmlNode filter = document.SelectSingleNode("//filter");
			if (filter != null)
			{
				backupParams.Add("filter", Enum.Parse(typeof(QuickInfoBackupFilter), filter.InnerText, true));
			}
			resellers = names(document, "reseller");
			clients = names(document, "client");
			domains = names(document, "domain");
		}

		private static string[] names(XmlDocument document, string element)
		{
			return document.SelectNodes("//" + element + "/name").Cast<XmlNode>().Select(node => node.InnerText).ToArray();
		}

		public static string writeIpMap(string[] sharedIps, string[] exclusiveIps)
		{
			return new XElement("ip-map", sharedIps.Select(ip => ipElement("shared", ip)),
				exclusiveIps.Select(ip => ipElement("exclusive", ip))).ToString(SaveOptions.DisableFormatting);
		}

		private static XElement ipElement(string type, string ip)
		{
			return new XElement("ip", new XElement(type, new XElement("source", ip)));
		}
	}

	/// <summary>
	/// Where content files go in the session folder: one folder per owner, named after its kind and
	/// name.
	/// </summary>
	public class FileNameStructureCreator
	{
		public FileNameStructureCreator(string sessionPath)
		{
			SessionPath = sessionPath;
		}

		public string SessionPath { get; }

		public string GetRelativePath(object owner, string name)
		{
			string folder = owner.GetType().Name.ToLowerInvariant();
			INamedDumpObject namedOwner = owner as INamedDumpObject;
			return (namedOwner == null ? folder : folder + "_" + namedOwner.Name) + "/" + name;
		}
	}

	/// <summary>
	/// Copies files into the session folder and lists them as content of a dump object.
	/// </summary>
	public class ContentBuilder
	{
		private readonly FileNameStructureCreator m_fsCreator;

		public ContentBuilder(FileNameStructureCreator fsCreator)
		{
			m_fsCreator = fsCreator;
		}

		public void AddFileToContent(IContentOwner contentOwner, CidType type, string fileName, object owner, string name)
		{
			string path = m_fsCreator.GetRelativePath(owner, name);
			string target = Path.Combine(m_fsCreator.SessionPath, path);
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(fileName, target, true);
			Content content = new Content();
			content.type = type;
			content.path = path;
			contentOwner.content.Add(content);
		}
	}

	/// <summary>
	/// Packs a domain's vhost folder, once per domain until the cache is reset.
	/// </summary>
	public class VHostContentBuilder : ContentBuilder
	{
		private static readonly HashSet<string> s_packed = new HashSet<string>();

		public VHostContentBuilder(FileNameStructureCreator fsCreator) : base(fsCreator)
		{
		}

		public static void ResetCache()
		{
			lock (s_packed)
			{
				s_packed.Clear();
			}
		}

		public void AddVHost(Domain domain, string vhostFolder)
		{
			lock (s_packed)
			{
				if (!Directory.Exists(vhostFolder) || !s_packed.Add(domain.name))
				{
					return;
				}
			}
			string archive = CommonEnv.GetTempFileName();
			File.Delete(archive);
			try
			{
				ZipFile.CreateFromDirectory(vhostFolder, archive);
				AddFileToContent(domain, CidType.File, archive, domain, "vhost.zip");
			}
			finally
			{
				FileUtils.DeleteFile(archive);
			}
		}
	}

	/// <summary>
	/// An account, domain or the server being dumped. Each object is dumped once until the cache
	/// is reset.
	/// </summary>
	public abstract class PSADumpObject
	{
		private static readonly HashSet<string> s_dumped = new HashSet<string>();

		protected PSADumpObject(Psa9DumpAgent dumpAgent, object owner)
		{
			DumpAgent = dumpAgent;
			Owner = owner;
		}

		public Psa9DumpAgent DumpAgent { get; }
		public object Owner { get; }
		public DumpEnv DumpEnv { get { return DumpAgent.DumpEnv; } }
		protected PSADb Db { get { return DumpEnv.Db; } }

		public static void ResetCache()
		{
			lock (s_dumped)
			{
				s_dumped.Clear();
			}
		}

		/// <summary>
		/// False when the object was marked before.
		/// </summary>
		public static bool MarkDumped(string kind, string name)
		{
			lock (s_dumped)
			{
				return s_dumped.Add(kind + ":" + name);
			}
		}

		public abstract void Dump();
	}
}
