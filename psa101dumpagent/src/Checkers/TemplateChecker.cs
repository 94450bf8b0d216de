/*
 * Tightens template item validation: the business_operations_svc item is rejected with a
 * SilentException unless the template is a domain template. Every other check is left to the base
 * checker.
 */
using System;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent.Checkers
{
	public class TemplateChecker : psa100dumpagent.Checkers.TemplateChecker
	{
		public override void CheckItemName( TemplateType type, TemplateItemName name )
		{
			if ( type != TemplateType.domainTemplate && name == TemplateItemName.business_operations_svc )
			{
                throw new psadumpagent.SilentException( String.Format(
                    "Template item '{0}' is not allowed to backup for non-domain template", name ) );
			}
			base.CheckItemName( type, name );
		}
	}
}
