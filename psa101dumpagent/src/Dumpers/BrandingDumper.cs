/*
 * Packs an owner's branding theme into a temp file with the branding_theme API CLI command, then
 * attaches that file as 'branding' content of the given content owner. Conflict-detection dumps
 * skip it entirely.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpschema;

namespace psa101dumpagent.Dumpers
{
	sealed class BrandingDumper : Dumper
	{
		#region Constructors

		public BrandingDumper( Psa9DumpAgent dumpAgent ) : base( dumpAgent )
		{
		}

		#endregion Constructors

		#region Public methods

		public void dumpBrandingTheme( psadumpschema.INamedDumpObject themeOwner, IContentOwner contentOwner )
		{
			if ( DumpEnv.Params.ForConflicts )
				return;

			try
			{
				Dictionary<string, string> cmdParameters = new Dictionary<string, string>();
				cmdParameters.Add( "--pack", null );
				cmdParameters.Add( "-vendor", themeOwner.Name );
				string tempFile = CommonEnv.GetTempFileName();
				cmdParameters.Add( "-destination", tempFile );

				try
				{
					DumpEnv.execApiCli( "branding_theme", cmdParameters );

					ContentBuilder contentBuilder = DumpAgent.CreateContentBuilder();
					contentBuilder.AddFileToContent( contentOwner, psadumpschema.Types.CidType.File, tempFile, contentOwner, "branding" );
				}
				catch ( ApiCliExecutionException ex )
				{
					// Exit code 13 is tolerated: no content is added and no error is reported. Any
					// other CLI failure is rethrown to the outer handler, which reports it.
					if ( ex.ExecutionResult.ExitCode != 13 )
						throw;
				}
				finally
				{
					// The temp file is deleted whether the export succeeded, failed or was
					// tolerated.
					psabackupcommon.FileUtils.DeleteFile( tempFile );
				}
			}
			catch ( Exception ex )
			{
				DumpEnv.onError( "Unable to dump branding theme", ex );
			}
		}
		#endregion Public methods
	}
}
