/*
 * After the base client extras, attaches the catalog filter bundle named in the client's
 * parameters to the client preferences, except in conflict-detection dumps. Without a filter id
 * the bundle is null.
 */
using psadumpagent;
using psa9dumpagent;
using psadumpschema;
using psa101dumpagent.Dumpers;

namespace psa101dumpagent
{
	public class PSAClientObject : psa100dumpagent.PSAClientObject
	{
		public PSAClientObject( Psa9DumpAgent dumpAgent, object owner, Client client, string [] domainNames ) :
			base( dumpAgent, owner, client, domainNames )
		{
		}

		protected override void dumpClientExtra()
		{
			base.dumpClientExtra();

			if ( !DumpEnv.Params.ForConflicts )
			{
				ApsBundleDumper dumper = new ApsBundleDumper( DumpAgent );
				Client.preferences.apsBundle = dumper.dumpApsBundle( clientParams );
			}
		}
	}
}
