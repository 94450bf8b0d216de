/*
 * Forwards log records from the backup library's writer pipeline to the migrator core's static
 * logger, mapping each level onto a migrator method. Error, Warning, Info and Admin map one to
 * one; Debugging, FullDebugging, Quite and any other value all go to Debug. The date argument is
 * not passed on, only the message and details.
 */
using System;
using psabackupcommon.Logger;
using LogLevel = psabackupcommon.Logger.LogLevel;

namespace CyteVo
{
    public class MigratorLogWriter : psabackupcommon.Logger.AbstractLogWriter
    {
        /// <summary>
        /// The name goes to the base writer; PsaInfo registers one instance under the name
        /// migrator.
        /// </summary>
        public MigratorLogWriter(string name)
            : base(name)
        {
        }

        protected override void physicalWrite(psabackupcommon.Logger.LogLevel level, DateTime date, string message, string details)
        {
            switch (level)
            {
                case LogLevel.Error:
                    {
                        ForeignMigratorCore.Logger.Logger.Error(message, details);
                        break;
                    }
                case LogLevel.Warning:
                    {
                        ForeignMigratorCore.Logger.Logger.Warning(message, details);
                        break;
                    }
                case LogLevel.Debugging:
                    {
                        ForeignMigratorCore.Logger.Logger.Debug(message, details);
                        break;
                    }
                // FullDebugging has no finer counterpart on the migrator side, so it shares Debug
                // with Debugging.
                case LogLevel.FullDebugging:
                    {
                        ForeignMigratorCore.Logger.Logger.Debug(message, details);
                        break;
                    }
                case LogLevel.Info:
                    {
                        ForeignMigratorCore.Logger.Logger.Info(message, details);
                        break;
                    }
                case LogLevel.Admin:
                    {
                        ForeignMigratorCore.Logger.Logger.Admin(message, details);
                        break;
                    }
                case LogLevel.Quite:
                    {
                        ForeignMigratorCore.Logger.Logger.Debug(message, details);
                        break;
                    }
                // Any level not listed above falls back to Debug, so no record is dropped by this
                // switch.
                default:
                    {
                        ForeignMigratorCore.Logger.Logger.Debug(message, details);
                        break;
                    }
            }
        }
    }
}
