/*
 * Holds the agent's connection settings and dump directory, loads them from the application config
 * and writes them back to the same file. The constructor reads each setting, replaces an invalid
 * one with its default and stores it through the matching setter, so each field holds a checked
 * value afterwards. Properties parse the stored strings on every read. Save rewrites each
 * appSettings entry through getAppSettingsNode and saveParameter. Deriving from MarshalByRefObject
 * lets another application domain use an instance by reference.
 */
using System;
using System.Xml;
using System.Configuration;
using ForeignMigratorCore;
using psabackupcommon;
using ForeignMigratorCore.Logger;
using System.Text;
using System.Net;

namespace WINAgentMng
{
	internal class ConfigurationWorker : System.MarshalByRefObject
	{
		#region private constants
		const string m_portSettingName = "Port";
		const string m_objectUriSettingName = "ObjectUri";
		const string m_channelTypeSettingName = "ChannelType";
		const string m_dumpDirectorySettingName = "DumpDirectory";
		const string m_ipAddressSettingName = "IPAddress";
		const string m_transportSettingName = "Transport";		

		const string m_valueAttributeName = "value";
		const string m_keyAttributeName = "key";
		const string m_appSettingsTable = "appSettings";
		const string m_addNodeName = "add";
		const string m_appSettingsXPath = "/configuration/appSettings";
		const string m_configurationNodeName = "configuration";
		const string m_appSettingsNodeName = "appSettings";
		const string m_paramNodeXPath = "add[@key = '{0}']";
		#endregion
		
		#region private fields
		/// <summary>
		/// Config file of the current application domain, which Save overwrites.
		/// </summary>
		readonly string m_configurationFile;
		string m_port;
		string m_channelType;
		string m_objectUri;		
		string m_dumpDirectory;		
		System.Net.IPAddress m_ipAddress;
		string m_transport;
		#endregion     

		public ConfigurationWorker()
		{						
			m_configurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			
			// Defaults are substituted before each setter runs. 6489 and "WinAgentURI" pass their
			// checks, so SetPort and SetObjectUri cannot throw here.
			string objectUri = ConfigurationManager.AppSettings[m_objectUriSettingName];
			if (!ConfigurationValidator.IsObjectUriValid(objectUri))
			{				
				objectUri = ConfigurationValidator.m_DefaultObjectUri;
			}            
			SetObjectUri(ref objectUri);
			
			string port = ConfigurationManager.AppSettings[m_portSettingName];
			if (!ConfigurationValidator.IsPortValid(port))
			{				
				port = ConfigurationValidator.m_DefaultPort.ToString();
			}
			SetPort(ref port);

			string channelType = ConfigurationManager.AppSettings[m_channelTypeSettingName];            
			if (!ConfigurationValidator.IsChannelValid(channelType))
			{
				channelType = ChannelType.TCP.ToString();
			}
			SetChannelType(ref channelType);
			
			// The dump directory bypasses any setter. A relative path is kept, so that it can be
			// reported, and is never saved back.
			m_dumpDirectory = ConfigurationManager.AppSettings[m_dumpDirectorySettingName];

			string ipAddress = ConfigurationManager.AppSettings[m_ipAddressSettingName];
			if (!ConfigurationValidator.IsIPAddressValid(ipAddress))
			{				
				ipAddress = ConfigurationValidator.m_DefaultIPAddress;
			}
			SetIPAddress(ref ipAddress);

			string transport = ConfigurationManager.AppSettings[m_transportSettingName];
			if (!ConfigurationValidator.IsTransportValid(transport))
			{
				transport = ConfigurationValidator.m_DefaultTransport.ToString();
			}
			SetTransport(ref transport);
									
		}

		#region public methods
		#region properties
		
		public ForeignMigratorCore.ConnectionParameters.TransportType Transport
		{
			get
			{
				// Parsed case-insensitively, matching CheckTransport, so a stored value such as
				// "HTTP" still resolves.
				return (ForeignMigratorCore.ConnectionParameters.TransportType)
					Enum.Parse(typeof(ForeignMigratorCore.ConnectionParameters.TransportType), m_transport, true);
			}
		}
		
		public string ObjectUri
		{
			get
			{
				return m_objectUri;
			}
		}
		
		public int Port
		{
			get
			{
				// Widened from ushort; m_port is set only from text that CheckPort parsed to
				// 1..65535.
				return ushort.Parse(m_port);
			}
		}
		
		public ChannelType ChannelType
		{
			get
			{
				return (ChannelType)Enum.Parse(typeof(ChannelType), m_channelType);
			}            
		}
				
		public string DumpDirectory
		{
			get
			{
				return m_dumpDirectory;
			}
		}		
		
		public System.Net.IPAddress IPAddress
		{
			get
			{
				return m_ipAddress;
			}
		}		
		#endregion
				
		public bool IsValidDumpDirectory()
		{
			return ConfigurationValidator.CheckDumpDirectory(m_dumpDirectory);	
		}

		/// <summary>
		/// Each setter stores the checked value. When that value differs from the input, it writes
		/// the stored value back through the ref argument and returns false. CheckPort and
		/// CheckObjectUri return their input or throw, so SetPort and SetObjectUri return true or
		/// throw MigratorException, and the field keeps its earlier value on a throw.
		/// </summary>
		public bool SetPort(ref string port)
		{
			m_port = ConfigurationValidator.CheckPort(port);
			if (m_port != port)
			{
				port = m_port;
				return false;
			}			
			return true;
		}

		public bool SetObjectUri(ref string objectUri)
		{
			m_objectUri = ConfigurationValidator.CheckObjectUri(objectUri);
			if (m_objectUri != objectUri)
			{
				objectUri = m_objectUri;
				return false;
			}			
			return true;
		}

		public bool SetChannelType(ref string channelType)
		{
			// An invalid channel such as "xyz" is stored as "TCP", the caller's string is replaced
			// with it and false is returned.
			m_channelType = ConfigurationValidator.CheckChannelType(channelType);
			if (m_channelType != channelType)
			{
				channelType = m_channelType;
				return false;
			}
			return true;
		}

		public bool SetIPAddress(ref string ipAddress)
		{
			// On failure the field becomes null, replacing any earlier address, and the ref
			// argument receives translated display text. A valid input is left as given.
			m_ipAddress = ConfigurationValidator.CheckIPAddress(ipAddress);
			if (m_ipAddress == null)
			{				
				ipAddress = Translator.GetString(Translator.GUI_ALL_IP);
				return false;
			}
			return true;
		}

		public bool SetTransport(ref string transport)
		{
			// A name in a different case, such as "HTTP", passes the case-insensitive check, is
			// stored unchanged and returns true.
			m_transport = ConfigurationValidator.CheckTransport(transport);
			if (m_transport != transport)
			{
				transport = m_transport;
				return false;
			}
			return true;
		}
		
		public bool Save()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();				
				// A missing config file starts a new document with an XML declaration. An existing
				// file is loaded, so unrelated sections and keys are kept.
				if (!FileUtils.IsFileExists(m_configurationFile))
				{
					xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
				}
				else
				{
					xmlDoc.Load(m_configurationFile);
				}
				
				XmlElement settingsNode = getAppSettingsNode(xmlDoc);
				
				saveParameter(settingsNode, m_portSettingName, m_port);
				saveParameter(settingsNode, m_objectUriSettingName, m_objectUri);
				saveParameter(settingsNode, m_channelTypeSettingName, m_channelType);
				saveParameter(settingsNode, m_transportSettingName, m_transport);
				// A relative dump directory is skipped, so that key keeps whatever value the file
				// already had.
				if (IsValidDumpDirectory())
				{
					saveParameter(settingsNode, m_dumpDirectorySettingName, m_dumpDirectory != null ? m_dumpDirectory : string.Empty);								
				}
				// A null address is written as an empty string because saveParameter rejects null
				// values.
				saveParameter(settingsNode, m_ipAddressSettingName, m_ipAddress != null ? m_ipAddress.ToString() : string.Empty);
				
				XmlTextWriter writer = null;
				try
				{
					// The whole file is overwritten in UTF-8, and the finally block closes the
					// writer even if saving fails partway.
					writer = new XmlTextWriter(m_configurationFile, Encoding.UTF8);
					writer.Formatting = Formatting.Indented; 
					xmlDoc.Save(writer);
				}
				finally 
				{
					if (writer != null)
					{
						writer.Close();
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				// Any failure while loading, editing or writing is logged and reported as false,
				// never thrown.
				Logger.IgnoreError(ex);
				return false;
			}
		}
		#endregion

		#region private methods
		/// <summary>
		/// Returns the existing /configuration/appSettings element. Otherwise it creates one under
		/// the configuration root, and creates that root too when the document has none. If the
		/// document's root has another name, appending a second root throws, and Save turns that
		/// into false.
		/// </summary>
		static XmlElement getAppSettingsNode(XmlDocument xmlDoc)
		{
			if (xmlDoc == null)
			{
				throw new ArgumentNullException("xmlDoc");
			}

			XmlNode settingsNode = xmlDoc.SelectSingleNode(m_appSettingsXPath);
			if (settingsNode != null)
			{
				return (XmlElement)settingsNode;
			}

			XmlNode configurationNode = xmlDoc.SelectSingleNode(m_configurationNodeName);
			if (configurationNode == null)
			{
				configurationNode = xmlDoc.CreateElement(m_configurationNodeName);
				xmlDoc.AppendChild(configurationNode);
			}

			settingsNode = xmlDoc.CreateElement(m_appSettingsNodeName);
			configurationNode.AppendChild(settingsNode);
			return (XmlElement)settingsNode;
		}
				
		void saveParameter(XmlElement settingsNode, string parameterName, string value) 
		{
			if (settingsNode == null)
			{
				throw new ArgumentNullException("settingsNode");
			}
			if (value == null)
			{
				throw new ArgumentNullException(m_valueAttributeName);
			}
			if (parameterName == null || parameterName == string.Empty)
			{
				throw new ArgumentException("parameterName");
			}

			// Looks up the add element with the matching key. A new element gets key and value
			// attributes before its key is set, so the last line finds a value attribute to
			// assign.
			XmlNode paramsNode = settingsNode.SelectSingleNode(string.Format(m_paramNodeXPath, parameterName));
			if (paramsNode == null)
			{
				XmlDocument xmlDoc = settingsNode.OwnerDocument;
				paramsNode = xmlDoc.CreateElement(m_addNodeName);
				settingsNode.AppendChild(paramsNode);
				
				paramsNode.Attributes.Append(xmlDoc.CreateAttribute(m_keyAttributeName));
				paramsNode.Attributes.Append(xmlDoc.CreateAttribute(m_valueAttributeName));
				paramsNode.Attributes[m_keyAttributeName].Value = parameterName;
			}

			paramsNode.Attributes[m_valueAttributeName].Value = value;
		}
		#endregion
	}
}
