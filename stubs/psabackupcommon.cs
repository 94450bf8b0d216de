// Stand-in for the panel backup engine's common library (psabackupcommon): file helpers, the
// engine's logger and the account structure read from the panel database.
using System;
using System.Collections.Generic;
using System.IO;
using psadumpagent;

namespace psabackupcommon
{
	public static class FileUtils
	{
		public static bool IsFileExists(string path)
		{
			return File.Exists(path);
		}

		public static void DeleteFile(string path)
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
	}
}

namespace psabackupcommon.Logger
{
	public enum LogLevel
	{
		Quite,
		Error,
		Warning,
		Info,
		Admin,
		Debugging,
		FullDebugging
	}

	public abstract class AbstractLogWriter
	{
		protected AbstractLogWriter(string name)
		{
			Name = name;
		}

		public string Name { get; }

		internal void write(LogLevel level, string message, string details)
		{
			physicalWrite(level, DateTime.Now, message, details);
		}

		protected abstract void physicalWrite(LogLevel level, DateTime date, string message, string details);
	}

	/// <summary>
	/// Sends every message to each writer added.
	/// </summary>
	public static class Logger
	{
		private static readonly List<AbstractLogWriter> s_writers = new List<AbstractLogWriter>();

		public static void AddLogWriter(AbstractLogWriter writer)
		{
			lock (s_writers)
			{
				s_writers.Add(writer);
			}
		}

		public static void Write(LogLevel level, string message, string details = null)
		{
			AbstractLogWriter[] writers;
			lock (s_writers)
			{
				writers = s_writers.ToArray();
			}
			foreach (AbstractLogWriter writer in writers)
			{
				writer.write(level, message, details);
			}
		}
	}
}

namespace psabackupcommon.Info
{
	/// <summary>
	/// Accounts (admin, resellers, clients), their domains and IP addresses, read from the panel
	/// database. Sites are not listed as domains: they belong to their webspace.
	/// </summary>
	public class PsaStructure
	{
		private readonly PSADb m_db;

		public PsaStructure(PSADb db)
		{
			m_db = db;
		}

		public string GetVersion()
		{
			return m_db.column("SELECT val FROM misc WHERE param = 'version'")[0];
		}

		public int GetAdminId()
		{
			return int.Parse(m_db.column("SELECT id FROM clients WHERE type = 'admin'")[0]);
		}

		public string GetAccountNameFromId(int id)
		{
			return m_db.column("SELECT login FROM clients WHERE id = @p0", id)[0];
		}

		public string[] GetAllAccounts()
		{
			return m_db.column("SELECT login FROM clients ORDER BY id");
		}

		public bool IsClient(string login)
		{
			return m_db.column("SELECT login FROM clients WHERE login = @p0 AND type = 'client'", login).Length > 0;
		}

		public string[] GetResellers()
		{
			return m_db.column("SELECT login FROM clients WHERE type = 'reseller' ORDER BY id");
		}

		public string[] GetClients(string resellerLogin)
		{
			return m_db.column("SELECT c.login FROM clients c JOIN clients r ON c.owner_id = r.id " +
				"WHERE r.login = @p0 AND c.type = 'client' ORDER BY c.id", resellerLogin);
		}

		public string[] GetAdminClients()
		{
			return GetClients(GetAccountNameFromId(GetAdminId()));
		}

		public string[] GetDomains(string accountLogin)
		{
			return m_db.column("SELECT d.name FROM domains d JOIN clients c ON d.cl_id = c.id " +
				"WHERE c.login = @p0 AND d.webspace_id = 0 ORDER BY d.id", accountLogin);
		}

		public string[] GetAdminDomains()
		{
			return GetDomains(GetAccountNameFromId(GetAdminId()));
		}

		public string[] GetAllDomains()
		{
			return m_db.column("SELECT name FROM domains WHERE webspace_id = 0 ORDER BY id");
		}

		public int GetDomainOwnerId(string domainName)
		{
			return int.Parse(m_db.column("SELECT cl_id FROM domains WHERE name = @p0", domainName)[0]);
		}

		public string[] GetDomainIps(string domainName)
		{
			return m_db.column("SELECT ip.ip_address FROM domains d JOIN DomainIps di ON di.dom_id = d.id " +
				"JOIN IP_Addresses ip ON ip.id = di.ip_address_id WHERE d.name = @p0 ORDER BY ip.id", domainName);
		}

		public string[] GetAccountIps(string accountLogin)
		{
			return m_db.column("SELECT ip.ip_address FROM clients c JOIN ip_pool p ON p.id = c.pool_id " +
				"JOIN IP_Addresses ip ON ip.id = p.ip_address_id WHERE c.login = @p0 ORDER BY ip.id", accountLogin);
		}

		/// <summary>
		/// "shared" or "exclusive"; null when the IP is not in the account's pool.
		/// </summary>
		public string GetAccountIpType(string accountLogin, string ip)
		{
			string[] types = m_db.column("SELECT p.type FROM clients c JOIN ip_pool p ON p.id = c.pool_id " +
				"JOIN IP_Addresses ip ON ip.id = p.ip_address_id WHERE c.login = @p0 AND ip.ip_address = @p1", accountLogin, ip);
			return types.Length > 0 ? types[0] : null;
		}
	}
}
