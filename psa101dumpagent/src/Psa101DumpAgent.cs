/*
 * Dump agent that reports dump version 10.1 and plugs this module's server, reseller, client,
 * domain and site dump objects and its dumpers factory into the base agent through overridden
 * factory methods.
 */
using System.Collections.Generic;
using psadumpagent;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa101dumpagent.Dumpers;

namespace psa101dumpagent
{
	public class Psa101DumpAgent : psa100dumpagent.Psa100DumpAgent
	{
		public Psa101DumpAgent( DumpEnv dumpEnv, FileNameStructureCreator fsCreator ) : base( dumpEnv, fsCreator )
		{
		}

		public override string getDumpVersion()
		{
			return "10.1";
		}

		protected override psa9dumpagent.ServerDumpObject getServerDumpObject( Admin admin, Server server )
		{
			return new ServerDumpObject( this, admin, server );
		}

		protected override psa9dumpagent.PSAResellerObject getPSAResellerObject( object owner, Reseller reseller,
			List<string> clients, List<string> domains )
		{
			// Name lists are turned into arrays because these object constructors take string
			// arrays.
			return new PSAResellerObject( this, owner, reseller, clients.ToArray(), domains.ToArray() );
		}

		protected override psa9dumpagent.PSAClientObject getPSAClientObject( object owner, Client client, List<string> domains )
		{
			return new PSAClientObject( this, owner, client, domains.ToArray() );
		}

		protected override psa9dumpagent.PSADomainObject getPSADomainObject( object owner, Domain domain )
		{
			// Uses the plain-domain constructor, so the webspace is null and the domain gets the
			// subscription-based extras.
			return new PSADomainObject( this, owner, domain );
		}

		protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
		{
			// Other classes cast DumpAgent.DumpersFactory to this factory type to reach
			// PlanItemsDumper, so this must return that type or a subclass of it.
			return new Dumpers.DumpersFactory( this );
		}

		public override psa100dumpagent.SiteDumpObject CreateSiteDumpObject( Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps )
		{
			return new SiteDumpObject( dumpAgent, owner, site, webspace, webspaceSiteApps );
		}
	}
}
