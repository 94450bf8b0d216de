/*
 * For a reseller, reads the catalog filter from the 'client' subscription properties and exports
 * the reseller's branding theme. Once the base links the client to the reseller, the bundle is
 * copied to the reseller preferences.
 */
using System.Collections.Generic;
using psadumpagent;
using psa9dumpagent;
using psadumpschema;
using psa101dumpagent.Dumpers;

namespace psa101dumpagent
{
	public class PSAResellerObject : psa100dumpagent.PSAResellerObject
	{
		public PSAResellerObject( Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames ) :
			base( dumpAgent, owner, reseller, clientNames, domainNames )
		{
		}

		protected override void dumpClientExtra()
		{
			base.dumpClientExtra();

			if ( !DumpEnv.Params.ForConflicts )
			{
				IDictionary<string, string> subscriptionProperties = new SubscriptionProperties( DumpAgent ).ByObjectId( Client.id, "client" );
				Client.preferences.apsBundle = new ApsBundleDumper( DumpAgent ).dumpApsBundle( subscriptionProperties );

				BrandingDumper brandingDumper = new BrandingDumper( DumpAgent );
				brandingDumper.dumpBrandingTheme( Reseller, Reseller );
			}
		}

		protected override void assignClientToReseller()
		{
			base.assignClientToReseller();
			// Copies whatever bundle Client holds at this point, which is null when no filter was
			// found.
			Reseller.preferences.apsBundle = Client.preferences.apsBundle;
		}
	}
}
