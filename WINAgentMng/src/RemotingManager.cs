/*
 * Hosts the agent's remoting endpoints inside a separate AppDomain so they can be torn down by
 * unloading it. Start creates the domain and instantiates RemotingWorker there through a
 * cross-domain proxy. The worker then configures remoting, opens one channel per listening address
 * and registers the service objects; on failure the domain is unloaded again. Stop asks the worker
 * to deinitialize and unregister its channels, then unloads the domain. IsStarted reports only
 * whether a worker proxy is held.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Collections;
using System.Net.NetworkInformation;
using ForeignMigratorCore.Logger;
using System.Net;
using WinAgent;
using System.Globalization;
using System.Net.Sockets;
using ForeignMigratorCore;
using ForeignMigratorCoreCommon.RemotingTransport;

namespace WINAgentMng
{
    sealed class RemotingManager
    {
		/// <summary>
		/// Friendly name given to the AppDomain that hosts the channels.
		/// </summary>
		public const string c_RemotingDomainName = "RemotingDomain";
		
		private ConfigurationWorker m_configWorker;
		private AppDomain m_remotingDomain;
		private RemotingWorker m_remotingWorker;

		public RemotingManager(ConfigurationWorker configWorker)
		{
			if(configWorker == null)
				throw new ArgumentNullException("configWorker");

			m_configWorker = configWorker;
		}

		public bool IsStarted
		{
			get
			{
				return m_remotingWorker != null;
			}
		}

		public void Start()
		{
			try
			{
				if(IsStarted)
					return;//already started

				m_remotingDomain = AppDomain.CreateDomain(c_RemotingDomainName);
				// The worker type is loaded from this same assembly inside the new domain. Unwrap
				// yields a proxy, so calls to it run in that domain.
				m_remotingWorker = (RemotingWorker)m_remotingDomain.CreateInstanceFrom(
					                                 Assembly.GetExecutingAssembly().Location,
					                                 typeof(RemotingWorker).ToString()).Unwrap();

				// False means the worker did not start; dropping the proxy and unloading the
				// domain return the manager to its stopped state.
				if(!m_remotingWorker.Start( m_configWorker ))
				{
					m_remotingWorker = null;
					unloadRemotingDomain();
				}
			}
			catch(MigratorException)
			{
				m_remotingWorker = null;
				unloadRemotingDomain();
				throw;
			}
			catch( Exception e)
			{
				Msc.HandleException(e);
			}
		}
		
		public void Stop()
		{
			if(!IsStarted)
				return;

			// Errors from the worker's Stop are swallowed so the unload below still runs and the
			// manager ends up stopped.
			try
			{
				m_remotingWorker.Stop();
			}
			catch
			{
			}

			m_remotingWorker = null;
			unloadRemotingDomain();
		}

		/// <summary>
		/// Unloading the domain discards the worker and everything registered inside it.
		/// </summary>
		private void unloadRemotingDomain()
		{
			AppDomain.Unload(m_remotingDomain);
			m_remotingDomain = null;
		}
		
		private class RemotingWorker : MarshalByRefObject
		{
			List<IChannel> m_channels = new List<IChannel>();

			/// <summary>
			/// A null lease means the worker never expires, so the proxy held by RemotingManager
			/// stays valid while the agent runs.
			/// </summary>
			public override object InitializeLifetimeService()
			{
				return null;
			}

			public bool IsStarted
			{
				get
				{
					return m_channels.Count > 0;
				}
			}

			/// <summary>
			/// Refuses a second start. Remoting is first configured from the application config
			/// file, then channels and service objects are registered and WinAgentImpl is
			/// initialized. An address-in-use socket error becomes a MigratorException naming the
			/// port; other errors are handled and the method returns false.
			/// </summary>
			public bool Start(ConfigurationWorker configWorker)
			{
				LogHelper.InitAgentLog();

				if (configWorker == null)
					throw new ArgumentNullException("configWorker");

				try
				{
					if(IsStarted)
						return false;

					RemotingConfiguration.Configure(
						AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false );

					registerChannels(configWorker);
					registerRemotingObjects(configWorker);
					WinAgentImpl.Init();
					return true;
				}
				catch(SocketException se)
				{
					if(se.SocketErrorCode == SocketError.AddressAlreadyInUse)
						throw new MigratorException( String.Format("Port {0} is used by another program", configWorker.Port) );
					
					Msc.HandleException( se );
				}
				catch( Exception e )
				{
					Msc.HandleException( e );
				}
				return false;
			}
		
			/// <summary>
			/// Deinitializes WinAgentImpl before unregistering the channels; errors are handled
			/// here rather than thrown.
			/// </summary>
			public void Stop()
			{
				if(!IsStarted)
					return;

				try
				{
					WinAgentImpl.DeInit();
					m_channels.ForEach( delegate( IChannel channel )
					{
						ChannelServices.UnregisterChannel( channel );
					} );
					m_channels.Clear();
				}
				catch(Exception e)
				{
					Msc.HandleException( e );
				}
			}

			/// <summary>
			/// Tries every address and logs each failure, so one bad interface does not block the
			/// rest. It throws the last error only when no channel at all was registered; an empty
			/// address list throws nothing.
			/// </summary>
			private void registerChannels(ConfigurationWorker configWorker)
			{
				Exception lastError = null;
				List<IPAddress> addresses = getIpAddressesToListen( configWorker );
				foreach( IPAddress ipAddress in addresses )
				{
					try
					{
						Logger.Debug( string.Format( "Registering channel on {0}", ipAddress ) );

						IChannel channel = createChannel( configWorker, ipAddress );
						ChannelServices.RegisterChannel( channel, false );

						Logger.Debug( string.Format( "Channel {0} was registered", channel.ChannelName ) );

						m_channels.Add( channel );
					}
					catch(Exception e)
					{
						lastError = e;
						Logger.Warning( 
							string.Format( "Unable to create channel on {0}", ipAddress ),
							e.ToString() );
					}
				}

				if( m_channels.Count == 0 && lastError != null )
					throw lastError;
			}

			private static IChannel createChannel(ConfigurationWorker configWorker, IPAddress ipAddress)
			{
				IDictionary props = new Hashtable();
				props["bindTo"] = ipAddress.ToString();
				props["port"] = configWorker.Port;
				props["name"] = string.Format( "{0}_{1}", configWorker.ChannelType, ipAddress );

				IClientChannelSinkProvider clientProvider = null;
				IServerChannelSinkProvider serverProvider = new SecureServerChannelSinkProvider( new WinAgent.CredentialsChecker() );
				serverProvider.Next = new BinaryServerFormatterSinkProvider();

				switch( configWorker.ChannelType )
				{
					case ChannelType.HTTP:
						return new System.Runtime.Remoting.Channels.Http.HttpChannel( props, clientProvider, serverProvider );
					default:
						return new System.Runtime.Remoting.Channels.Tcp.TcpChannel( props, clientProvider, serverProvider );
				}
			}

		    /// <summary>
		    /// A configured address is used alone. Otherwise every non-loopback unicast address on
		    /// every interface is listed, IPv4 and IPv6 alike.
		    /// </summary>
		    private static List<IPAddress> getIpAddressesToListen( ConfigurationWorker configWorker )
		    {
		        List<IPAddress> addresses = new List<IPAddress>();

		        if( configWorker.IPAddress != null )
		        {
		            addresses.Add( configWorker.IPAddress );
		        }
		        else
		        {
		            foreach( NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces() )
		            {
		                foreach( IPAddressInformation ipInformation in netInterface.GetIPProperties().UnicastAddresses )
		                {
		                    IPAddress ipAddress = ipInformation.Address;
		                    if( !IPAddress.IsLoopback( ipAddress ) )
		                    {
		                        addresses.Add( ipAddress );
		                    }
		                }
		            }
		        }

		        return addresses;
		    }

			/// <summary>
			/// All six services share one base URI and differ only in the file name derived from
			/// their interface.
			/// </summary>
			private void registerRemotingObjects(ConfigurationWorker configWorker)
			{
				registerRemotingObject( configWorker.ObjectUri, typeof( IWindowsScout ), typeof( WinAgentImpl ) );
				registerRemotingObject( configWorker.ObjectUri, typeof( IAgent ), typeof( WinAgentImpl ) );
				registerRemotingObject( configWorker.ObjectUri, typeof( IFileSender ), typeof( FileSender ) );
				registerRemotingObject( configWorker.ObjectUri, typeof( ICredentialsChecker ), typeof( CredentialsChecker ) );
				registerRemotingObject( configWorker.ObjectUri, typeof( IRemoteFileSystemProvider ), typeof( RemoteFileSystemProvider ) );
				registerRemotingObject( configWorker.ObjectUri, typeof( IContentHandler ), typeof( ContentHandler ) );
			}

			private void registerRemotingObject( string baseUri, Type registerAs, Type provider )
			{
				if( registerAs == null )
					throw new ArgumentNullException( "registerAs" );

				if( provider == null )
					throw new ArgumentNullException( "provider" );

				if( !registerAs.IsAssignableFrom( provider ) )
					throw new ArgumentException( string.Format( "{0} must be assignable from {1}", registerAs, provider ) );

				// For example, base "agent/" with IAgent gives "agent/iagent.rem". Trimming the
				// slash avoids a double slash, and invariant lowercasing keeps the name the same
				// under any culture.
				string uri = string.Format( "{0}/{1}.rem", baseUri.TrimEnd( '/' ), registerAs.Name.ToLower( CultureInfo.InvariantCulture ) );
				// Singleton mode serves every client call through one instance per URI.
				RemotingConfiguration.RegisterWellKnownServiceType( provider, uri, WellKnownObjectMode.Singleton );
				Logger.Debug( string.Format( "{0} provided by {1} registred to {2}", registerAs, provider, uri ) );
			}
		}
		
	}
}
