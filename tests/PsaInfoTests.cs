/*
 * Tests the account list from getQuickInfo, the IP map from getIpAddressXml for a selection, and
 * the forwarding of backup-engine log lines into the migrator's logger. CollectingLogWriter
 * records every line the migrator's logger receives. DumpTests uses it too, to check error lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CyteVo;
using ForeignMigratorCore;
using psadumpagent;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Collects what reaches the migrator's logger.
	/// </summary>
	class CollectingLogWriter : ForeignMigratorCore.Logger.LogWriter
	{
		/// <summary>
		/// Write adds to this list under a lock, so lines written at the same time do not corrupt
		/// it. Tests read it without the lock, after the work is done.
		/// </summary>
		public readonly List<string> Lines = new List<string>();

		/// <summary>
		/// The writer registers itself with the global logger, so it sees only lines logged after
		/// it is constructed.
		/// </summary>
		public CollectingLogWriter() : base("test")
		{
			ForeignMigratorCore.Logger.Logger.AddLogWriter(this);
		}

		public override void Write(string level, string message, string details)
		{
			lock (Lines)
			{
				// A null details value concatenates as empty. Message "engine trace" at Debug with
				// no details therefore becomes "Debug: engine trace ", with a trailing space.
				Lines.Add(level + ": " + message + " " + details);
			}
		}
	}

	public class PsaInfoTests
	{
		/// <summary>
		/// Joins the source values under ip/&lt;type&gt; with commas, and gives "" when the element
		/// has no IPs of that type.
		/// </summary>
		static string ipsOf(XElement element, string type)
		{
			return string.Join(",", element.Elements("ip").Elements(type).Elements("source").Select(e => e.Value));
		}

		[Fact]
		public void AccountListHoldsResellersClientsAndDomainsWithTheirIps()
		{
			var list = XDocument.Parse(new PsaInfo<DumpEnv>(new MigrationParameters()).getQuickInfo()).Root;

			var reseller = list.Elements("reseller").Single(r => r.Element("name").Value == "reseller1");
			var client = reseller.Element("clients").Elements("client").Single();
			Assert.Equal("client1", client.Element("name").Value);
			Assert.Equal(new[] { "client1.example" }, client.Element("domains").Elements("domain").Select(d => d.Element("name").Value));
			var resellerDomain = reseller.Element("domains").Elements("domain").Single();
			Assert.Equal("192.0.2.3", ipsOf(resellerDomain, "exclusive"));
			Assert.Equal("", ipsOf(resellerDomain, "shared"));

			var emptyReseller = list.Elements("reseller").Single(r => r.Element("name").Value == "reseller2");
			// A reseller with no clients and no domains gets no clients or domains elements at
			// all, rather than empty ones.
			Assert.Null(emptyReseller.Element("clients"));
			Assert.Null(emptyReseller.Element("domains"));

			var adminClient = list.Elements("client").Single();
			Assert.Equal("client2", adminClient.Element("name").Value);
			var adminDomain = list.Elements("domain").Single();
			Assert.Equal("admin.example", adminDomain.Element("name").Value);
			Assert.Equal("192.0.2.2", ipsOf(adminDomain, "shared"));
			Assert.NotNull(list.Element("admin-info"));
			Assert.NotNull(list.Element("server"));
		}

		[Fact]
		public void IpMapOfASelectionSortsIpsWithoutDuplicates()
		{
			var selection = "<migration-objects-list><reseller><name>reseller1</name></reseller>" +
				"<client><name>client2</name><domains><domain><name>client2.example</name></domain></domains></client>" +
				"</migration-objects-list>";

			var map = XElement.Parse(new PsaInfo<DumpEnv>(new MigrationParameters()).getIpAddressXml(selection));

			Assert.Equal("192.0.2.1", ipsOf(map, "shared"));
			// The two exclusive IPs come back sorted and joined once each, even though the
			// selection spans a reseller and a client domain.
			Assert.Equal("192.0.2.3,192.0.2.4", ipsOf(map, "exclusive"));
		}

		[Fact]
		public void BackupEngineLogLinesReachTheMigratorLog()
		{
			// PsaInfo is constructed before the writer. The assertions then show that lines logged
			// through the engine's logger reach the migrator's writers.
			new PsaInfo<DumpEnv>(new MigrationParameters());
			var log = new CollectingLogWriter();

			psabackupcommon.Logger.Logger.Write(psabackupcommon.Logger.LogLevel.Warning, "engine warning", "details");
			// The engine's FullDebugging level arrives as "Debug". No details are passed, which
			// gives the trailing space in the expected line.
			psabackupcommon.Logger.Logger.Write(psabackupcommon.Logger.LogLevel.FullDebugging, "engine trace");

			Assert.Contains("Warning: engine warning details", log.Lines);
			Assert.Contains("Debug: engine trace ", log.Lines);
		}
	}
}
