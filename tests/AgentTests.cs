/*
 * Drives the migration agent's configuration worker, remoting manager, main window, advanced
 * settings dialog, translator and logs end to end. Each test calls AgentDomain.Create, which
 * copies the program's configuration file into a new temporary folder, sets loopback, a
 * per-process port and TCP, applies the test's own settings, and starts an application domain on
 * that copy. The returned proxy runs one scenario inside that domain and hands back strings for
 * the test to assert on. Setting reads values back from the file on disk, Error turns a
 * MigratorException into its message, and remote reaches the running agent over loopback.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ForeignMigratorCore;
using WINAgentMng;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs the program's classes in an application domain of their own, with a copy of the
	/// program's configuration file holding the given settings, as the program runs them.
	/// </summary>
	public class AgentDomain : MarshalByRefObject
	{
		/// <summary>
		/// Lies in 20000–39999: process id 12345 gives 20000 + 12345 = 32345. Each application
		/// domain computes its own copy of this static, but every copy uses the same process id, so
		/// the test's AgentDomain.Port matches the port used inside the created domain.
		/// </summary>
		public static readonly int Port = 20000 + System.Diagnostics.Process.GetCurrentProcess().Id % 20000;

		static XElement setting(XDocument config, string key)
		{
			// Single throws when the key is missing or appears twice, so a setting can only be
			// assigned if the shipped configuration already has it.
			return config.Root.Element("appSettings").Elements("add").Single(a => a.Attribute("key").Value == key);
		}

		public static AgentDomain Create(params string[] settings)
		{
			var config = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WINAgentMng.exe.config"));
			// An unrelated key; Validate reads it back after Save to show that saving leaves other
			// settings as they were.
			config.Root.Element("appSettings").Add(new XElement("add", new XAttribute("key", "Other"), new XAttribute("value", "kept")));
			// The defaults are applied first and the caller's settings after them, so
			// "ChannelType=HTTP" overwrites the TCP default.
			foreach (var assignment in new[] { "IPAddress=127.0.0.1", "Port=" + Port, "ChannelType=TCP" }.Concat(settings))
			{
				// Splitting into at most two parts keeps any further '=' inside the value.
				var parts = assignment.Split(new[] { '=' }, 2);
				setting(config, parts[0]).SetAttributeValue("value", parts[1]);
			}
			// A new GUID-named folder per call, so the configuration files and logs of different
			// tests never mix.
			string folder = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			config.Save(Path.Combine(folder, "WINAgentMng.exe.config"));
			// Assemblies still load from the test's own base directory; only the configuration
			// file is the copy.
			var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.Combine(folder, "WINAgentMng.exe.config") };
			var domain = AppDomain.CreateDomain("AgentTest", null, setup);
			// The object is created inside the new domain, and since the class is a
			// MarshalByRefObject the caller gets a proxy; every scenario method runs in that
			// domain.
			return (AgentDomain)domain.CreateInstanceAndUnwrap(typeof(AgentDomain).Assembly.FullName, typeof(AgentDomain).FullName);
		}

		/// <summary>
		/// Evaluated inside the created domain, so this is the path of the temporary copy, not the
		/// test runner's configuration.
		/// </summary>
		public string ConfigFile { get { return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile; } }

		public string Setting(string key)
		{
			// Reloads the file on every call, so it shows what was written to disk rather than any
			// value cached in memory.
			return setting(XDocument.Load(ConfigFile), key).Attribute("value").Value;
		}

		/// <summary>
		/// Only MigratorException becomes an answer; any other exception propagates to the caller
		/// as a test failure.
		/// </summary>
		public string Error(Action action)
		{
			try
			{
				action();
				return null;
			}
			catch (MigratorException e)
			{
				return e.Message;
			}
		}

		/// <summary>
		/// Validation of the settings: each answer of the worker, then what Save wrote.
		/// </summary>
		public string[] Validate()
		{
			var worker = new ConfigurationWorker();
			// All three values are invalid: port 0 lies outside 1–65535, the URI is empty, and the
			// channel type is unknown.
			string port = "0", uri = "", channel = "bogus";
			// Elements are evaluated left to right, so channel is read after SetChannelType has
			// replaced it; the test expects "False TCP TCP", meaning the call refuses the value
			// and resets the argument to the current type.
			var answers = new[]
			{
				Error(() => worker.SetPort(ref port)), Error(() => worker.SetObjectUri(ref uri)),
				worker.SetChannelType(ref channel) + " " + channel + " " + worker.ChannelType,
			};
			port = "7001";
			uri = "OtherUri";
			channel = "HTTP";
			worker.SetPort(ref port);
			worker.SetObjectUri(ref uri);
			worker.SetChannelType(ref channel);
			// Save's result comes first, then the four values as they are now on disk.
			return answers.Concat(new[] { worker.Save().ToString(), Setting("Port"), Setting("ObjectUri"), Setting("ChannelType"), Setting("Other") }).ToArray();
		}

		/// <summary>
		/// The check of the dump directory, and the setting after the window's default was written
		/// and the settings were saved.
		/// </summary>
		public string DumpDirectoryCheck()
		{
			var worker = new ConfigurationWorker();
			var config = XDocument.Load(ConfigFile);
			// The file is changed behind the existing worker, so the setting afterwards shows
			// whether Save wrote DumpDirectory over "/chosen".
			setting(config, "DumpDirectory").SetAttributeValue("value", "/chosen");
			config.Save(ConfigFile);
			worker.Save();
			return worker.IsValidDumpDirectory() + " '" + worker.DumpDirectory + "' " + Setting("DumpDirectory");
		}

		public string[] TranslatorAndLogFiles()
		{
			LogHelper.InitAgentLog();
			string folder = Path.GetDirectoryName(ConfigFile);
			string log = Path.Combine(folder, "WINAgentMng.AgentTest.log");
			// The log file is named after the configuration file plus this domain's friendly name,
			// "AgentTest", which is given in Create.
			var answers = new[] { Translator.GetString("GUI_START_STATUS"), Translator.GetString("NO_SUCH_KEY"), File.ReadAllText(log).Trim() };
			// A log left over from another domain, to see whether CleanUpLogs removes it too.
			File.WriteAllText(Path.Combine(folder, "WINAgentMng.RemotingDomain.log"), "old");
			LogHelper.CleanUpLogs();
			// Any .log files that remain after cleanup are added to the three answers.
			return answers.Concat(Directory.GetFiles(folder, "*.log").Select(Path.GetFileName)).ToArray();
		}

		static T remote<T>(string channelType, string iface)
		{
			// Client channels are registered only while the domain has none, so repeated calls do
			// not register them twice.
			if (ChannelServices.RegisteredChannels.Length == 0)
			{
				// Mono's HTTP client channel keeps the connection of an error reply busy.
				System.Net.ServicePointManager.DefaultConnectionLimit = 10;
				ChannelServices.RegisterChannel(new TcpClientChannel(), false);
				ChannelServices.RegisterChannel(new HttpClientChannel("http client", new BinaryClientFormatterSinkProvider()), false);
			}
			return (T)Activator.GetObject(typeof(T), string.Format("{0}://127.0.0.1:{1}/WinAgentURI/{2}.rem", channelType, Port, iface));
		}

		/// <summary>
		/// What a remote migration manager gets: host info, account list, IP map and a dump.
		/// </summary>
		public string[] CallRemoteAgent(string channelType)
		{
			var manager = new RemotingManager(new ConfigurationWorker());
			manager.Start();
			try
			{
				// Activator.GetObject only builds proxies; the first method call is what contacts
				// the agent.
				var scout = remote<IWindowsScout>(channelType, "iwindowsscout");
				var agent = remote<IAgent>(channelType, "iagent");
				var panel = XElement.Parse(scout.GetHostInfo()).Element("detected-panel").Attribute("agent").Value;
				// Called before any initialization, to capture the agent's refusal.
				string early = Error(() => agent.GetQuickInfoXml());
				agent.InitializeInternalAgent(panel);
				agent.Initialize(new MigrationParameters());
				var description = agent.InitializeDump(new DumpDescription(panel, new MigrationParameters()));
				var selection = "<migration-objects-list><domain><name>admin.example</name></domain></migration-objects-list>";
				description = agent.PrepareDump(description, selection);
				return new[]
				{
					early, agent.GetQuickInfoXml(), agent.GetIpAddressXml(selection),
					File.ReadAllText(Path.Combine(description.m_RemoteNativeDumpDirectory, "dump.xml")),
					Error(() => agent.InitializeInternalAgent("other")),
				};
			}
			finally
			{
				// Stopping in finally releases the port even when an assertion-worthy call throws,
				// so the next test can start on it.
				manager.Stop();
			}
		}

		/// <summary>
		/// Start while another program holds the port, then once it is free: the error and state
		/// of the first, and whether the second's worker lives without a lease that can expire.
		/// </summary>
		public string[] StartOnPortInUse()
		{
			var manager = new RemotingManager(new ConfigurationWorker());
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, Port);
			// Holding the port on loopback makes the manager's first Start fail.
			listener.Start();
			string refused = Error(manager.Start) + " " + manager.IsStarted;
			listener.Stop();
			manager.Start();
			// The private worker field is read by reflection, because only the worker object
			// itself can tell whether it has a lease.
			var worker = (MarshalByRefObject)typeof(RemotingManager).GetField("m_remotingWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
			// GetLifetimeService gives null for an object without a lease, and concatenating null
			// yields just "lease ", which is what the test expects.
			string lease = "lease " + System.Runtime.Remoting.RemotingServices.GetLifetimeService(worker);
			manager.Stop();
			return new[] { refused, lease };
		}

		static string state(Form form)
		{
			// Processes pending window messages first, so updates queued for the window's thread
			// are visible before the texts are read.
			Application.DoEvents();
			var tray = (NotifyIcon)typeof(MainForm).GetField("m_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			return form.Controls["m_stateLabel"].Text + "/" + form.Controls["m_startStopButton"].Text + "/" + tray.Text;
		}

		static bool answers()
		{
			try
			{
				// Any failure, such as a refused connection while the agent is stopped, counts as
				// not answering.
				return remote<IWindowsScout>("tcp", "iwindowsscout").GetHostInfo() != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The window's state and whether the agent answers: opened, after Stop, after a changed port
		/// and Start, after the --stop switch, after the Start event, then Help opened; last, whether
		/// a signal changed the window from another thread.
		/// </summary>
		public string[] OpenMainForm(string helpViewer)
		{
			// The help button starts this program with the page to open.
			Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", helpViewer);
			var form = new MainForm();
			form.Show();
			var button = (Button)form.Controls["m_startStopButton"];
			var toolTip = (ToolTip)typeof(MainForm).GetField("m_toolTip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			// The first state is taken right after Show, so it shows whether opening the window
			// started the agent.
			var states = new System.Collections.Generic.List<string> { form.Text + " " + toolTip.GetToolTip(form.Controls["m_stateLabel"]), state(form) + " " + answers() };
			button.PerformClick();
			states.Add(state(form) + " " + answers());
			// After this Start the saved Port setting should be Port + 1, proving that the window
			// saves the port before starting.
			form.Controls["m_port"].Text = (Port + 1).ToString();
			button.PerformClick();
			states.Add(state(form) + " " + Setting("Port"));
			form.Controls["m_port"].Text = Port.ToString();
			// Two clicks, stop and then start, bring the agent back on the original port before
			// the signals are tried.
			button.PerformClick();
			button.PerformClick();
			var label = form.Controls["m_stateLabel"];
			bool offThread = false;
			// The handler runs on whichever thread changed the text; InvokeRequired is true there
			// only when that thread is not the window's, and |= keeps any such occurrence.
			label.TextChanged += delegate { offThread |= label.InvokeRequired; };
			// Calls the private entry point with --stop, as a second launch would, to signal the
			// running window.
			typeof(App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--stop" } });
			Thread.Sleep(1000);
			states.Add(state(form) + " " + answers());
			// Sets the named start event directly; each sleep gives the signal time to reach the
			// window.
			Legacy.WinAPI.CreateEvent(App.m_StartEventName, false, false).Set();
			Thread.Sleep(1000);
			states.Add(state(form) + " " + answers());
			((Button)form.Controls["m_helpButton"]).PerformClick();
			// Stops the agent before closing the window so the port is released.
			button.PerformClick();
			form.Close();
			states.Add("signals handled off the window's thread: " + offThread);
			return states.ToArray();
		}

		public string[] AdvancedSettings()
		{
			var form = new AdvancedSettingsForm(new ConfigurationWorker());
			form.Show();
			var answers = new[] { form.Text, form.Controls["m_version"].Text };
			form.Controls["m_objectUri"].Text = "NewUri";
			((ComboBox)form.Controls["m_channelType"]).SelectedItem = "HTTP";
			((Button)form.Controls["m_okButton"]).PerformClick();
			return answers.Concat(new[] { form.DialogResult.ToString(), Setting("ObjectUri"), Setting("ChannelType") }).ToArray();
		}
	}

	public class AgentTests
	{
		[Fact]
		public void MainFormStartsTheServiceAndFollowsStopStartAndSignals()
		{
			string viewer = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
			File.WriteAllText(viewer, "#!/bin/sh\necho \"$1\" > \"$0.opened\"\n");
			System.Diagnostics.Process.Start("chmod", "+x " + viewer).WaitForExit();

			var states = AgentDomain.Create().OpenMainForm(viewer);

			Assert.Equal("Migration Agent Status:", states[0]);
			Assert.Equal("Started/Stop/Migration Agent is started True", states[1]);
			Assert.Equal("Stopped/Start/Migration Agent is stopped False", states[2]);
			Assert.Equal("Started/Stop/Migration Agent is started " + (AgentDomain.Port + 1), states[3]);
			Assert.Equal("Stopped/Start/Migration Agent is stopped False", states[4]);
			Assert.Equal("Started/Stop/Migration Agent is started True", states[5]);
			Assert.Equal("signals handled off the window's thread: False", states[6]);
			// The viewer runs as a separate process, so the file is polled for at most 50 × 100 ms
			// = 5 seconds.
			for (int i = 0; i < 50 && !File.Exists(viewer + ".opened"); i++)
			{
				Thread.Sleep(100);
			}
			Assert.EndsWith("doc/html/pmm_agent_main.html", File.ReadAllText(viewer + ".opened").Trim());
		}

		[Theory]
		[InlineData("TCP", "tcp")]
		[InlineData("HTTP", "http")]
		public void RemoteManagerListsAccountsMapsIpsAndDumps(string channelType, string scheme)
		{
			// The configuration takes the channel type in upper case, while the URL scheme is
			// lower case.
			var answers = AgentDomain.Create("ChannelType=" + channelType).CallRemoteAgent(scheme);

			Assert.Equal("The agent is not initialized", answers[0]);
			Assert.Contains("<name>reseller1</name>", answers[1]);
			// The compact form of the IP map, one shared address with no formatting whitespace.
			Assert.Equal("<ip-map><ip><shared><source>192.0.2.2</source></shared></ip></ip-map>", answers[2]);
			Assert.Contains("<domain id=\"4\" name=\"admin.example\">", answers[3]);
			Assert.Equal("Unknown panel type: other", answers[4]);
		}

		[Fact]
		public void StartReportsAPortInUseAndTheStartedWorkerNeverExpires()
		{
			var answers = AgentDomain.Create().StartOnPortInUse();

			Assert.Equal("Port " + AgentDomain.Port + " is used by another program False", answers[0]);
			// Nothing after "lease " means the worker has no lease, so remoting never disconnects
			// it for idleness.
			Assert.Equal("lease ", answers[1]);
		}

		[Fact]
		public void SettingsAreValidatedWithTranslatedErrorsAndSavedKeepingOthers()
		{
			var answers = AgentDomain.Create().Validate();

			Assert.Equal(new[] { "Enter a port number from 1 to 65535.", "Enter the object URI.", "False TCP TCP", "True", "7001", "OtherUri", "HTTP", "kept" }, answers);
		}

		[Fact]
		public void AdvancedDialogShowsTheVersionAndSavesUriAndChannel()
		{
			var answers = AgentDomain.Create().AdvancedSettings();

			Assert.Equal("Migration Agent - Advanced Settings", answers[0]);
			Assert.StartsWith("1.0.0.0 (build ", answers[1]);
			Assert.Equal(new[] { "OK", "NewUri", "HTTP" }, answers.Skip(2));
		}

		[Fact]
		public void RelativeDumpDirectoryIsReportedAndNotSavedBack()
		{
			Assert.Equal("False 'dumps' /chosen", AgentDomain.Create("DumpDirectory=dumps").DumpDirectoryCheck());
			Assert.Equal("True '/var/dumps' /var/dumps", AgentDomain.Create("DumpDirectory=/var/dumps").DumpDirectoryCheck());
			// With DumpDirectory left as shipped, the worker reports a valid empty directory and
			// Save writes the empty value over "/chosen".
			Assert.Equal("True '' ", AgentDomain.Create().DumpDirectoryCheck());
		}

		[Fact]
		public void TranslatorReadsTheLocaleFileAndLogsAreNamedAfterTheConfigFile()
		{
			var answers = AgentDomain.Create().TranslatorAndLogFiles();

			Assert.Equal("Started", answers[0]);
			Assert.Equal("NO_SUCH_KEY", answers[1]);
			Assert.Contains("[Info] Agent log has been successfully initialized", answers[2]);
			// Exactly three answers means no .log file, neither the agent's nor the planted one,
			// is left after CleanUpLogs.
			Assert.Equal(3, answers.Length);
		}
	}
}
