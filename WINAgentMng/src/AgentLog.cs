/*
 * File log writer that passes its name and file name straight to its base class.
 */
using WINAgentMng;

namespace WINAgentMng
{
	internal class AgentLog: ForeignMigratorCore.Logger.FileLogWriter
	{
		public AgentLog(string name, string fileName):base(name, fileName)
		{
		}				
	}
}
