/*
 * Reads a catalog filter, referenced by an id in a parameter dictionary, and wraps it in an
 * ApsBundle. The filter's type comes from one row of smb_apsBundleFilters and its property
 * name/value pairs come from smb_apsBundleFilterItems, queried in that order.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpschema;

namespace psa101dumpagent.Dumpers
{
	sealed class ApsBundleDumper : Dumper
	{
		#region Constructors

		public ApsBundleDumper( Psa9DumpAgent dumpAgent ) :
			base( dumpAgent )
		{
		}

		#endregion Constructors

		#region Public methods

		public const string APS_BUNDLE_FILTER_ID = "aps_bundle_filter_id";

		public ApsBundle dumpApsBundle( IDictionary<string, string> objectParams )
		{
			// Without the filter id key there is nothing to dump, so the caller gets null rather
			// than an empty bundle.
			if ( !objectParams.ContainsKey( APS_BUNDLE_FILTER_ID ) )
				return null;

			ApsBundle apsBundle = new ApsBundle();
			// A filter that cannot be read still yields a bundle, with a null filter.
			apsBundle.filter = dumpApsBundleFilter( objectParams[ APS_BUNDLE_FILTER_ID ] );
			return apsBundle;
		}

		#endregion Public methods

		#region Private methods

		private ApsBundleFilter dumpApsBundleFilter( string filterId )
		{
			try
			{
				ApsBundleFilter filter = null;
				using ( PSASQLRecordSet rs = Db.query( String.Format(
					"SELECT `type` FROM `smb_apsBundleFilters` WHERE `id` = {0}",
						Db.escape( filterId ) ) ) )
				{
					// An unknown id returns null before the items query runs, and no error is
					// reported for it.
					if ( !rs.next() )
						return null;

					filter = new ApsBundleFilter();
					filter.type = new ApsBundleFilter.FilterTypeEnry( rs.getEnum<ApsBundleFilter.FilterType>( "type" ) );
				}

				List<ApsBundleFilterItem> items = new List<ApsBundleFilterItem>();
				using ( PSASQLRecordSet rs = Db.query( String.Format(
					"SELECT `propertyName`, `propertyValue` FROM `smb_apsBundleFilterItems` " +
					"WHERE `filterId` = {0}", Db.escape( filterId ) ) ) )
				{
					while ( rs.next() )
					{
						items.Add( new ApsBundleFilterItem( rs[ "propertyName" ], rs[ "propertyValue" ] ) );
					}
				}
				filter.items = items;
				return filter;
			}
			catch ( Exception ex )
			{
				// Any exception from either query is reported through onError and null is
				// returned, so the surrounding dump continues.
				DumpEnv.onError( "Unable to dump Marketplace Catalog Filters", ex );
				return null;
			}
		}

		#endregion Private methods
	}
}
