using System;
using System.Collections.Generic;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent
{
	public class SubscriptionProperties : Dumper
	{
		public SubscriptionProperties( Psa9DumpAgent dumpAgent ) : base( dumpAgent )
		{
		}

		/// <summary>
		/// Returns properties associated with a given object
		/// </summary>
		/// <param name="objectId">Id of the object in the database</param>
		/// <param name="subscriptionType">Type of the subscription</param>
		/// <returns>Properties associated with the object</returns>
		public IDictionary<string, string> ByObjectId( string objectId, string subscriptionType )
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();

			// The ids are formatted straight into the SQL text, so callers pass database ids and
			// type names as they are stored.
			using ( PSASQLRecordSet rs = Db.query( String.Format(
				"SELECT `name`, `value` FROM SubscriptionProperties INNER JOIN " +
				"Subscriptions ON SubscriptionProperties.subscription_id = Subscriptions.id " +
				"WHERE Subscriptions.object_id = '{0}' AND Subscriptions.object_type = '{1}'",
				objectId, subscriptionType ) ) )
			{
				while ( rs.next() )
				{
					// Add throws on a duplicate name, for example when the same property exists in
					// two subscriptions of one object.
					properties.Add( rs[ "name" ], rs[ "value" ] );
				}
			}
			return ( properties );
		}
	}
}
