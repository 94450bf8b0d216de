/*
 * Abstract contract for listing migratable objects, mapping their IPs, and dumping selections.
 */
using ForeignMigratorCore;

namespace CyteVo
{
    public abstract class PsaInfoBase
    {
        public abstract string getQuickInfo();
        public abstract string getIpAddressXml(string selectedAccounts);
        public abstract DumpDescription Dump(DumpDescription dumpDesc, string selectedAccounts);
    }
}
