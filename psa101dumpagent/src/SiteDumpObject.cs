/*
 * Site dumping that also records the maintenance mode flag for a site's hosting and its
 * subdomains, read from each row's maintenance_mode column after the base settings are filled.
 */
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent
{
	public class SiteDumpObject : psa100dumpagent.SiteDumpObject
	{
		public SiteDumpObject( Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps ) : base( dumpAgent, owner, site, webspace, webspaceSiteApps )
		{
		}

		protected override  void fillPhostingGeneralSettings<T>( T phosting, PSASQLRecordSet rs )
		{
	      base.fillPhostingGeneralSettings( phosting, rs );
			// The row supplied by the base query is expected to include this column.
			phosting.maintenanceMode = new CBoolean( rs[ "maintenance_mode" ] );
		}

		protected override void fillSubdomainGeneralSettings( Phosting phosting, Subdomain subdom, PSASQLRecordSet rs )
		{
			base.fillSubdomainGeneralSettings (phosting, subdom, rs);
			subdom.maintenanceMode = new CBoolean( rs[ "maintenance_mode" ] );
		}
	}
}
