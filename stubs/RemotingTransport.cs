// Stand-in for the migration manager's remoting transport (ForeignMigratorCoreCommon.RemotingTransport)
// and the agent's transport services (WinAgent) that the program registers but does not call: the
// sign-in sink passes every message on unchanged.
using System;
using System.Runtime.Remoting.Channels;
using ForeignMigratorCore;
using ForeignMigratorCoreCommon.RemotingTransport;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	public interface ICredentialsChecker
	{
	}

	public class SecureServerChannelSinkProvider : IServerChannelSinkProvider
	{
		public SecureServerChannelSinkProvider(ICredentialsChecker credentialsChecker)
		{
		}

		public IServerChannelSinkProvider Next { get; set; }

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			return Next.CreateSink(channel);
		}

		public void GetChannelData(IChannelDataStore channelData)
		{
		}
	}
}

namespace WinAgent
{
	public class CredentialsChecker : MarshalByRefObject, ICredentialsChecker
	{
	}

	public class FileSender : MarshalByRefObject, IFileSender
	{
	}

	public class RemoteFileSystemProvider : MarshalByRefObject, IRemoteFileSystemProvider
	{
	}

	public class ContentHandler : MarshalByRefObject, IContentHandler
	{
	}

	public static class HttpsRemoteFileSystemProvider
	{
		public static void CleanupSystem()
		{
		}
	}
}
