/*
 * Extends custom button dumping so that a button linked to a plan item records that item's name,
 * read from the plan_item_name column of the same row.
 */
using System;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
namespace psa101dumpagent.Dumpers
{
	public class CustomButtonDumper : psa9dumpagent.Dumpers.CustomButtonDumper
	{
		public CustomButtonDumper( Psa9DumpAgent dumpAgent ) : base( dumpAgent )
		{
		}

		protected override Custombutton processCustomButton( object Owner, PSASQLRecordSet rs )
		{
			Custombutton result = base.processCustomButton( Owner, rs );

			string templatePlanItemName = rs.getItemByName( "plan_item_name" );
			if ( !String.IsNullOrEmpty( templatePlanItemName ) )
			{
				// Only the name is available in this row, so the item value is left empty.
				result.templatePlanItem = new TemplatePlanItem( templatePlanItemName, "" );
			}

			return result;
		}
	}
}
