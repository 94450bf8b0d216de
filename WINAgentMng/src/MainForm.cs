/*
 * Runs a tray-resident window that starts and stops a remoting listener through RemotingManager,
 * with the port and other settings held by ConfigurationWorker. The constructor loads the
 * settings, checks the dump directory, launches an exit-listener thread that waits on named global
 * events, and then tries to start. Start, stop, kill and close requests from other processes
 * arrive through those events and are marshalled onto the UI thread. Buttons, menu items and the
 * tray icon call the same doStart, doStop and doExit paths, and after each change doRefreshState
 * brings every control in line with IsStarted.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.IO;
using System.Collections.Generic;
using Legacy;
using System.Threading;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using WinAgent;
using System.Reflection;
using System.Xml;

namespace WINAgentMng
{
	internal class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Name of the event that tells this process's listener thread to finish; MainForm_Closed
		/// sets it during a manual close.
		/// </summary>
		private const string m_closeEventName = @"Global\WINAgentMngClose";
		/// <summary>
		/// Name of the event the listener thread sets once it has seen the close event;
		/// MainForm_Closed waits on it before finishing.
		/// </summary>
		private const string m_listenerCloseEventName = @"Global\WINAgentMngListenerClose";
		/// <summary>
		/// Manifest resource names that doRefreshState loads for the tray icon in the running and
		/// stopped states.
		/// </summary>
		private const string m_StartedIconName = "WINAgentMng.running.ico";
		private const string m_StoppedIconName = "WINAgentMng.stopped.ico";
		/// <summary>
		/// Cleared when the user declines to fix an invalid dump directory or when resetting it
		/// fails; while false, doStart does nothing.
		/// </summary>
		bool m_enableStart = true;
		private	System.Windows.Forms.NotifyIcon m_notifyIcon;
		private System.Windows.Forms.ContextMenu m_contextMenu;
		private System.Windows.Forms.MenuItem m_menuItemStart;
		private System.Windows.Forms.MenuItem m_menuItemStop;
		private System.Windows.Forms.MenuItem m_menuItemShow;
		private System.Windows.Forms.MenuItem m_menuItemSeparator;
		private System.Windows.Forms.MenuItem m_menuItemExit;
		private System.Windows.Forms.TextBox m_port;
		private System.Windows.Forms.Label m_stateLabel;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label m_portCaption;
		private System.Windows.Forms.Label m_stateCaption;
		private string m_startedText;
		private string m_stoppedText;
		private string m_NotifyIconStop;
		private string m_NotifyIconStart;
		private string m_StartHint;
		private string m_StopHint;
		private string m_StartButtonText;
		private string m_StopButtonText;
		private RemotingManager m_remotingManager;
		private System.Windows.Forms.ToolTip m_toolTip;
		private System.Windows.Forms.Button m_helpButton;
		private System.Windows.Forms.Button m_advancedButton;
		private System.Windows.Forms.Button m_startStopButton;
		private System.Windows.Forms.Button m_exitButton;
		private ConfigurationWorker m_configWorker;
		/// <summary>
		/// Bound to Close so the listener thread can run it on the UI thread through Invoke.
		/// </summary>
		private CloseDelegate m_closeDelegate;
		/// <summary>
		/// Set on the first pass through MainForm_Closed so the close handshake runs only once.
		/// </summary>
		private bool m_closing = false;
		private Thread m_listenerThread;
		/// <summary>
		/// Cleared by the listener thread when the kill event arrives, which makes MainForm_Closed
		/// skip the save prompt and the event handshake.
		/// </summary>
		private bool m_manualClose = true;
		private Thread m_httpsTransportCleanupThread;

		private delegate void CloseDelegate();

		/// <summary>
		/// Order matters here. Texts and config are loaded before doRefreshState reads IsStarted,
		/// and the dump directory is checked before doStart so that a refusal can block starting.
		/// The listener thread is also running before the first start.
		/// </summary>
		public MainForm()
		{
			//
			// Required for Windows Forms Designer support
			//
			InitializeComponent();
			m_closeDelegate = new CloseDelegate( Close );

			setControlsText();

			m_configWorker = new ConfigurationWorker();
			m_remotingManager = new RemotingManager( m_configWorker );
			
			// Shows the stored port; saveToConfig later reads it back from this box.
			m_port.Text = m_configWorker.Port.ToString();
			// The first refresh sets the stopped icon and texts before any dialog can appear.
			doRefreshState();

			if (!m_configWorker.IsValidDumpDirectory())
			{
				string message = Translator.Format(Translator.ERR_UNABLE_RELATIVE_DUMP_DIRECTORY_AGENT,
					AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
					"DumpDirectory",
					m_configWorker.DumpDirectory,
					Path.Combine(Path.GetTempPath(), @"migrator backup/"));

				// Yes rewrites the config to the temporary-folder default; No leaves the directory
				// as it is and disables starting.
				DialogResult res = MessageBox.Show(this, message, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				if (res == DialogResult.Yes)
				{
					setDumpDirectoryToDefault();
				}
				else
				{
					m_enableStart = false;
				}
			}

			runExitListenerThread();
			startHttpsTransportCleanupThread();

			// Starts listening at launch; the refresh after it shows whether that succeeded.
			doStart();

			doRefreshState();
		}

		/// <summary>
		/// Runs HttpsRemoteFileSystemProvider.CleanupSystem on its own thread so the form is not
		/// held up; any exception is logged and dropped. On a manual close, MainForm_Closed waits
		/// up to one second for it.
		/// </summary>
		private void startHttpsTransportCleanupThread()
		{
			m_httpsTransportCleanupThread = new Thread(delegate()
			{
				try
				{
					HttpsRemoteFileSystemProvider.CleanupSystem();
				}
				catch (Exception e)
				{
					Logger.IgnoreError(e);
				}
			});

			// Marked as a background thread so it cannot keep the process alive.
			m_httpsTransportCleanupThread.IsBackground = true;
			m_httpsTransportCleanupThread.Start();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.m_notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.m_contextMenu = new System.Windows.Forms.ContextMenu();
			this.m_menuItemShow = new System.Windows.Forms.MenuItem();
			this.m_menuItemStart = new System.Windows.Forms.MenuItem();
			this.m_menuItemStop = new System.Windows.Forms.MenuItem();
			this.m_menuItemSeparator = new System.Windows.Forms.MenuItem();
			this.m_menuItemExit = new System.Windows.Forms.MenuItem();
			this.m_portCaption = new System.Windows.Forms.Label();
			this.m_port = new System.Windows.Forms.TextBox();
			this.m_stateCaption = new System.Windows.Forms.Label();
			this.m_stateLabel = new System.Windows.Forms.Label();
			this.m_startStopButton = new System.Windows.Forms.Button();
			this.m_exitButton = new System.Windows.Forms.Button();
			this.m_toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.m_helpButton = new System.Windows.Forms.Button();
			this.m_advancedButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// m_notifyIcon
			// 
			this.m_notifyIcon.ContextMenu = this.m_contextMenu;
			this.m_notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("m_notifyIcon.Icon")));
			this.m_notifyIcon.Text = "";
			this.m_notifyIcon.Visible = true;
			this.m_notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// m_contextMenu
			// 
			this.m_contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.m_menuItemShow,
            this.m_menuItemStart,
            this.m_menuItemStop,
            this.m_menuItemSeparator,
            this.m_menuItemExit});
			// 
			// m_menuItemShow
			// 
			this.m_menuItemShow.DefaultItem = true;
			this.m_menuItemShow.Index = 0;
			this.m_menuItemShow.Text = "Open Migration Agent";
			this.m_menuItemShow.Click += new System.EventHandler(this.menuItem_Show_Click);
			// 
			// m_menuItemStart
			// 
			this.m_menuItemStart.Index = 1;
			this.m_menuItemStart.Text = "Start";
			this.m_menuItemStart.Click += new System.EventHandler(this.menuItem_StartStop_Click);
			// 
			// m_menuItemStop
			// 
			this.m_menuItemStop.Index = 2;
			this.m_menuItemStop.Text = "Stop";
			this.m_menuItemStop.Click += new System.EventHandler(this.menuItem_StartStop_Click);
			// 
			// m_menuItemSeparator
			// 
			this.m_menuItemSeparator.Index = 3;
			this.m_menuItemSeparator.Text = "-";
			// 
			// m_menuItemExit
			// 
			this.m_menuItemExit.Index = 4;
			this.m_menuItemExit.Text = "Exit";
			this.m_menuItemExit.Click += new System.EventHandler(this.menuItem_Exit_Click);
			// 
			// m_portCaption
			// 
			this.m_portCaption.AutoSize = true;
			this.m_portCaption.Location = new System.Drawing.Point(8, 43);
			this.m_portCaption.Name = "m_portCaption";
			this.m_portCaption.Size = new System.Drawing.Size(28, 16);
			this.m_portCaption.TabIndex = 9;
			this.m_portCaption.Text = "Port:";
			// 
			// m_port
			// 
			this.m_port.Location = new System.Drawing.Point(48, 41);
			this.m_port.Name = "m_port";
			this.m_port.Size = new System.Drawing.Size(104, 20);
			this.m_port.TabIndex = 0;
			this.m_port.Text = "";
			this.m_toolTip.SetToolTip(this.m_port, "Number of port used by the service (must be open in firewall)");
			// 
			// m_stateCaption
			// 
			this.m_stateCaption.AutoSize = true;
			this.m_stateCaption.Location = new System.Drawing.Point(8, 15);
			this.m_stateCaption.Name = "m_stateCaption";
			this.m_stateCaption.Size = new System.Drawing.Size(39, 16);
			this.m_stateCaption.TabIndex = 8;
			this.m_stateCaption.Text = "Status:";
			// 
			// m_stateLabel
			// 
			this.m_stateLabel.Location = new System.Drawing.Point(48, 15);
			this.m_stateLabel.Name = "m_stateLabel";
			this.m_stateLabel.Size = new System.Drawing.Size(96, 16);
			this.m_stateLabel.TabIndex = 7;
			this.m_stateLabel.Text = "State";
			this.m_toolTip.SetToolTip(this.m_stateLabel, "Current service status");
			// 
			// m_startStopButton
			// 
			this.m_startStopButton.Location = new System.Drawing.Point(160, 8);
			this.m_startStopButton.Name = "m_startStopButton";
			this.m_startStopButton.TabIndex = 3;
			this.m_startStopButton.Text = "Start";
			this.m_toolTip.SetToolTip(this.m_startStopButton, "Start Service");
			this.m_startStopButton.Click += new System.EventHandler(this.menuItem_StartStop_Click);
			// 
			// m_exitButton
			// 
			this.m_exitButton.Location = new System.Drawing.Point(160, 40);
			this.m_exitButton.Name = "m_exitButton";
			this.m_exitButton.TabIndex = 4;
			this.m_exitButton.Text = "Exit";
			this.m_toolTip.SetToolTip(this.m_exitButton, "Close Application");
			this.m_exitButton.Click += new System.EventHandler(this.menuItem_Close_Click);
			// 
			// m_helpButton
			// 
			this.m_helpButton.Location = new System.Drawing.Point(160, 72);
			this.m_helpButton.Name = "m_helpButton";
			this.m_helpButton.TabIndex = 6;
			this.m_helpButton.Text = "Help...";
			this.m_toolTip.SetToolTip(this.m_helpButton, "Click to show help");
			this.m_helpButton.Click += new System.EventHandler(this.m_helpButton_Click);
			// 
			// m_advancedButton
			// 
			this.m_advancedButton.Location = new System.Drawing.Point(48, 72);
			this.m_advancedButton.Name = "m_advancedButton";
			this.m_advancedButton.Size = new System.Drawing.Size(104, 23);
			this.m_advancedButton.TabIndex = 10;
			this.m_advancedButton.Text = "Advanced...";
			this.m_toolTip.SetToolTip(this.m_advancedButton, "Click to set up channel and object URI for connecting with Plesk server");
			this.m_advancedButton.Click += new System.EventHandler(this.m_advancedButton_Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(242, 102);
			this.Controls.Add(this.m_advancedButton);
			this.Controls.Add(this.m_stateLabel);
			this.Controls.Add(this.m_stateCaption);
			this.Controls.Add(this.m_port);
			this.Controls.Add(this.m_portCaption);
			this.Controls.Add(this.m_startStopButton);
			this.Controls.Add(this.m_exitButton);
			this.Controls.Add(this.m_helpButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Plesk Migration Agent";
			this.Resize += new System.EventHandler(this.mainForm_Resize);
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.mainForm_HelpRequested);
			this.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			this.Closed += new System.EventHandler(this.MainForm_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Shared by the tray Start and Stop items and by the button. The current state decides the
		/// action, not the sender.
		/// </summary>
		private void menuItem_StartStop_Click(object sender, System.EventArgs e)
		{
			if(m_remotingManager.IsStarted)
				doStop();
			else
				doStart();
		}

		private void menuItem_Exit_Click(object sender, System.EventArgs e)
		{
			doExit();
		}

		private void menuItem_Close_Click(object sender, System.EventArgs e)
		{
			doExit();
		}

		private void menuItem_Show_Click(object sender, System.EventArgs e)
		{
			doShow();
		}

		private void notifyIcon_DoubleClick(object sender, System.EventArgs e)
		{
			doShow();
		}

		/// <summary>
		/// Hiding the window on minimize leaves only the tray icon; doShow brings the window back.
		/// </summary>
		private void mainForm_Resize(object sender, System.EventArgs e)
		{
			this.Visible = ( this.WindowState != FormWindowState.Minimized );
		}

		private void m_helpButton_Click(object sender, System.EventArgs e)
		{
			showHelp();
		}

		private void mainForm_HelpRequested(object sender, System.Windows.Forms.HelpEventArgs hlpevent)
		{
			showHelp();
			// Marks the F1 request as handled so it is not passed on further.
			hlpevent.Handled = true;
		}

		private void m_advancedButton_Click(object sender, System.EventArgs e)
		{
			AdvancedSettingsForm form = new AdvancedSettingsForm( m_configWorker );
			form.ShowDialog();
		}

		/// <summary>
		/// Skips starting when starting is disabled, when already running, or when saving the port
		/// fails, because the worker reads its port from ConfigurationWorker. A MigratorException,
		/// such as a port already in use, is shown to the user; other errors go to
		/// Msc.HandleException.
		/// </summary>
		void doStart()
		{
			try
			{
				if(!m_enableStart)
					return;

				if(m_remotingManager.IsStarted )
					return;

				if( !saveToConfig() )
					return ;

				m_remotingManager.Start();

				doRefreshState();
			}
			catch(MigratorException migE)
			{
				MessageBox.Show( this, migE.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
			catch(Exception e)
			{
				Msc.HandleException(e);
			}

		}

		/// <summary>
		/// Lets ConfigurationWorker normalize the typed port and writes the corrected value back to
		/// the box before saving. Returns the result of Save, or false after any exception.
		/// </summary>
		bool saveToConfig()
		{
			try
			{
				string correctedPort = m_port.Text;
				m_configWorker.SetPort(ref correctedPort);
				m_port.Text = correctedPort;

				return m_configWorker.Save();
			}
			catch(MigratorException migE)
			{
				MessageBox.Show( this, migE.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
				return false;
			}
			catch(Exception e)
			{
				Msc.HandleException(e);
			}
			return false;
		}

		void doStop()
		{
			if(!m_remotingManager.IsStarted )
				return;

			m_remotingManager.Stop();

			doRefreshState();
		}

		private void doShow()
		{
			this.Visible = true;
			this.WindowState = FormWindowState.Normal;
			Activate();
		}

		/// <summary>
		/// The port box and advanced settings are locked while running, since the channels were
		/// built from them.
		/// </summary>
		private void doRefreshState()
		{
			bool isStarted = m_remotingManager.IsStarted;

			m_menuItemStart.Enabled = ! isStarted;
			m_menuItemStop.Enabled = isStarted;

			m_port.Enabled = ! isStarted;
			m_advancedButton.Enabled = !isStarted;
			
			Assembly assembly = Assembly.GetExecutingAssembly();
			Icon icon = null;

			if(isStarted)
			{
				m_startStopButton.Text = m_StopButtonText;
				m_toolTip.SetToolTip(m_startStopButton, m_StopHint);
				m_notifyIcon.Text = m_NotifyIconStart;
				// A fresh icon is loaded on each refresh, and the previous one is disposed once
				// replaced, so only the icon on display holds a handle.
				icon = new Icon( assembly.GetManifestResourceStream( m_StartedIconName ) );
				m_stateLabel.Text = m_startedText;
			}
			else
			{
				m_startStopButton.Text = m_StartButtonText;
				m_toolTip.SetToolTip(m_startStopButton, m_StartHint);
				m_notifyIcon.Text = m_NotifyIconStop;
				icon = new Icon( assembly.GetManifestResourceStream( m_StoppedIconName ) );
				m_stateLabel.Text = m_stoppedText;
			}
			
			// Swaps first and disposes afterwards, so the tray never shows a disposed icon.
			Icon oldIcon = m_notifyIcon.Icon;
			m_notifyIcon.Icon = icon;
			if(oldIcon != null)
				oldIcon.Dispose();
		}

		private void showHelp()
		{
			try
			{
				Help.ShowHelp( this, Path.Combine(
					Path.GetDirectoryName(Application.ExecutablePath), @"doc\html\pmm_agent_main.html" ) );
			}
			catch(Exception e)
			{
				Msc.HandleException(e, false);
			}
		}

		/// <summary>
		/// Prompts only when the box differs from the stored port. For example, box "8081" against
		/// a stored 8080 asks; Yes saves the new value and No puts 8080 back in the box.
		/// </summary>
		private void showSaveChangesDialog()
		{
			if(m_port.Text != m_configWorker.Port.ToString())
			{
				if(MessageBox.Show( this, Translator.GetString(Translator.GUI_SAVE_CHANGE), this.Text, 
					MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes)
				{
					saveToConfig();
				}
				else
				{
					m_port.Text = m_configWorker.Port.ToString();
				}
			}
		}

		private void doExit()
		{
			showSaveChangesDialog();

			Close();
		}

		/// <summary>
		/// Runs after the form closes by any route. On a manual close it prompts to save, signals
		/// the close event, and blocks until the listener thread answers on the listener-close
		/// event, then gives the cleanup thread up to one second. A close forced by the kill event
		/// skips all of this, since the listener is returning on its own.
		/// </summary>
		private void MainForm_Closed(object sender, System.EventArgs e)
		{
			if(m_closing)
				return;

			m_closing = true;
			if(m_manualClose)
			{
				showSaveChangesDialog();
				AutoResetEvent closeEvent = Legacy.WinAPI.CreateEvent( m_closeEventName, false, false );
				closeEvent.Set();
				
				AutoResetEvent listenerCloseEvent = Legacy.WinAPI.CreateEvent( m_listenerCloseEventName, false, false );
				listenerCloseEvent.WaitOne();

				if (m_httpsTransportCleanupThread.IsAlive)
					m_httpsTransportCleanupThread.Join(1000);
			}
		}

		/// <summary>
		/// Sets the DumpDirectory value in appSettings of the application config file to the
		/// temporary-folder default. If the key is absent, or the file cannot be read or written,
		/// the error is logged and starting is disabled.
		/// </summary>
		void setDumpDirectoryToDefault()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);

				XmlNodeList nodeList = doc.SelectNodes(
					"/configuration/appSettings/add[@key = 'DumpDirectory']");

				XmlAttribute valueAttribute = nodeList[0].Attributes["value"];
				valueAttribute.Value = Path.Combine(Path.GetTempPath(), @"migrator backup/");

				doc.Save(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			}
			catch (Exception e)
			{
				Logger.IgnoreError(e);
				m_enableStart = false;
			}

			return;
		}

		/// <summary>
		/// Replaces the designer texts with translated strings. The start and stop texts are stored
		/// so that doRefreshState can choose between them.
		/// </summary>
		void setControlsText()
		{
			this.Text					= Translator.GetString(Translator.GUI_MAIN_FORM_CAPTION);
			m_startedText				= Translator.GetString(Translator.GUI_START_STATUS);
			m_stoppedText				= Translator.GetString(Translator.GUI_STOP_STATUS);
			m_StartHint					= Translator.GetString(Translator.GUI_START_BTN_HINT);
			m_StopHint					= Translator.GetString(Translator.GUI_STOP_BTN_HINT);
			m_NotifyIconStart			= Translator.GetString(Translator.GUI_START_TRAY);
			m_NotifyIconStop			= Translator.GetString(Translator.GUI_STOP_TRAY);
			
			m_toolTip.SetToolTip(m_port, Translator.GetString(Translator.GUI_PORT_HINT));
			m_stateCaption.Text			= Translator.GetString(Translator.GUI_STATUS_CAPTION);
			m_toolTip.SetToolTip(m_stateLabel, Translator.GetString(Translator.GUI_STATUS_HINT));
			m_portCaption.Text			= Translator.GetString(Translator.GUI_PORT_CAPTION); 

			m_StartButtonText			= Translator.GetString(Translator.GUI_START_BTN);
			m_StopButtonText			= Translator.GetString(Translator.GUI_STOP_BTN);
			m_exitButton.Text			= Translator.GetString(Translator.GUI_EXIT_BTN); 
			m_toolTip.SetToolTip(m_exitButton, Translator.GetString(Translator.GUI_EXIT_BTN_HINT));
			m_helpButton.Text			= Translator.GetString(Translator.GUI_HELP_BTN);
			m_toolTip.SetToolTip(m_helpButton, Translator.GetString(Translator.GUI_HELP_BTN_HINT));
			m_advancedButton.Text		= Translator.GetString(Translator.GUI_ADVANCED_BTN);
			m_toolTip.SetToolTip(m_advancedButton, Translator.GetString(Translator.GUI_ADVANCED_BTN_HINT));
		}
		
		void runExitListenerThread()
		{
			// This is a foreground thread, so the process cannot end until the loop returns on
			// close or kill.
			m_listenerThread = new Thread( new ThreadStart( exitListenerThread ) );
			m_listenerThread.Name = "ExitListener";
			m_listenerThread.Start();
		}

		/// <summary>
		/// Each event is obtained by name, so another process using the same name can signal it.
		/// </summary>
		void exitListenerThread()
		{
			AutoResetEvent listenerCloseEvent = Legacy.WinAPI.CreateEvent( 
				m_listenerCloseEventName, false, false );

			WaitHandle evCloseGlobalHandle = Legacy.WinAPI.CreateEvent( m_closeEventName, false, false );
			WaitHandle evKillGlobalHandle = Legacy.WinAPI.CreateEvent( App.m_KillEventName, false, false );
			WaitHandle evStartGlobalHandle = Legacy.WinAPI.CreateEvent( App.m_StartEventName, false, false );
			WaitHandle evStopGlobalHandle = Legacy.WinAPI.CreateEvent( App.m_StopEventName, false, false );

			while( true )
			{
				// WaitAny returns the index of the signalled handle in this array, so the array
				// order defines the switch cases; a start signal, for example, yields 2.
				int waitRes = WaitHandle.WaitAny( 
					new WaitHandle[4]{evCloseGlobalHandle, evKillGlobalHandle, evStartGlobalHandle, evStopGlobalHandle});

				switch( waitRes )
				{
					case 0:
						listenerCloseEvent.Set();
						return;
					// Invoke is synchronous, so Close runs on the UI thread before this thread
					// returns. m_manualClose is cleared first so the Closed handler does not wait
					// for a listener-close signal that this blocked thread could never send.
					case 1:
						m_manualClose = false;
						this.Invoke(m_closeDelegate);
						return;
					case 2:
						// Start and stop requests are posted asynchronously, and the loop keeps
						// listening.
						this.BeginInvoke(new MethodInvoker(doStart));
						continue;
					case 3:
						this.BeginInvoke(new MethodInvoker(doStop));
						continue;
				}
			}
		}
	}
}
