/*
 * Narrows the subscription query to non-custom subscriptions of the given object and selects only
 * the id and locked state; objectType is inserted quoted and objectId unquoted.
 */
using System;
using psa9dumpagent;

namespace psa101dumpagent.Dumpers
{
	public class SubscriptionDumper : psa100dumpagent.Dumpers.SubscriptionDumper
	{
		public SubscriptionDumper( Psa9DumpAgent dumpAgent ) : base( dumpAgent )
		{
		}

		protected override string getSubscriptionsSqlSelectQuery( string objectId, string objectType )
		{
			return String.Format(
				"SELECT `id`, `locked` FROM `Subscriptions` WHERE `custom` = 'false' AND `object_id`={0} AND `object_type`='{1}'",
				objectId, objectType );
		}
	}
}
