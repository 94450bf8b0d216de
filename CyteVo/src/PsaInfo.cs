/*
 * Exposes a migration source as XML and runs selective dumps by driving a dump environment whose
 * concrete type comes from the generic parameter and is built through reflection. The constructor
 * creates a configuration-only environment that the quick-info and IP queries read through its
 * PsaStructure, while Dump builds a separate full environment for each call, rooted at the
 * request's directory. Account selections arrive as a quick-info string that parseSelectedAccounts
 * turns into reseller, client and domain lists, or into everything when the string is empty. The
 * static constructor registers a MigratorLogWriter once per closed generic type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using psabackupcommon.Logger;
using psadumpagent;
using ForeignMigratorCore;
using psa9dumpagent;

namespace CyteVo
{
    public sealed class PsaInfo<TDumpEnv>: PsaInfoBase
        where TDumpEnv : DumpEnv
    {
        /// <summary>
        /// Set once by the constructor through applyParams and used only for read queries
        /// afterwards.
        /// </summary>
        private TDumpEnv m_dumpEnv = default(TDumpEnv);
        private DumpParams m_dumpParams = null;
        
        static PsaInfo()
        {
            Logger.AddLogWriter(new MigratorLogWriter("migrator"));
        }

        public PsaInfo(MigrationParameters parameters)
        {
            applyParams(parameters);
        }

        /// <summary>
        /// Unlike the parameters built in Dump, these set ConfigurationOnly and a verbose level of
        /// -1, and give no session path or repository.
        /// </summary>
        private void applyParams(MigrationParameters parameters)
        {
            m_dumpParams = new DumpParams();
            m_dumpParams.MigrationMode = true;
            m_dumpParams.ConfigurationOnly = true;
            m_dumpParams.m_verboseLevel = -1;
            m_dumpEnv = newDumpEnv(m_dumpParams);
        }

        /// <summary>
        /// TDumpEnv must have a public constructor taking exactly DumpParams; otherwise
        /// GetConstructor returns null and the Invoke call throws NullReferenceException.
        /// </summary>
        private TDumpEnv newDumpEnv(DumpParams dumpParams)
        {
            Type type = typeof(TDumpEnv);
            ConstructorInfo ctor = type.GetConstructor(new[] { dumpParams.GetType() });
            return (TDumpEnv)ctor.Invoke(new object[] { dumpParams });
        }

        /// <summary>
        /// Emits one ip element per address the account holds; a null or empty list writes nothing.
        /// </summary>
        private void writeIpPool(XmlWriter xmlWriter, string accountLogin)
        {
            string[] ips = m_dumpEnv.PsaStructure.GetAccountIps(accountLogin);
            if (ips != null && ips.Length > 0)
            {
                foreach (string ip in ips)
                {
                    writeIp(xmlWriter, accountLogin, ip);
                }
            }
        }

        /// <summary>
        /// Produces ip wrapping either exclusive or shared, then source, so address A typed
        /// exclusive gives
        /// &lt;ip&gt;&lt;exclusive&gt;&lt;source&gt;A&lt;/source&gt;&lt;/exclusive&gt;&lt;/ip&gt;;
        /// any type other than exactly "exclusive", null included, is written as shared.
        /// </summary>
        private void writeIp(XmlWriter xmlWriter, string accountLogin, string ip)
        {
            xmlWriter.WriteStartElement("ip");
            if (m_dumpEnv.PsaStructure.GetAccountIpType(accountLogin, ip) == "exclusive")
            {
                xmlWriter.WriteStartElement("exclusive");
            }
            else
            {
                xmlWriter.WriteStartElement("shared");
            }
            xmlWriter.WriteElementString("source", ip);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// For each domain, writes its name and then its non-empty IPs, with each IP type looked up
        /// against accountLogin, the owner passed in by the caller, not against the domain.
        /// </summary>
        private void writeDomains(XmlWriter xmlWriter, string accountLogin, string[] domains)
        {
            if (domains != null && domains.Length > 0)
            {
                foreach (string domain in domains)
                {
                    xmlWriter.WriteStartElement("domain");
                    xmlWriter.WriteElementString("name", domain);
                    string[] ipAddresses = m_dumpEnv.PsaStructure.GetDomainIps(domain);
                    foreach (string ipAddress in ipAddresses)
                    {
                        if (!String.IsNullOrEmpty(ipAddress))
                        {
                            writeIp(xmlWriter, accountLogin, ipAddress);
                        }
                    }
                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Each client gets a name and, only when it owns domains, a domains wrapper listing them
        /// with the client as the IP owner.
        /// </summary>
        private void writeClients(XmlWriter xmlWriter, string[] clients)
        {
            if (clients != null && clients.Length > 0)
            {
                foreach (string client in clients)
                {
                    xmlWriter.WriteStartElement("client");
                    xmlWriter.WriteElementString("name", client);
                    string[] domains = m_dumpEnv.PsaStructure.GetDomains(client);
                    if (domains.Length > 0)
                    {
                        xmlWriter.WriteStartElement("domains");
                        writeDomains(xmlWriter, client, domains);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
            }
        }

        public override string getQuickInfo()
        {
            ForeignMigratorCore.Logger.Logger.Debug("AgentQuickInfo::getQuickInfo start");
            
            // The declaration is prepended as text and OmitXmlDeclaration stops the writer from
            // adding its own, which over a StringBuilder would otherwise report UTF-16; the output
            // therefore carries exactly one UTF-8 declaration.
            StringBuilder output = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = false;
            xmlSettings.Encoding = Encoding.UTF8;
            xmlSettings.OmitXmlDeclaration = true;

            using (XmlWriter xmlWriter = XmlWriter.Create(output, xmlSettings))
            {
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("migration-objects-list");

                //make resellers list
                foreach (string reseller in m_dumpEnv.PsaStructure.GetResellers())
                {
                    // Each reseller element holds its name, then a clients block and a domains
                    // block, each omitted when empty.
                    xmlWriter.WriteStartElement("reseller");
                    xmlWriter.WriteElementString("name", reseller);
                    //fill clients list
                    string[] clients = m_dumpEnv.PsaStructure.GetClients(reseller);
                    if (clients.Length > 0)
                    {
                        xmlWriter.WriteStartElement("clients");
                        writeClients(xmlWriter, clients);
                        xmlWriter.WriteEndElement();
                    }

                    //fill domains list
                    string[] domains = m_dumpEnv.PsaStructure.GetDomains(reseller);
                    if (domains.Length > 0)
                    {
                        xmlWriter.WriteStartElement("domains");
                        writeDomains(xmlWriter, reseller, domains);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                //make clients list
                {
                    // Admin-owned clients and domains are written straight under the root, not
                    // inside a reseller; admin domains use the admin's account name, resolved from
                    // its id, for IP type lookups.
                    writeClients(xmlWriter, m_dumpEnv.PsaStructure.GetAdminClients());
                    writeDomains(xmlWriter,m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetAdminId()), m_dumpEnv.PsaStructure.GetAdminDomains());
                }
                // Null values produce empty admin-info and server elements.
                xmlWriter.WriteElementString("admin-info", null);
                xmlWriter.WriteElementString("server", null);

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();
            }

            ForeignMigratorCore.Logger.Logger.Debug("AgentQuickInfo::getQuickInfo done");

            return output.ToString();
        }

        /// <summary>
        /// Collects the distinct IPs behind a selection, split into shared and exclusive lists, and
        /// passes them to QuickInfo.writeIpMap. Reseller and client IPs are typed per account;
        /// domain IPs are typed against each domain's owner.
        /// </summary>
        public override string getIpAddressXml(string selectedAccounts)
        {
            List<string> resellers;
            List<string> clients;
            List<string> domains;
            Dictionary<string, object> backupParams;
            parseSelectedAccounts(selectedAccounts, out backupParams, out resellers, out clients, out domains);

            List<string> sharedIPs = new List<string>();
            List<string> exclusiveIPs = new List<string>();
            List<string> accountsList = new List<string>();
            if (resellers != null)
            {
                accountsList.AddRange(resellers);
            }
            if (clients != null)
            {
                accountsList.AddRange(clients);
            }
            foreach (string accountLogin in accountsList)
            {
                string[] ips = m_dumpEnv.PsaStructure.GetAccountIps(accountLogin);
                foreach (string ip in ips)
                {
                    // Here any type other than "shared" counts as exclusive, whereas the domain
                    // loop below counts any type other than "exclusive" as shared.
                    if (m_dumpEnv.PsaStructure.GetAccountIpType(accountLogin, ip) == "shared")
                    {
                        // The Contains checks keep each IP once per list, but an IP typed shared
                        // through one account and exclusive through another appears in both lists.
                        if (!sharedIPs.Contains(ip))
                            sharedIPs.Add(ip);
                    }
                    else
                    {
                        if (!exclusiveIPs.Contains(ip))
                            exclusiveIPs.Add(ip);
                    }
                }
            }
            if (domains != null && domains.Count > 0)
            {
                foreach (string domain in domains)
                {
                    string[] ips = m_dumpEnv.PsaStructure.GetDomainIps(domain);
                    foreach (string ip in ips)
                    {
                        if (!String.IsNullOrEmpty(ip))
                        {
                            // IP types are looked up by account and IP, so the domain's owner id
                            // is first resolved to an account name.
                            string ownerAccount = m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetDomainOwnerId(domain));
                            if (m_dumpEnv.PsaStructure.GetAccountIpType(ownerAccount, ip) == "exclusive")
                            {
                                if (!exclusiveIPs.Contains(ip))
                                    exclusiveIPs.Add(ip);
                            }
                            else
                            {
                                if (!sharedIPs.Contains(ip))
                                    sharedIPs.Add(ip);
                            }
                        }
                    }
                }
            }
            return QuickInfo.writeIpMap(sharedIPs.ToArray(), exclusiveIPs.ToArray());
        }

        /// <summary>
        /// An empty or null selection means everything: the admin-info and server flags plus all
        /// resellers, admin clients, each reseller's clients and all domains. Otherwise QuickInfo
        /// parses the string and null arrays become empty lists, so the output lists are never
        /// null.
        /// </summary>
        private void parseSelectedAccounts(string selectedAccounts, out Dictionary<string, object> backupParams, out List<string> resellers, out List<string> clients, out List<string> domains)
        {
            resellers = new List<string>();
            clients = new List<string>();
            domains = new List<string>();
            backupParams = new Dictionary<string, object>();

            string[] resellersArray;
            string[] clientsArray;
            string[] domainsArray;

            if (!String.IsNullOrEmpty(selectedAccounts))
            {
                QuickInfo.parseQuickInfo(selectedAccounts, out backupParams, out resellersArray, out clientsArray, out domainsArray);

                if (resellersArray != null) resellers.AddRange(resellersArray);
                if (clientsArray != null) clients.AddRange(clientsArray);
                if (domainsArray != null) domains.AddRange(domainsArray);
            }
            else
            {
                backupParams.Add("admin-info", true);
                backupParams.Add("server", true);

                resellers.AddRange(m_dumpEnv.PsaStructure.GetResellers());
                clients.AddRange(m_dumpEnv.PsaStructure.GetAdminClients());
                domains.AddRange(m_dumpEnv.PsaStructure.GetAllDomains());
                foreach (string reseller in resellers)
                {
                    clients.AddRange(m_dumpEnv.PsaStructure.GetClients(reseller));
                }
            }
        }

        /// <summary>
        /// Builds a full, not configuration-only, environment rooted at the descriptor's directory,
        /// applies the selection, runs the dump and writes its result to the session path.
        /// </summary>
        public override DumpDescription Dump(DumpDescription dumpDesc, string selectedAccounts)
        {
            if (String.IsNullOrEmpty(dumpDesc.m_RemoteNativeDumpDirectory))
            {
                // An empty string also raises ArgumentNullException, with the field name as the
                // parameter name.
                throw new ArgumentNullException("dumpDesc.m_RemoteNativeDumpDirectory");
            }
            
            if (!Directory.Exists(dumpDesc.m_RemoteNativeDumpDirectory))
            {                
                Directory.CreateDirectory(dumpDesc.m_RemoteNativeDumpDirectory);
            }
            
            DumpParams dumpParams = new DumpParams();
            dumpParams.MigrationMode = true;
            dumpParams.ConfigurationOnly = false;
            // The same directory serves as session path and repository, and writeExecuteResult
            // below receives this session path.
            dumpParams.m_sessionPath = dumpDesc.m_RemoteNativeDumpDirectory;
            dumpParams.m_repositoryUrl = dumpDesc.m_RemoteNativeDumpDirectory;

            List<string> resellers = new List<string>();
            List<string> clients = new List<string>();
            List<string> domains = new List<string>();
            Dictionary<string, object> backupParams = new Dictionary<string, object>();

            parseSelectedAccounts(selectedAccounts, out backupParams, out resellers, out clients, out domains);

            // When the parsed parameters are empty, the admin-info and server flags keep their
            // DumpParams defaults; without a filter key, or with a filter other than Configuration
            // or Statistics, the configuration mode is left unchanged too.
            if (backupParams != null && backupParams.Count > 0)
            {
                // Only the presence of the key counts; the stored value is not read.
                dumpParams.m_dumpAdminInfo = backupParams.ContainsKey("admin-info");
                dumpParams.m_dumpServerInfo = backupParams.ContainsKey("server");
                if (backupParams.ContainsKey("filter"))
                {
                    switch ((QuickInfoBackupFilter)backupParams["filter"])
                    {
                        case QuickInfoBackupFilter.Configuration:
                            dumpParams.m_dumpConfigutaionMode = DumpConfigurationMode.DumpConfigurationOnly;
                            break;
                        case QuickInfoBackupFilter.Statistics:
                            dumpParams.m_dumpConfigutaionMode = DumpConfigurationMode.DumpStatisticsOnly;
                            break;
                    }
                }
            }

            // A fresh environment for each call, disposed when the block ends, so the selections
            // below never touch the constructor's query environment.
            using (DumpEnv dumpEnv = newDumpEnv(dumpParams))
            {
                // Each category is either selected explicitly or, when empty, fully excluded, so
                // an empty list means nothing of that kind is dumped rather than all of it.
                if (resellers != null && resellers.Count > 0)
                {
                    dumpEnv.SelectResellers(resellers.ToArray());
                }
                else
                {
                    dumpEnv.ExcludeResellers(dumpEnv.PsaStructure.GetResellers());
                }

                if (clients != null && clients.Count > 0)
                {
                    dumpEnv.SelectClients(clients.ToArray());
                }
                else
                {
                    // Clients are found by filtering every account through IsClient, and the whole
                    // set is excluded.
                    List<string> selectedClients = new List<string>();
                    string[] allAccounts = dumpEnv.PsaStructure.GetAllAccounts();
                    foreach (string accountLogin in allAccounts)
                    {
                        if (dumpEnv.PsaStructure.IsClient(accountLogin))
                        {
                            selectedClients.Add(accountLogin);
                        }
                    }
                    dumpEnv.ExcludeClients(selectedClients.ToArray());
                }

                if (domains != null && domains.Count > 0)
                {
                    dumpEnv.SelectDomains(domains.ToArray());
                }
                else
                {
                    dumpEnv.ExcludeDomains(dumpEnv.PsaStructure.GetAllDomains());
                }

                // Both static caches are reset before each run, so repeated Dump calls in one
                // process start from empty caches.
                VHostContentBuilder.ResetCache();
                PSADumpObject.ResetCache();
                // The execute result is written with true on failure and false on success; on
                // failure it is written before the exception, so the session path records the
                // outcome either way.
                if (!dumpEnv.Dump())
                {
                    DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, true);
                    throw new MigratorException("Dump failed!");
                }

                DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, false);

                // The descriptor is returned as received; the dump output is in its directory.
                return dumpDesc;
            }            
        }
    }
}
