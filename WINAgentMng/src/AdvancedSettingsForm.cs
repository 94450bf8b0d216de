/*
 * Lets the user edit the remoting object URI and channel type held by a shared
 * ConfigurationWorker, and shows the agent assembly version. The constructor builds the controls,
 * replaces the designer texts with Translator strings, and then fills the fields from the worker.
 * On OK, the edited values go through the worker's setters, which can rewrite them. The worker
 * then saves them to the configuration file. Help and F1 both open the same local HTML page.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using ForeignMigratorCore;
using WINAgentMng;
using System.IO;

namespace WINAgentMng
{
	/// <summary>
	/// Dialog for editing the remoting object URI and channel type, and for showing the agent
	/// assembly version and build stamp.
	/// </summary>
	internal class AdvancedSettingsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button m_okButton;
		private System.Windows.Forms.Button m_cancelButton;
		private System.Windows.Forms.ToolTip m_toolTip;
		private System.Windows.Forms.ComboBox m_channelType;
		private System.Windows.Forms.TextBox m_objectUri;
		private System.Windows.Forms.Label m_objectUriCaption;
		private System.Windows.Forms.Label m_channelTypeCaption;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label m_warningLabel;
		private System.Windows.Forms.GroupBox m_warningGroupBox;
		private System.Windows.Forms.Button m_helpButton;
		private System.Windows.Forms.Label m_versionCaption;
		private System.Windows.Forms.Label m_version;

		private ConfigurationWorker m_configWorker;

		public AdvancedSettingsForm(ConfigurationWorker configWorker)
		{
			// setControlsText writes to controls created here, so it must run second; its
			// translated strings replace the designer's placeholder texts.
			InitializeComponent();
			setControlsText();
			// The caller's worker is kept by reference, so a successful OK changes the caller's
			// object as well.
			m_configWorker = configWorker;
			m_objectUri.Text = m_configWorker.ObjectUri;
			// The enum names are added as items so that ChannelType.ToString() can select the
			// matching entry below.
			foreach(string channel in Enum.GetNames(typeof(ChannelType))) 
			{
				m_channelType.Items.Add(channel);
			}
			// The ChannelType property parses the stored name into the enum, so its ToString
			// matches one of the names added above.
			m_channelType.SelectedItem = m_configWorker.ChannelType.ToString();
			m_version.Text = getVersion();
		}


		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// The container holds the tooltip, so disposing it releases the tooltip with the
				// form.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AdvancedSettingsForm));
			this.m_okButton = new System.Windows.Forms.Button();
			this.m_cancelButton = new System.Windows.Forms.Button();
			this.m_toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.m_channelType = new System.Windows.Forms.ComboBox();
			this.m_objectUri = new System.Windows.Forms.TextBox();
			this.m_helpButton = new System.Windows.Forms.Button();
			this.m_objectUriCaption = new System.Windows.Forms.Label();
			this.m_channelTypeCaption = new System.Windows.Forms.Label();
			this.m_warningGroupBox = new System.Windows.Forms.GroupBox();
			this.m_warningLabel = new System.Windows.Forms.Label();
			this.m_versionCaption = new System.Windows.Forms.Label();
			this.m_version = new System.Windows.Forms.Label();
			this.m_warningGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_okButton
			// 
			this.m_okButton.Location = new System.Drawing.Point(8, 168);
			this.m_okButton.Name = "m_okButton";
			this.m_okButton.Size = new System.Drawing.Size(77, 23);
			this.m_okButton.TabIndex = 0;
			this.m_okButton.Text = "OK";
			this.m_okButton.Click += new System.EventHandler(this.m_okButton_Click);
			// 
			// m_cancelButton
			// 
			this.m_cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.m_cancelButton.Location = new System.Drawing.Point(102, 168);
			this.m_cancelButton.Name = "m_cancelButton";
			this.m_cancelButton.Size = new System.Drawing.Size(77, 23);
			this.m_cancelButton.TabIndex = 1;
			this.m_cancelButton.Text = "Cancel";
			this.m_cancelButton.Click += new System.EventHandler(this.m_cancelButton_Click);
			// 
			// m_channelType
			// 
			this.m_channelType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.m_channelType.Location = new System.Drawing.Point(88, 136);
			this.m_channelType.Name = "m_channelType";
			this.m_channelType.Size = new System.Drawing.Size(186, 21);
			this.m_channelType.TabIndex = 13;
			this.m_toolTip.SetToolTip(this.m_channelType, "Select type of channel that is used for connecting with Zalnotor server");
			// 
			// m_objectUri
			// 
			this.m_objectUri.Location = new System.Drawing.Point(88, 104);
			this.m_objectUri.Name = "m_objectUri";
			this.m_objectUri.Size = new System.Drawing.Size(186, 20);
			this.m_objectUri.TabIndex = 12;
			this.m_objectUri.Text = "";
			this.m_toolTip.SetToolTip(this.m_objectUri, "Service URI");
			// 
			// m_helpButton
			// 
			this.m_helpButton.Location = new System.Drawing.Point(196, 168);
			this.m_helpButton.Name = "m_helpButton";
			this.m_helpButton.Size = new System.Drawing.Size(77, 23);
			this.m_helpButton.TabIndex = 14;
			this.m_helpButton.Text = "Help...";
			this.m_toolTip.SetToolTip(this.m_helpButton, "Show Help");
			this.m_helpButton.Click += new System.EventHandler(this.m_helpButton_Click);
			// 
			// m_objectUriCaption
			// 
			this.m_objectUriCaption.AutoSize = true;
			this.m_objectUriCaption.Location = new System.Drawing.Point(8, 112);
			this.m_objectUriCaption.Name = "m_objectUriCaption";
			this.m_objectUriCaption.Size = new System.Drawing.Size(27, 16);
			this.m_objectUriCaption.TabIndex = 15;
			this.m_objectUriCaption.Text = "URI:";
			// 
			// m_channelTypeCaption
			// 
			this.m_channelTypeCaption.AutoSize = true;
			this.m_channelTypeCaption.Location = new System.Drawing.Point(8, 144);
			this.m_channelTypeCaption.Name = "m_channelTypeCaption";
			this.m_channelTypeCaption.Size = new System.Drawing.Size(78, 16);
			this.m_channelTypeCaption.TabIndex = 16;
			this.m_channelTypeCaption.Text = "Channel Type:";
			// 
			// m_warningGroupBox
			// 
			this.m_warningGroupBox.Controls.Add(this.m_warningLabel);
			this.m_warningGroupBox.Location = new System.Drawing.Point(8, 0);
			this.m_warningGroupBox.Name = "m_warningGroupBox";
			this.m_warningGroupBox.Size = new System.Drawing.Size(266, 72);
			this.m_warningGroupBox.TabIndex = 18;
			this.m_warningGroupBox.TabStop = false;
			this.m_warningGroupBox.Text = "Warning";
			// 
			// m_warningLabel
			// 
			this.m_warningLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_warningLabel.ForeColor = System.Drawing.SystemColors.ControlText;
			this.m_warningLabel.Location = new System.Drawing.Point(3, 16);
			this.m_warningLabel.Name = "m_warningLabel";
			this.m_warningLabel.Size = new System.Drawing.Size(260, 53);
			this.m_warningLabel.TabIndex = 18;
			this.m_warningLabel.Text = "Changing these settings can make Zalnotor Migration Agent work improperly. Change t" +
				"hese settings only if you are sure about what you are doing.";
			// 
			// m_versionCaption
			// 
			this.m_versionCaption.AutoSize = true;
			this.m_versionCaption.Location = new System.Drawing.Point(8, 80);
			this.m_versionCaption.Name = "m_versionCaption";
			this.m_versionCaption.Size = new System.Drawing.Size(46, 16);
			this.m_versionCaption.TabIndex = 15;
			this.m_versionCaption.Text = "Version:";
			// 
			// m_version
			// 
			this.m_version.Location = new System.Drawing.Point(88, 80);
			this.m_version.Name = "m_version";
			this.m_version.Size = new System.Drawing.Size(186, 16);
			this.m_version.TabIndex = 15;
			this.m_version.Text = "version";
			this.m_version.Click += new System.EventHandler(this.m_version_Click);
			// 
			// AdvancedSettingsForm
			// 
			this.AcceptButton = this.m_okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.m_cancelButton;
			this.ClientSize = new System.Drawing.Size(282, 198);
			this.Controls.Add(this.m_warningGroupBox);
			this.Controls.Add(this.m_channelType);
			this.Controls.Add(this.m_objectUri);
			this.Controls.Add(this.m_objectUriCaption);
			this.Controls.Add(this.m_channelTypeCaption);
			this.Controls.Add(this.m_helpButton);
			this.Controls.Add(this.m_cancelButton);
			this.Controls.Add(this.m_okButton);
			this.Controls.Add(this.m_versionCaption);
			this.Controls.Add(this.m_version);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AdvancedSettingsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Zalnotor Migration Agent  - Advanced Settings";
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.AdvancedSettings_HelpRequested);
			this.m_warningGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		void setControlsText()
		{
			Text = Translator.GetString(Translator.GUI_ADVANCED_FORM_CAPTION);
			this.m_warningGroupBox.Text = Translator.GetString(Translator.GUI_WARNING_CAPTION);
			this.m_warningLabel.Text = Translator.GetString(Translator.GUI_WARNING_TEXT);
			this.m_versionCaption.Text = Translator.GetString(Translator.GUI_VERSION_CAPTION);
			m_objectUriCaption.Text = Translator.GetString(Translator.GUI_URI_CAPTION);
			m_toolTip.SetToolTip(m_objectUri, Translator.GetString(Translator.GUI_URI_HINT));
			m_channelTypeCaption.Text = Translator.GetString(Translator.GUI_CHANNEL_CAPTION);
			m_toolTip.SetToolTip(m_channelType, Translator.GetString(Translator.GUI_CHANNEL_HINT));
			m_okButton.Text = Translator.GetString(Translator.GUI_OK_BTN);
			m_cancelButton.Text = Translator.GetString(Translator.GUI_CANCEL_BTN);
			m_helpButton.Text = Translator.GetString(Translator.GUI_HELP_BTN);
			m_toolTip.SetToolTip(m_helpButton, Translator.GetString(Translator.GUI_HELP_BTN_HINT));
			m_warningGroupBox.Text = Translator.GetString(Translator.GUI_WARNING_CAPTION);
			m_warningLabel.Text = Translator.GetString(Translator.GUI_WARNING_TEXT);
		}

		/// <summary>
		/// Each setter may replace the value with a fallback, and the corrected text is written
		/// back into its control. An empty URI raises MigratorException, which leaves the dialog
		/// open with DialogResult unset.
		/// </summary>
		private void m_okButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				string objectUri = m_objectUri.Text;
				// An empty URI throws here, before the channel type is applied or anything is
				// saved.
				m_configWorker.SetObjectUri(ref objectUri);
				m_objectUri.Text = objectUri;

				string channelType = (string)m_channelType.SelectedItem;
				// An unknown or null selection comes back as "TCP" instead of throwing.
				m_configWorker.SetChannelType(ref channelType);
				m_channelType.SelectedItem = channelType;
			
				// Save is reached only after both setters succeed. Setting DialogResult to OK then
				// closes the modal dialog.
				m_configWorker.Save();
				DialogResult = DialogResult.OK;
			}
			catch (MigratorException ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
				// Exceptions other than MigratorException are passed to Msc.HandleException rather
				// than shown in a message box.
				Msc.HandleException(ex, true, true);
			}
		}

		private void m_cancelButton_Click(object sender, System.EventArgs e)
		{
			// Assigning DialogResult is what closes the modal dialog and reports Cancel to the
			// caller.
			DialogResult = DialogResult.Cancel;
		}

		private void m_helpButton_Click(object sender, System.EventArgs e)
		{
			showHelp();
		}

		private void AdvancedSettings_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			showHelp();
			// Marking the event handled keeps F1 from also reaching the parent form.
			hlpevent.Handled = true;
		}

		private void showHelp()
		{
			try
			{
				// The page is resolved next to the executable. For example, C:\App\Agent.exe gives
				// C:\App\doc\html\pmm_agent_advanced.html.
				Help.ShowHelp(this,
							  Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),
							               @"doc\html\pmm_agent_advanced.html"));
			}
			catch (Exception ex)
			{
				// Errors here use different flags from the OK handler, so a failed help launch is
				// handled separately from a failed save.
				Msc.HandleException(ex, false, true);
			}
		}

		/// <summary>
		/// The version comes from the assembly that defines IAgent. The build part is that file's
		/// last write time in the form yyMMdd.HH, so copying or rebuilding the file changes it.
		/// </summary>
		private static string getVersion()
		{
			// The assembly is located through a type it defines, so the version and build stamp
			// come from the agent library rather than from this executable.
			string agentAssemblyPath = typeof(IAgent).Assembly.Location;
			System.Reflection.AssemblyName assemblyName =
				System.Reflection.AssemblyName.GetAssemblyName(agentAssemblyPath);

			string build = System.IO.File.GetLastWriteTime(agentAssemblyPath).ToString("yyMMdd.HH");
			return string.Format("{0} (build {1})", assemblyName.Version, build);
		}

		private void m_version_Click(object sender, System.EventArgs e)
		{
		}
	}
}
