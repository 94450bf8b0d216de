/*
 * Factory that swaps in this module's template, custom button and subscription dumpers and adds a
 * lazily created PlanItemsDumper.
 */
using psa9dumpagent;
using psa9dumpagent.Dumpers;

namespace psa101dumpagent.Dumpers
{
	public class DumpersFactory : psa100dumpagent.Dumpers.DumpersFactory
	{
		public DumpersFactory( Psa9DumpAgent dumpAgent ) : base( dumpAgent )
		{
		}

		#region Dumpers Templates

		protected override psa9dumpagent.Dumpers.TemplateDumper createTemplateDumper()
		{
			return new Dumpers.TemplateDumper( m_dumpAgent );
		}

		#endregion Dumpers Templates

		#region Other dumpers

		protected override psa9dumpagent.Dumpers.CustomButtonDumper createCustomButtonDumper()
		{
			return new Dumpers.CustomButtonDumper( m_dumpAgent );
		}

		#endregion Other dumpers

		#region Plan Items Dumper

		private PlanItemsDumper m_planItemsDumper;

		/// <summary>
		/// The dumper is created on first access and then reused, so every caller of this factory
		/// shares one plan item name list that is read from the database once.
		/// </summary>
		public PlanItemsDumper PlanItemsDumper
		{
			get
			{
				if ( m_planItemsDumper == null )
				{
					m_planItemsDumper = createPlanItemsDumper();
				}
				return ( m_planItemsDumper );
			}
		}

		/// <summary>
		/// Virtual so that a derived factory can supply its own plan items dumper.
		/// </summary>
		protected virtual PlanItemsDumper createPlanItemsDumper()
		{
			return new PlanItemsDumper( m_dumpAgent );
		}

		#endregion Plan Items Dumper

		protected override psa100dumpagent.Dumpers.SubscriptionDumper createSubscriptionDumper()
		{
			return new Dumpers.SubscriptionDumper( m_dumpAgent );
		}
	}
}
