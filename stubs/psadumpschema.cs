// Stand-in for the panel backup engine's dump schema (psadumpschema): the classes of the dump XML.
using System.Collections.Generic;
using System.Xml.Serialization;
using psadumpschema.Types;

namespace psadumpschema
{
	public interface INamedDumpObject
	{
		string Name { get; }
	}

	public interface IContentOwner
	{
		List<Content> content { get; }
	}

	public class DumpObject
	{
	}

	public class Content
	{
		[XmlAttribute] public CidType type;
		[XmlAttribute] public string path;
	}

	public class ContentOwner : DumpObject, IContentOwner
	{
		[XmlElement("content")] public List<Content> content { get; } = new List<Content>();
	}

	[XmlRoot("migration-dump")]
	public class MigrationDump
	{
		[XmlAttribute("dump-version")] public string version;
		public Admin admin;
		public Server server;
		[XmlElement("reseller")] public List<Reseller> resellers = new List<Reseller>();
		[XmlElement("client")] public List<Client> clients = new List<Client>();
		[XmlElement("domain")] public List<Domain> domains = new List<Domain>();
	}

	public class Account : ContentOwner, INamedDumpObject
	{
		[XmlAttribute] public string id;
		[XmlAttribute] public string name;
		public Preferences preferences = new Preferences();
		[XmlElement("customButton")] public List<Custombutton> customButtons;
		[XmlElement("template")] public List<Template> templates;

		public string Name { get { return name; } }
	}

	public class Preferences
	{
		public ApsBundle apsBundle;
		[XmlElement("templatePlanItem")] public List<TemplatePlanItem> templatePlanItem;
	}

	public class Admin : Account
	{
	}

	public class Client : Account
	{
		[XmlElement("domain")] public List<Domain> domains = new List<Domain>();
	}

	public class Reseller : Client
	{
		[XmlElement("client")] public List<Client> clients = new List<Client>();
	}

	public class Domain : Account
	{
		public Phosting phosting;
		[XmlElement("site")] public List<Site> sites = new List<Site>();
		[XmlElement("subscription")] public List<Subscription> subscriptions;
	}

	public class Site : Domain
	{
	}

	public class Phosting
	{
		[XmlAttribute] public string wwwRoot;
		public CBoolean maintenanceMode;
		[XmlElement("subdomain")] public List<Subdomain> subdomains = new List<Subdomain>();
	}

	public class Subdomain
	{
		[XmlAttribute] public string name;
		public CBoolean maintenanceMode;
	}

	public class Subscription
	{
		[XmlAttribute] public string id;
		public CBoolean locked;
	}

	public class Server : ContentOwner
	{
		public AccountTemplates accountTemplates = new AccountTemplates();
	}

	public class AccountTemplates
	{
		[XmlElement("planItem")] public List<PlanItem> planItem;
	}

	public class PlanItem : ContentOwner
	{
		[XmlAttribute] public string name;
		[XmlAttribute] public string guid;
		public PlanItemTypeEntity type;
		public CBoolean visible;
		public Applicable applicable;
		public PlanItemProperties properties;
	}

	public class PlanItemTypeEntity
	{
		[XmlText] public PlanItemType Value;

		public PlanItemTypeEntity() { }
		public PlanItemTypeEntity(PlanItemType value) { Value = value; }
	}

	public class Applicable
	{
		public DumpObject subscription;
		public DumpObject email;
		public DumpObject site;
	}

	public class PlanItemProperties
	{
		[XmlElement("property")] public List<PlanItemProperty> planItemProperty;
	}

	public class PlanItemProperty
	{
		[XmlAttribute] public string name;
		[XmlText] public string value;

		public PlanItemProperty() { }
		public PlanItemProperty(string name, string value) { this.name = name; this.value = value; }
	}

	public class Template
	{
		[XmlAttribute] public string id;
		[XmlAttribute] public string name;
		[XmlAttribute] public TemplateType type;
		[XmlElement("item")] public List<TemplateItem> items = new List<TemplateItem>();
		public ApsBundle apsBundle;
		[XmlElement("templatePlanItem")] public List<TemplatePlanItem> templatePlanItem;
	}

	public class TemplateItem
	{
		[XmlAttribute] public TemplateItemName name;
		[XmlText] public string value;
	}

	public class TemplatePlanItem
	{
		[XmlAttribute] public string name;
		[XmlText] public string value;

		public TemplatePlanItem() { }
		public TemplatePlanItem(string name, string value) { this.name = name; this.value = value; }
	}

	public class Custombutton
	{
		[XmlAttribute] public string id;
		[XmlAttribute] public string text;
		[XmlAttribute] public string url;
		public TemplatePlanItem templatePlanItem;
	}

	public class ApsBundle
	{
		public ApsBundleFilter filter;
	}

	public class ApsBundleFilter
	{
		public enum FilterType
		{
			white,
			black
		}

		public class FilterTypeEnry
		{
			[XmlText] public FilterType Value;

			public FilterTypeEnry() { }
			public FilterTypeEnry(FilterType value) { Value = value; }
		}

		public FilterTypeEnry type;
		[XmlElement("item")] public List<ApsBundleFilterItem> items;
	}

	public class ApsBundleFilterItem
	{
		[XmlAttribute] public string name;
		[XmlText] public string value;

		public ApsBundleFilterItem() { }
		public ApsBundleFilterItem(string name, string value) { this.name = name; this.value = value; }
	}
}

namespace psadumpschema.Types
{
	public enum CidType
	{
		File,
		Icon
	}

	public enum PlanItemType
	{
		custom,
		hosting
	}

	public enum TemplateType
	{
		domainTemplate,
		clientTemplate,
		resellerTemplate
	}

	public enum TemplateItemName
	{
		disk_space,
		max_dom,
		business_operations_svc
	}

	public class CBoolean
	{
		[XmlText] public bool Value;

		public CBoolean() { }
		public CBoolean(bool value) { Value = value; }
		public CBoolean(string value) : this(value == "true" || value == "1") { }
	}
}
