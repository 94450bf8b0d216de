/*
 * Reads plan item definitions from the PlanItems table. PlanItemNames caches only the names, which
 * templates and domains use to pick plan item values out of key/value data. getPlanItems builds
 * full PlanItem objects with applicability flags, all stored properties and, for custom items, the
 * icon file as content.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent
{
	public class PlanItemsDumper : Dumper
	{
		#region Constants

		/// <summary>
		/// Property name whose value names a custom plan item's icon file.
		/// </summary>
		public const String PLAN_ITEM_CUSTOM_PROPERTY_ICON = "file";

		#endregion Constants

		#region Constructors

		public PlanItemsDumper( Psa9DumpAgent dumpAgent ) : base( dumpAgent )
		{
		}

		#endregion Constructors

		#region Public properties

		/// <summary>
		/// Backing field for PlanItemNames; it stays null until the first read, after which this
		/// class never refreshes the list.
		/// </summary>
		public List<string> m_planItemNames;
		public List<string> PlanItemNames
		{
			get
			{
				if ( m_planItemNames == null )
				{
					m_planItemNames = getPlanItemNames();
				}
				return ( m_planItemNames );
			}
		}

		#endregion Public properties

		#region Private methods

		private List<string> getPlanItemNames()
		{
			List<string> planItemNames = new List<string>();

			using ( PSASQLRecordSet rs = Db.query( "SELECT `name` from PlanItems" ) )
			{
				while ( rs.next() )
				{
					planItemNames.Add( rs[ "name" ] );
				}
			}

			return ( planItemNames );
		}

		#endregion Private methods

		#region Public methods

		public List<PlanItem> getPlanItems( object owner )
		{
			List<PlanItem> planItems = new List<PlanItem>();
			using ( PSASQLRecordSet rs = Db.query( "SELECT * from PlanItems" ) )
			{
				while ( rs.next() )
				{
					// The id is read before the try so that the error message can name the row
					// that failed.
					int rowId = rs.getInt32( "id" );
					// A failing row is reported and skipped, so one bad plan item does not stop
					// the remaining rows.
					try
					{
						PlanItemTypeEntity planItemType = new PlanItemTypeEntity( rs.getEnum<PlanItemType>( "classname" ) );

						PlanItem planItem = new PlanItem();
						planItem.name = rs[ "name" ];
						planItem.type = planItemType;
						planItem.guid = rs[ "uuid" ];
						// Flags are stored as the text '1' for true; any other value, null
						// included, counts as false.
						planItem.visible = new CBoolean( ( rs[ "isVisible" ] == "1" ) );

						Applicable applicable = new Applicable();
						// Each applicable target gets an empty marker object, and targets that do
						// not apply stay unset.
						if ( rs[ "applicableToSubscription" ] == "1" )
						{
							applicable.subscription = new DumpObject();
						}
						if ( rs[ "applicableToEmail" ] == "1" )
						{
							applicable.email = new DumpObject();
						}
						if ( rs[ "applicableToSite" ] == "1" )
						{
							applicable.site = new DumpObject();
						}
						planItem.applicable = applicable;

						planItem.properties = new PlanItemProperties();
						planItem.properties.planItemProperty = new List<PlanItemProperty>();
						string icon = null;
						using ( PSASQLRecordSet planItemPropertiesRS = Db.query( String.Format(
								"SELECT name, value FROM PlanItemProperties WHERE plan_item_id='{0}'", rowId ) ) )
						{
							while ( planItemPropertiesRS.next() )
							{
								string propertyName = planItemPropertiesRS[ "name" ];
								string propertyValue = planItemPropertiesRS[ "value" ];

								// The icon property is also kept in the property list, and if it
								// repeats, the last value wins.
								if ( propertyName == PLAN_ITEM_CUSTOM_PROPERTY_ICON )
								{
									icon = propertyValue;
								}

								PlanItemProperty propertyItem = new PlanItemProperty( propertyName, propertyValue );
								planItem.properties.planItemProperty.Add( propertyItem );
							}
						}

						// Only custom items with a non-empty icon whose file exists get icon
						// content, named by row id; for example, id 7 gives icon_planitem_7.
						if ( planItemType.Value == PlanItemType.custom && !String.IsNullOrEmpty( icon ) )
						{
							string iconPath = DumpEnv.getCustomButtonFile( icon );
							if ( System.IO.File.Exists( iconPath ) )
							{
								ContentBuilder contentBuilder = DumpAgent.CreateContentBuilder();
								contentBuilder.AddFileToContent( planItem, psadumpschema.Types.CidType.Icon, iconPath,
									owner, String.Format( "icon_planitem_{0}", rowId ) );
							}
						}
						planItems.Add( planItem );
					}
					catch ( Exception ex )
					{
						DumpEnv.onError( String.Format( "Unable to backup PlanItem id '{0}'", rowId ), ex );
					}
				}
			}
			return ( planItems );
		}

		#endregion Public methods
	}
}
