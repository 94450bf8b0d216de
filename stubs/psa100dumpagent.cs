// Stand-in for the panel backup engine's 10.0 dump agent (psa100dumpagent): sites of a webspace,
// subscriptions and the template checker, with the members the 10.1 plug-in overrides.
using System.Collections.Generic;
using psabackupcommon.Logger;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa9dumpagent;

namespace psa100dumpagent
{
	public class Psa100DumpAgent : Psa9DumpAgent
	{
		public Psa100DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator)
		{
		}

		public override string getDumpVersion()
		{
			return "10.0";
		}

		protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, Domain domain)
		{
			return new PSADomainObject(this, owner, domain);
		}

		protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
		{
			return new Dumpers.DumpersFactory(this);
		}

		public virtual SiteDumpObject CreateSiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, SiteAppDumpObject webspaceSiteApps)
		{
			return new SiteDumpObject(dumpAgent, owner, site, webspace, webspaceSiteApps);
		}
	}

	/// <summary>
	/// The applications of a webspace's sites; none are dumped here.
	/// </summary>
	public class SiteAppDumpObject
	{
	}

	public class ServerDumpObject : psa9dumpagent.ServerDumpObject
	{
		public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server) : base(dumpAgent, owner, server)
		{
		}
	}

	public class PSAClientObject : psa9dumpagent.PSAClientObject
	{
		public PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames)
			: base(dumpAgent, owner, client, domainNames)
		{
		}
	}

	public class PSAResellerObject : psa9dumpagent.PSAResellerObject
	{
		public PSAResellerObject(Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames)
			: base(dumpAgent, owner, reseller, clientNames, domainNames)
		{
		}
	}

	public class PSADomainObject : psa9dumpagent.PSADomainObject
	{
		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Domain domain) : base(dumpAgent, owner, domain)
		{
		}

		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace) : base(dumpAgent, owner, site, webspace)
		{
		}

		/// <summary>
		/// A domain's sites and subscriptions; a site has neither.
		/// </summary>
		protected override void dumpDomainExtra()
		{
			base.dumpDomainExtra();
			if (m_webspace != null)
			{
				return;
			}
			Psa100DumpAgent dumpAgent = (Psa100DumpAgent)DumpAgent;
			foreach (string name in Db.column("SELECT name FROM domains WHERE webspace_id = @p0 ORDER BY id", Domain.id))
			{
				Site site = new Site();
				site.name = name;
				dumpAgent.CreateSiteDumpObject(dumpAgent, Domain, site, Domain, new SiteAppDumpObject()).Dump();
				Domain.sites.Add(site);
			}
			Domain.subscriptions = ((Dumpers.DumpersFactory)DumpAgent.DumpersFactory).SubscriptionDumper.dumpSubscriptions(Domain.id, "domain");
		}
	}

	public class SiteDumpObject : PSADomainObject
	{
		public SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, SiteAppDumpObject webspaceSiteApps)
			: base(dumpAgent, owner, site, webspace)
		{
		}
	}
}

namespace psa100dumpagent.Dumpers
{
	public class DumpersFactory : psa9dumpagent.Dumpers.DumpersFactory
	{
		public DumpersFactory(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		public SubscriptionDumper SubscriptionDumper { get { return createSubscriptionDumper(); } }

		protected override psa9dumpagent.Dumpers.TemplateDumper createTemplateDumper()
		{
			return new TemplateDumper(m_dumpAgent);
		}

		protected virtual SubscriptionDumper createSubscriptionDumper()
		{
			return new SubscriptionDumper(m_dumpAgent);
		}
	}

	public class SubscriptionDumper : psa9dumpagent.Dumpers.Dumper
	{
		public SubscriptionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		/// <summary>
		/// The query gets the object id and type as parameters @p0 and @p1.
		/// </summary>
		public List<Subscription> dumpSubscriptions(string objectId, string objectType)
		{
			List<Subscription> subscriptions = new List<Subscription>();
			using (PSASQLRecordSet rs = Db.query(getSubscriptionsSqlSelectQuery(objectId, objectType), objectId, objectType))
			{
				while (rs.next())
				{
					Subscription subscription = new Subscription();
					subscription.id = rs["id"];
					subscription.locked = new CBoolean(rs["locked"]);
					subscriptions.Add(subscription);
				}
			}
			return subscriptions;
		}

		protected virtual string getSubscriptionsSqlSelectQuery(string objectId, string objectType)
		{
			return "SELECT `id`, `locked` FROM `Subscriptions` WHERE `object_id` = @p0 AND `object_type` = @p1";
		}
	}

	public class TemplateDumper : psa9dumpagent.Dumpers.TemplateDumper
	{
		public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		protected virtual Checkers.TemplateChecker createTemplateChecker()
		{
			return new Checkers.TemplateChecker();
		}

		/// <summary>
		/// An item the template checker stops with a SilentException is left out, with no error.
		/// </summary>
		protected override void addTemplateItem(Template template, TemplateItemName name, string value)
		{
			try
			{
				createTemplateChecker().CheckItemName(template.type, name);
			}
			catch (SilentException e)
			{
				Logger.Write(LogLevel.Debugging, e.Message);
				return;
			}
			base.addTemplateItem(template, name, value);
		}
	}
}

namespace psa100dumpagent.Checkers
{
	public class TemplateChecker
	{
		public virtual void CheckItemName(TemplateType type, TemplateItemName name)
		{
		}
	}
}
