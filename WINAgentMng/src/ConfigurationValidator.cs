/*
 * Validation helpers for connection and dump settings, in two families. The Is methods only report
 * validity. The Check methods either return the accepted value, substitute a default, return null
 * or throw a MigratorException with translated text. Both families apply the same parse rules to
 * each setting.
 */
using System;
using System.Text;
using System.IO;
using System.Net;

namespace WINAgentMng
{
	internal static class ConfigurationValidator
	{
		public readonly static string m_DefaultDumpDirectory = string.Empty;
		public readonly static string m_DefaultIPAddress = string.Empty;

		public const string m_DefaultObjectUri = "WinAgentURI";
		public const int m_DefaultPort = 6489;
		public const ChannelType m_DefaultChannelType = ChannelType.TCP;
		public const ForeignMigratorCore.ConnectionParameters.TransportType m_DefaultTransport = ForeignMigratorCore.ConnectionParameters.TransportType.http;

		public static bool IsPortValid(string port)
		{
			// ushort.Parse bounds the port to 0..65535 and zero is then rejected, so null, "-1" or
			// "65536" all land in the catch and give false.
			try
			{
				ushort parsedPort = ushort.Parse(port);
				if (parsedPort == 0)
				{
					return false;
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool IsObjectUriValid(string objectUri)
		{
			return objectUri != null && objectUri != string.Empty;
		}

		public static bool IsChannelValid(string channelType)
		{
			try
			{
				// Enum.Parse is case-sensitive here but case-insensitive for transports, and it
				// also accepts numeric strings.
				Enum.Parse(typeof(ChannelType), channelType);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool IsIPAddressValid(string ipAddress)
		{
			try
			{
				IPAddress.Parse(ipAddress);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool IsDumpDirectoryValid(string dumpDirectory)
		{
			try
			{
				// Null or empty counts as valid; otherwise only a rooted path passes, so
				// "C:\dumps" is accepted and "dumps" is not. Any exception from IsPathRooted is
				// caught and gives false.
				return (dumpDirectory == null 
					|| dumpDirectory == string.Empty
					|| System.IO.Path.IsPathRooted(dumpDirectory));
			}
			catch
			{
				return false;
			}
		}

		public static string CheckPort(string port)
		{
			try
			{
				ushort parsedPort = ushort.Parse(port);
				if (parsedPort == 0)
				{
					// Zero is thrown only to reach the catch, which turns every failure into one
					// translated MigratorException.
					throw new ApplicationException();
				}
				return port;
			}
			catch
			{
				string text = Translator.GetString(Translator.ERR_INVALID_PORT_NUMBER);
				throw new ForeignMigratorCore.MigratorException(text);
			}
		}

		public static string CheckObjectUri(string objectUri)
		{
			if (objectUri == null || objectUri == string.Empty)
			{
				string text = Translator.GetString(Translator.ERR_ENTER_OBJECT_URI);
				throw new ForeignMigratorCore.MigratorException(text);
			}
			return objectUri;
		}

		public static string CheckChannelType(string channelType)
		{
			try
			{
				Enum.Parse(typeof(ChannelType), channelType);
				return channelType;
			}
			catch
			{
				// An unparsable channel falls back to TCP instead of throwing, so this check never
				// stops loading.
				return ChannelType.TCP.ToString();
			}
		}

		public static IPAddress CheckIPAddress(string ipAddress)
		{
			try
			{
				return System.Net.IPAddress.Parse(ipAddress);
			}
			catch
			{
				// Null reports an unparsable address to the caller instead of an exception.
				return null;
			}
		}

		public static string CheckTransport(string transport)
		{
			try
			{
				Enum.Parse(typeof(ForeignMigratorCore.ConnectionParameters.TransportType), transport, true);
				return transport;
			}
			catch
			{
				return ForeignMigratorCore.ConnectionParameters.TransportType.http.ToString();
			}
		}

		public static bool CheckDumpDirectory(string dumpDirectory)
		{
			return dumpDirectory == null 
				|| dumpDirectory == string.Empty
				|| System.IO.Path.IsPathRooted(dumpDirectory);
		}

		public static bool IsTransportValid(string transport)
		{
			try
			{
				Enum.Parse(typeof(ForeignMigratorCore.ConnectionParameters.TransportType), transport, true);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
