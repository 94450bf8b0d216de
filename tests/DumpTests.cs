/*
 * Runs full and selective dumps through PsaInfo<DumpEnv>.Dump, each into its own temporary folder,
 * then loads dump.xml and execute_result.xml and checks both the XML and the files written beside
 * it. All tests read one database, reached through the DB_CONNECTION config value, and the
 * branding folder under the install directory. Two tests change that shared state for a while: the
 * version row in misc, a PlanItems row, and a file in the branding folder. They undo it in finally
 * blocks, and test parallelization is disabled for the whole assembly so no other test runs during
 * that time. The helpers named and items select elements by their name attribute and flatten
 * filter items into short strings for the assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CyteVo;
using ForeignMigratorCore;
using psadumpagent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class DumpTests
	{
		/// <summary>
		/// Each call builds a folder path from a GUID in "N" format (32 hex digits, no hyphens), so
		/// dumps from different calls never share output. This method only picks the path and does
		/// not create the folder.
		/// </summary>
		static DumpDescription newDescription()
		{
			string folder = Path.Combine(Path.GetTempPath(), "dump-test-" + Guid.NewGuid().ToString("N"));
			return new DumpDescription("psa", new MigrationParameters()) { m_RemoteNativeDumpDirectory = folder };
		}

		/// <summary>
		/// A null selection gives a full dump, which the other tests check against. The folder
		/// comes back through the out parameter so callers can check side files such as
		/// execute_result.xml and vhost.zip. Load throws if Dump wrote no dump.xml.
		/// </summary>
		static XElement dumpXml(string selection, out string folder)
		{
			var description = newDescription();
			folder = description.m_RemoteNativeDumpDirectory;
			new PsaInfo<DumpEnv>(new MigrationParameters()).Dump(description, selection);
			return XElement.Load(Path.Combine(folder, "dump.xml"));
		}

		/// <summary>
		/// Used only for UPDATE, INSERT and DELETE statements, so the query result is disposed at
		/// once and never read.
		/// </summary>
		static void execute(string sql)
		{
			new PSADb(CommonEnv.GetConfigValue("DB_CONNECTION")).query(sql).Dispose();
		}

		/// <summary>
		/// Descendants searches every depth below root, and Single throws on zero matches or on
		/// more than one. Each lookup therefore also asserts that the name is unique within that
		/// subtree.
		/// </summary>
		static XElement named(XElement root, string element, string name)
		{
			return root.Descendants(element).Single(e => (string)e.Attribute("name") == name);
		}

		/// <summary>
		/// For example, items named "name" with values WordPress and Joomla give
		/// "name=WordPress,name=Joomla", in document order. A filter with no items gives "".
		/// </summary>
		static string items(XElement filter)
		{
			return string.Join(",", filter.Elements("item").Select(i => i.Attribute("name").Value + "=" + i.Value));
		}

		[Fact]
		public void FullDumpHoldsServerAdminAndResellerData()
		{
			var dump = dumpXml(null, out string folder);

			Assert.Equal("10.1", dump.Attribute("dump-version").Value);
			Assert.Equal("success", XElement.Load(Path.Combine(folder, "execute_result.xml")).Attribute("status").Value);

			var planItems = dump.Element("server").Element("accountTemplates");
			var custom = named(planItems, "planItem", "custom_stats");
			Assert.Equal("true", custom.Element("visible").Value);
			// Assert.Equal compares the two sequences in order, so the dump must list subscription
			// before site.
			Assert.Equal(new[] { "subscription", "site" }, custom.Element("applicable").Elements().Select(e => e.Name.LocalName));
			var icon = custom.Element("content");
			Assert.Equal("Icon", icon.Attribute("type").Value);
			// The content path is relative to the dump folder, so the icon file has to be written
			// next to dump.xml.
			Assert.True(File.Exists(Path.Combine(folder, icon.Attribute("path").Value)));
			var hosting = named(planItems, "planItem", "backup_plus");
			Assert.Equal("false", hosting.Element("visible").Value);
			Assert.Null(hosting.Element("content"));
			Assert.Null(named(planItems, "planItem", "custom_noicon").Element("content"));

			Assert.Equal("server/branding", dump.Element("server").Element("content").Attribute("path").Value);
			var reseller = named(dump, "reseller", "reseller1");
			Assert.Equal("reseller_reseller1/branding", reseller.Element("content").Attribute("path").Value);
			Assert.True(File.Exists(Path.Combine(folder, "reseller_reseller1/branding")));
			Assert.Null(named(dump, "reseller", "reseller2").Element("content"));
			Assert.Equal("name=Drupal", items(reseller.Element("preferences").Element("apsBundle").Element("filter")));
			Assert.Equal("name=WordPress,name=Joomla",
				items(named(dump, "client", "client1").Element("preferences").Element("apsBundle").Element("filter")));
		}

		[Fact]
		public void TemplatesAndCustomButtonsKeepPlanItemsAndBundles()
		{
			var admin = dumpXml(null, out _).Element("admin");

			var domainTemplate = named(admin, "template", "Default Domain");
			Assert.Equal("custom_stats=true", string.Join(",", domainTemplate.Elements("templatePlanItem").Select(i => i.Attribute("name").Value + "=" + i.Value)));
			var filter = domainTemplate.Element("apsBundle").Element("filter");
			Assert.Equal("white", filter.Element("type").Value);
			Assert.Equal("name=WordPress,name=Joomla", items(filter));
			Assert.Equal(new[] { "disk_space", "business_operations_svc" }, domainTemplate.Elements("item").Select(i => i.Attribute("name").Value));

			var resellerTemplate = named(admin, "template", "Default Reseller");
			Assert.Equal(new[] { "max_dom" }, resellerTemplate.Elements("item").Select(i => i.Attribute("name").Value));
			Assert.Equal("backup_plus", resellerTemplate.Element("templatePlanItem").Attribute("name").Value);

			Assert.Equal("custom_stats", admin.Element("customButton").Element("templatePlanItem").Attribute("name").Value);
			Assert.Null(named(admin.Parent, "client", "client1").Element("customButton").Element("templatePlanItem"));
		}

		[Fact]
		public void DomainsSitesAndSubdomainsKeepMaintenanceModePlanItemsAndSubscriptions()
		{
			var dump = dumpXml(null, out string folder);

			var domain = named(dump, "domain", "reseller1.example");
			Assert.Equal("custom_stats", domain.Element("preferences").Element("templatePlanItem").Attribute("name").Value);
			Assert.Equal("category=Games", items(domain.Element("preferences").Element("apsBundle").Element("filter")));
			Assert.True(File.Exists(Path.Combine(folder, "domain_reseller1.example/vhost.zip")));

			var clientDomain = named(dump, "domain", "client1.example");
			Assert.Equal("true", clientDomain.Element("phosting").Element("maintenanceMode").Value);
			Assert.Equal("true", named(clientDomain, "subdomain", "blog").Element("maintenanceMode").Value);
			Assert.Equal("false", named(domain, "subdomain", "news").Element("maintenanceMode").Value);
			Assert.Equal("true", named(clientDomain, "site", "shop.client1.example").Element("phosting").Element("maintenanceMode").Value);
			Assert.Equal("false", domain.Element("phosting").Element("maintenanceMode").Value);
			Assert.Equal(new[] { "2" }, clientDomain.Elements("subscription").Select(s => s.Attribute("id").Value));
		}

		[Fact]
		public void SelectionDumpsOnlyWhatItNamesEachOnce()
		{
			// The selection names client2 with its nested domain client2.example,
			// reseller1.example as a top-level domain, and the filter Configuration.
			var dump = dumpXml("<migration-objects-list><client><name>client2</name><domains><domain><name>client2.example</name>" +
				"</domain></domains></client><domain><name>reseller1.example</name></domain><filter>Configuration</filter></migration-objects-list>", out string folder);

			Assert.Null(dump.Element("admin"));
			Assert.Null(dump.Element("server"));
			Assert.Empty(dump.Elements("reseller"));
			Assert.Equal(new[] { "client2.example" }, named(dump, "client", "client2").Elements("domain").Select(d => d.Attribute("name").Value));
			Assert.Equal(new[] { "reseller1.example" }, dump.Elements("domain").Select(d => d.Attribute("name").Value));
			// Without the folder check, this selection could still write the reseller1.example
			// vhost data, and these assertions would not catch it.
			Assert.False(Directory.Exists(Path.Combine(folder, "domain_reseller1.example")));

			// A second, full dump into a new folder shows that the earlier selection has no
			// lasting effect. The top-level domains are back to admin.example alone, and the vhost
			// archive is written again.
			var again = dumpXml(null, out folder);
			Assert.Equal(new[] { "admin.example" }, again.Elements("domain").Select(d => d.Attribute("name").Value));
			Assert.True(File.Exists(Path.Combine(folder, "domain_reseller1.example/vhost.zip")));
		}

		[Fact]
		public void DumpTheEngineCannotFinishThrowsAndWritesAFailedResult()
		{
			// A version the dump cannot handle makes Dump throw. The finally block restores 10.1,
			// the value the full-dump tests assert, so that later tests are not broken by this
			// one.
			execute("UPDATE misc SET val = '9.9' WHERE param = 'version'");
			var description = newDescription();
			try
			{
				Assert.Throws<MigratorException>(() => new PsaInfo<DumpEnv>(new MigrationParameters()).Dump(description, null));
			}
			finally
			{
				execute("UPDATE misc SET val = '10.1' WHERE param = 'version'");
			}
			// Even when Dump throws, it leaves execute_result.xml in the folder, with status
			// "error".
			Assert.Equal("error", XElement.Load(Path.Combine(description.m_RemoteNativeDumpDirectory, "execute_result.xml")).Attribute("status").Value);
		}

		[Fact]
		public void FailingPlanItemAndBrandingAreReportedWithoutStoppingTheDump()
		{
			// A plain file placed where the reseller2 branding folder would be, so that dumping
			// that theme fails.
			string brokenTheme = Path.Combine(PsaUtils.getPSAInstallDir(), "branding", "reseller2");
			// The writer is registered before any dump runs, so it captures the log lines of both
			// dumps below.
			var log = new CollectingLogWriter();
			// A baseline dump, run before any damage, proves that the "Unable to" lines and the
			// missing reseller2 content appear only because of the changes made next.
			var clean = dumpXml(null, out _);
			Assert.DoesNotContain(log.Lines, line => line.Contains("Unable to"));
			Assert.Null(named(clean, "reseller", "reseller2").Element("content"));

			// A plan item with id 9 whose class does not exist.
			execute("INSERT INTO PlanItems VALUES (9, 'broken', 'no_such_class', 'x', '1', '1', '1', '1')");
			File.WriteAllText(brokenTheme, "not a theme folder");
			try
			{
				var dump = dumpXml(null, out _);
				Assert.DoesNotContain(dump.Descendants("planItem"), p => p.Attribute("name").Value == "broken");
				// Only the three plan items from the full-dump test remain (custom_stats,
				// backup_plus and custom_noicon). The broken row is left out, and the dump carries
				// on.
				Assert.Equal(3, dump.Descendants("planItem").Count());
				Assert.Contains(log.Lines, line => line.StartsWith("Error: Unable to backup PlanItem id '9'"));
				Assert.Contains(log.Lines, line => line.StartsWith("Error: Unable to dump branding theme"));
				// The failing reseller2 theme does not stop reseller1's branding from being
				// dumped.
				Assert.NotNull(named(dump, "reseller", "reseller1").Element("content"));
			}
			finally
			{
				execute("DELETE FROM PlanItems WHERE id = 9");
				File.Delete(brokenTheme);
			}
		}
	}
}
