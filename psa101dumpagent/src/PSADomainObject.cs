/*
 * Extends domain dumping with plan item values and a catalog filter taken from subscription
 * properties, and with maintenance mode flags for hosting and subdomains. The webspace constructor
 * leaves m_webspace set, which makes the subscription step skip.
 */
using System.Collections.Generic;
using psadumpagent;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa101dumpagent.Dumpers;

namespace psa101dumpagent
{
	public class PSADomainObject : psa100dumpagent.PSADomainObject
	{
		#region Constructors

		public PSADomainObject( Psa9DumpAgent dumpAgent, object owner, Domain domain ) :
			base( dumpAgent, owner, domain )
		{
		}

		public PSADomainObject( Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace ) :
			base( dumpAgent, owner, site, webspace )
		{
		}

		#endregion Constructors

		#region Public methods

		protected override void dumpDomainExtra()
		{
			base.dumpDomainExtra();

			// If this is a domain
			if ( m_webspace == null )
			{
				if ( !DumpEnv.Params.ForConflicts )
				{
					// Collects name/value pairs of the domain's subscriptions, joined through
					// Subscriptions on object id and type 'domain'.
					IDictionary<string, string> subscriptionProperties = new SubscriptionProperties( DumpAgent ).ByObjectId( Domain.id, "domain" );

					PlanItemsDumper planItemsDumper = ( ( DumpersFactory )DumpAgent.DumpersFactory ).PlanItemsDumper;
					List<string> planItemNames = planItemsDumper.PlanItemNames;

					List<TemplatePlanItem> templatePlanItems = new List<TemplatePlanItem>();
					// Unlike the template path, matched keys are not removed, and the same
					// dictionary is then passed to the catalog filter dumper.
					foreach ( string name in planItemNames )
					{
						if ( subscriptionProperties.ContainsKey( name ) )
						{
							templatePlanItems.Add( new TemplatePlanItem( name, subscriptionProperties[ name ] ) );
						}
					}
					Domain.preferences.templatePlanItem = templatePlanItems;

					ApsBundleDumper apsBundleDumper = new ApsBundleDumper( DumpAgent );
					Domain.preferences.apsBundle = apsBundleDumper.dumpApsBundle( subscriptionProperties );
				}
			}
		}

		#endregion Public methods

		protected override void fillPhostingGeneralSettings<T>( T phosting, PSASQLRecordSet rs )
		{
		   base.fillPhostingGeneralSettings( phosting, rs );
			// The record set passed in is expected to carry a maintenance_mode column alongside
			// the base columns.
			phosting.maintenanceMode = new CBoolean( rs[ "maintenance_mode" ] );
		}

		protected override void fillSubdomainGeneralSettings( Phosting phosting, Subdomain subdom, PSASQLRecordSet rs )
		{
			base.fillSubdomainGeneralSettings( phosting, subdom, rs );
			// Subdomains take the flag from their own row in the same way.
			subdom.maintenanceMode = new CBoolean( rs[ "maintenance_mode" ] );
		}
	}
}
