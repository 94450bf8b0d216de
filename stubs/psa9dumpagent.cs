// Stand-in for the panel backup engine's base dump agent (psa9dumpagent): the agent that walks the
// selected accounts, its dump objects and dumpers, whose virtual members later versions override.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using psabackupcommon.Info;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
	/// <summary>
	/// Dumps the server and admin when asked, then each selected reseller with its clients and
	/// domains, client with its domains and domain, each once, into dump.xml in the session folder.
	/// </summary>
	public class Psa9DumpAgent
	{
		private readonly FileNameStructureCreator m_fsCreator;
		private Dumpers.DumpersFactory m_dumpersFactory;

		public Psa9DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
		{
			DumpEnv = dumpEnv;
			m_fsCreator = fsCreator;
		}

		public DumpEnv DumpEnv { get; }

		public Dumpers.DumpersFactory DumpersFactory
		{
			get { return m_dumpersFactory ?? (m_dumpersFactory = getDumpersFactory()); }
		}

		public virtual string getDumpVersion()
		{
			return "9.0";
		}

		public ContentBuilder CreateContentBuilder()
		{
			return new ContentBuilder(m_fsCreator);
		}

		public VHostContentBuilder CreateVHostContentBuilder()
		{
			return new VHostContentBuilder(m_fsCreator);
		}

		protected virtual ServerDumpObject getServerDumpObject(Admin admin, Server server)
		{
			return new ServerDumpObject(this, admin, server);
		}

		protected virtual PSAResellerObject getPSAResellerObject(object owner, Reseller reseller, List<string> clients, List<string> domains)
		{
			return new PSAResellerObject(this, owner, reseller, clients.ToArray(), domains.ToArray());
		}

		protected virtual PSAClientObject getPSAClientObject(object owner, Client client, List<string> domains)
		{
			return new PSAClientObject(this, owner, client, domains.ToArray());
		}

		protected virtual PSADomainObject getPSADomainObject(object owner, Domain domain)
		{
			return new PSADomainObject(this, owner, domain);
		}

		protected virtual Dumpers.DumpersFactory getDumpersFactory()
		{
			return new Dumpers.DumpersFactory(this);
		}

		/// <summary>
		/// The names that are selected and not dumped yet, marked as dumped.
		/// </summary>
		private List<string> select(string kind, IEnumerable<string> names)
		{
			return names.Where(name => DumpEnv.IsSelected(kind, name) && PSADumpObject.MarkDumped(kind, name)).ToList();
		}

		public Client dumpClient(object owner, string login)
		{
			Client client = new Client();
			client.name = login;
			getPSAClientObject(owner, client, select("domain", DumpEnv.PsaStructure.GetDomains(login))).Dump();
			return client;
		}

		public Domain dumpDomain(object owner, string name)
		{
			Domain domain = new Domain();
			domain.name = name;
			getPSADomainObject(owner, domain).Dump();
			return domain;
		}

		public void Dump()
		{
			PsaStructure structure = DumpEnv.PsaStructure;
			MigrationDump dump = new MigrationDump();
			dump.version = getDumpVersion();
			if (DumpEnv.Params.m_dumpAdminInfo || DumpEnv.Params.m_dumpServerInfo)
			{
				dump.admin = new Admin();
				dump.server = new Server();
				getServerDumpObject(dump.admin, dump.server).Dump();
			}
			foreach (string login in select("reseller", structure.GetResellers()))
			{
				Reseller reseller = new Reseller();
				reseller.name = login;
				getPSAResellerObject(dump, reseller, select("client", structure.GetClients(login)),
					select("domain", structure.GetDomains(login))).Dump();
				dump.resellers.Add(reseller);
			}
			foreach (string login in select("client", structure.GetAllAccounts().Where(structure.IsClient)))
			{
				dump.clients.Add(dumpClient(dump, login));
			}
			foreach (string name in select("domain", structure.GetAllDomains()))
			{
				dump.domains.Add(dumpDomain(dump, name));
			}
			using (StreamWriter writer = new StreamWriter(Path.Combine(m_fsCreator.SessionPath, "dump.xml")))
			{
				new XmlSerializer(typeof(MigrationDump)).Serialize(writer, dump);
			}
		}
	}

	public class ServerDumpObject : PSADumpObject
	{
		public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server) : base(dumpAgent, owner)
		{
			Admin = owner;
			Server = server;
		}

		public Admin Admin { get; }
		public Server Server { get; }

		public override void Dump()
		{
			int adminId = DumpEnv.PsaStructure.GetAdminId();
			Admin.id = adminId.ToString();
			Admin.name = DumpEnv.PsaStructure.GetAccountNameFromId(adminId);
			doServerDump();
		}

		protected virtual void doServerDump()
		{
			Admin.templates = DumpAgent.DumpersFactory.TemplateDumper.dumpTemplates(Admin.id);
			Admin.customButtons = DumpAgent.DumpersFactory.CustomButtonDumper.dumpCustomButtons(Admin, Admin.id);
		}
	}

	public class PSAClientObject : PSADumpObject
	{
		private readonly string[] m_domainNames;
		protected IDictionary<string, string> clientParams;

		public PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames) : base(dumpAgent, owner)
		{
			Client = client;
			m_domainNames = domainNames;
		}

		public Client Client { get; }

		public override void Dump()
		{
			Client.id = Db.column("SELECT id FROM clients WHERE login = @p0", Client.name)[0];
			clientParams = new Dictionary<string, string>();
			using (PSASQLRecordSet rs = Db.query("SELECT param, val FROM cl_param WHERE cl_id = @p0", Client.id))
			{
				while (rs.next())
				{
					clientParams[rs["param"]] = rs["val"];
				}
			}
			Client.customButtons = DumpAgent.DumpersFactory.CustomButtonDumper.dumpCustomButtons(Client, Client.id);
			dumpClientExtra();
			foreach (string domain in m_domainNames)
			{
				Client.domains.Add(DumpAgent.dumpDomain(Client, domain));
			}
		}

		protected virtual void dumpClientExtra()
		{
		}
	}

	/// <summary>
	/// The reseller is dumped as a client first and then assigned to the reseller, followed by its
	/// templates and clients.
	/// </summary>
	public class PSAResellerObject : PSAClientObject
	{
		private readonly string[] m_clientNames;

		public PSAResellerObject(Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames)
			: base(dumpAgent, owner, new Client { name = reseller.name }, domainNames)
		{
			Reseller = reseller;
			m_clientNames = clientNames;
		}

		public Reseller Reseller { get; }

		public override void Dump()
		{
			base.Dump();
			assignClientToReseller();
			Reseller.templates = DumpAgent.DumpersFactory.TemplateDumper.dumpTemplates(Reseller.id);
			foreach (string client in m_clientNames)
			{
				Reseller.clients.Add(DumpAgent.dumpClient(Reseller, client));
			}
		}

		protected virtual void assignClientToReseller()
		{
			Reseller.id = Client.id;
			Reseller.customButtons = Client.customButtons;
			Reseller.domains = Client.domains;
		}
	}

	/// <summary>
	/// A domain with its hosting and subdomains, or a site of a webspace.
	/// </summary>
	public class PSADomainObject : PSADumpObject
	{
		protected readonly Domain m_webspace;

		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Domain domain) : base(dumpAgent, owner)
		{
			Domain = domain;
		}

		public PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace) : this(dumpAgent, owner, site)
		{
			m_webspace = webspace;
		}

		public Domain Domain { get; }

		public override void Dump()
		{
			using (PSASQLRecordSet rs = Db.query("SELECT * FROM domains d LEFT JOIN hosting h ON h.dom_id = d.id WHERE d.name = @p0", Domain.name))
			{
				rs.next();
				Domain.id = rs["id"];
				if (rs["dom_id"] != null)
				{
					Domain.phosting = new Phosting();
					fillPhostingGeneralSettings(Domain.phosting, rs);
				}
			}
			if (Domain.phosting != null)
			{
				using (PSASQLRecordSet rs = Db.query("SELECT * FROM subdomains WHERE dom_id = @p0 ORDER BY id", Domain.id))
				{
					while (rs.next())
					{
						Subdomain subdomain = new Subdomain();
						fillSubdomainGeneralSettings(Domain.phosting, subdomain, rs);
						Domain.phosting.subdomains.Add(subdomain);
					}
				}
			}
			if (m_webspace == null && !DumpEnv.Params.ConfigurationOnly
				&& DumpEnv.Params.m_dumpConfigutaionMode != DumpConfigurationMode.DumpConfigurationOnly)
			{
				DumpAgent.CreateVHostContentBuilder().AddVHost(Domain,
					Path.Combine(DumpEnv.ProductRoot, "vhosts", Domain.name));
			}
			dumpDomainExtra();
		}

		protected virtual void fillPhostingGeneralSettings<T>(T phosting, PSASQLRecordSet rs) where T : Phosting
		{
			phosting.wwwRoot = rs["www_root"];
		}

		protected virtual void fillSubdomainGeneralSettings(Phosting phosting, Subdomain subdom, PSASQLRecordSet rs)
		{
			subdom.name = rs["name"];
		}

		protected virtual void dumpDomainExtra()
		{
		}
	}
}

namespace psa9dumpagent.Dumpers
{
	public class Dumper
	{
		public Dumper(Psa9DumpAgent dumpAgent)
		{
			DumpAgent = dumpAgent;
		}

		public Psa9DumpAgent DumpAgent { get; }
		public DumpEnv DumpEnv { get { return DumpAgent.DumpEnv; } }
		public PSADb Db { get { return DumpEnv.Db; } }
	}

	public class DumpersFactory
	{
		protected readonly Psa9DumpAgent m_dumpAgent;

		public DumpersFactory(Psa9DumpAgent dumpAgent)
		{
			m_dumpAgent = dumpAgent;
		}

		public TemplateDumper TemplateDumper { get { return createTemplateDumper(); } }
		public CustomButtonDumper CustomButtonDumper { get { return createCustomButtonDumper(); } }

		protected virtual TemplateDumper createTemplateDumper()
		{
			return new TemplateDumper(m_dumpAgent);
		}

		protected virtual CustomButtonDumper createCustomButtonDumper()
		{
			return new CustomButtonDumper(m_dumpAgent);
		}
	}

	public class TemplateDumper : Dumper
	{
		public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		/// <summary>
		/// Template items go through fillObjectsByReferencesFromTemplate first; of the rest, those
		/// named in TemplateItemName become template items.
		/// </summary>
		public List<Template> dumpTemplates(string ownerId)
		{
			List<Template> templates = new List<Template>();
			using (PSASQLRecordSet rs = Db.query("SELECT * FROM Templates WHERE owner_id = @p0 ORDER BY id", ownerId))
			{
				while (rs.next())
				{
					Template template = new Template();
					template.id = rs["id"];
					template.name = rs["name"];
					template.type = rs.getEnum<TemplateType>("type");
					Dictionary<string, string> templateItemsData = new Dictionary<string, string>();
					using (PSASQLRecordSet items = Db.query("SELECT element, value FROM TmplData WHERE tmpl_id = @p0", template.id))
					{
						while (items.next())
						{
							templateItemsData[items["element"]] = items["value"];
						}
					}
					fillObjectsByReferencesFromTemplate(template, templateItemsData);
					foreach (KeyValuePair<string, string> item in templateItemsData)
					{
						TemplateItemName name;
						if (Enum.TryParse(item.Key, out name))
						{
							addTemplateItem(template, name, item.Value);
						}
					}
					templates.Add(template);
				}
			}
			return templates;
		}

		protected virtual void fillObjectsByReferencesFromTemplate(Template template, Dictionary<string, string> templateItemsData)
		{
		}

		protected virtual void addTemplateItem(Template template, TemplateItemName name, string value)
		{
			TemplateItem item = new TemplateItem();
			item.name = name;
			item.value = value;
			template.items.Add(item);
		}
	}

	public class CustomButtonDumper : Dumper
	{
		public CustomButtonDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		public List<Custombutton> dumpCustomButtons(object owner, string ownerId)
		{
			List<Custombutton> buttons = new List<Custombutton>();
			using (PSASQLRecordSet rs = Db.query("SELECT * FROM custom_buttons WHERE level_id = @p0 ORDER BY id", ownerId))
			{
				while (rs.next())
				{
					buttons.Add(processCustomButton(owner, rs));
				}
			}
			return buttons;
		}

		protected virtual Custombutton processCustomButton(object Owner, PSASQLRecordSet rs)
		{
			Custombutton button = new Custombutton();
			button.id = rs["id"];
			button.text = rs["text"];
			button.url = rs["url"];
			return button;
		}
	}
}
