/*
 * After the base server dump, adds plan item definitions to the account templates and exports the
 * administrator's branding theme as server content, except in conflict-detection dumps.
 */
using psaDumpSchema = psadumpschema;
using psadumpagent;
using psa9dumpagent;

namespace psa101dumpagent
{
        public class ServerDumpObject : psa100dumpagent.ServerDumpObject
        {
		public ServerDumpObject( Psa9DumpAgent dumpAgent, psaDumpSchema.Admin owner, psaDumpSchema.Server server ) : base( dumpAgent, owner, server )
		{
		}

		protected override void doServerDump()
		{
			base.doServerDump();

			if ( !DumpEnv.Params.ForConflicts )
			{
				PlanItemsDumper dumper = ( ( Dumpers.DumpersFactory )DumpAgent.DumpersFactory ).PlanItemsDumper;
				// The base Owner is passed as the owner for any plan item icon content.
				Server.accountTemplates.planItem = dumper.getPlanItems( base.Owner );

				Dumpers.BrandingDumper brandingDumper = new Dumpers.BrandingDumper( DumpAgent );
				brandingDumper.dumpBrandingTheme( Admin, Server );
			}
		}
	}
}
