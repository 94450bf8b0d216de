/*
 * Adds catalog filter and plan item values to dumped templates, taking them out of the template
 * item data after the base class has filled its references. It also installs this module's
 * template checker.
 */
using System.Collections.Generic;
using psadumpschema;
using psadumpschema.Types;
using psa101dumpagent.Checkers;

namespace psa101dumpagent.Dumpers
{
	public class TemplateDumper : psa100dumpagent.Dumpers.TemplateDumper
	{
		public TemplateDumper( psa9dumpagent.Psa9DumpAgent dumpAgent ) : base( dumpAgent )
		{
		}

		protected override psa100dumpagent.Checkers.TemplateChecker createTemplateChecker()
		{
			return new Checkers.TemplateChecker();
		}

		protected override void fillObjectsByReferencesFromTemplate( Template template, Dictionary<string, string> templateItemsData )
		{
			base.fillObjectsByReferencesFromTemplate( template, templateItemsData );

			// Conflict-detection dumps skip both additions and leave the item data untouched.
			if ( !DumpEnv.Params.ForConflicts )
			{
				if ( templateItemsData.ContainsKey( ApsBundleDumper.APS_BUNDLE_FILTER_ID ) )
				{
					ApsBundleDumper apsBundleDumper = new ApsBundleDumper( DumpAgent );
					template.apsBundle = apsBundleDumper.dumpApsBundle( templateItemsData );
					// Each key turned into a typed element is removed from templateItemsData,
					// which is the caller's own dictionary and so shrinks for the caller too.
					templateItemsData.Remove( ApsBundleDumper.APS_BUNDLE_FILTER_ID );
				}

				PlanItemsDumper itemsDumper = ( ( DumpersFactory )DumpAgent.DumpersFactory ).PlanItemsDumper;
				List<string> planItemNames = itemsDumper.PlanItemNames;

				List<TemplatePlanItem> templatePlanItems = new List<TemplatePlanItem>();
				// Only names defined in PlanItems are picked out. For example, with items a and b
				// defined and data {a: 5, x: 1}, the template gets (a, 5) and x stays in the data.
				foreach ( string name in planItemNames )
				{
					if ( templateItemsData.ContainsKey( name ) )
					{
						templatePlanItems.Add( new TemplatePlanItem( name, templateItemsData[ name ] ) );
						templateItemsData.Remove( name );
					}
				}

				template.templatePlanItem = templatePlanItems;
			}
		}
	}
}
