namespace norlaLioTool
{
	partial class Office365SyncserviceTool
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			tabControl1 = new TabControl();
			tabPageConfig = new TabPage();
			label7 = new Label();
			nudTermineToTestAlvedorTerminId = new NumericUpDown();
			buttonConfigSpeichern = new Button();
			tbAlvedorTerminIdName = new TextBox();
			label5 = new Label();
			tbAlvedorTerminIdGuid = new TextBox();
			label4 = new Label();
			textBoxTestResult = new TextBox();
			buttonTestOffice = new Button();
			comboBoxTestUser = new ComboBox();
			tbAzureClientSecret = new TextBox();
			label3 = new Label();
			tbAzureTenantId = new TextBox();
			label2 = new Label();
			tbAzureClientId = new TextBox();
			label1 = new Label();
			menuStrip1 = new MenuStrip();
			configurationToolStripMenuItem = new ToolStripMenuItem();
			vonAltemSyncdienstLesenToolStripMenuItem = new ToolStripMenuItem();
			tabPageTermine = new TabPage();
			buttonLoadRemoteEventsWithoutAlvedorId = new Button();
			buttonLoadRemoteEvents = new Button();
			dataGridViewRemoteEvents = new DataGridView();
			buttonDeleteSyncstate = new Button();
			statusStrip1 = new StatusStrip();
			toolStripStatusLabel1 = new ToolStripStatusLabel();
			button3 = new Button();
			button2 = new Button();
			dataGridViewLocalEvents = new DataGridView();
			textBoxJson = new TextBox();
			button1 = new Button();
			txtEventId = new TextBox();
			comboBoxUsers = new ComboBox();
			radioButtonIcalUid = new RadioButton();
			radioButtonAlvedorId = new RadioButton();
			dataGridViewOfficeEvent = new DataGridView();
			dataGridViewAlvedorEvent = new DataGridView();
			tabPageDbMigration = new TabPage();
			buttonDelOffice365SyncterminTable = new Button();
			textBoxDbMigrationSkript = new TextBox();
			buttonMigrate = new Button();
			tabPageTerminMigration = new TabPage();
			label6 = new Label();
			dateTimePickerMigrationStart = new DateTimePicker();
			buttonAllowMigrateEvents = new Button();
			checkBoxMigrateAll = new CheckBox();
			tbMigrationProgress = new TextBox();
			comboBoxUsersMigrate = new ComboBox();
			buttonMigrateEvents = new Button();
			openFileDialogAlteConfig = new OpenFileDialog();
			tabControl1.SuspendLayout();
			tabPageConfig.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)nudTermineToTestAlvedorTerminId).BeginInit();
			menuStrip1.SuspendLayout();
			tabPageTermine.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)dataGridViewRemoteEvents).BeginInit();
			statusStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)dataGridViewLocalEvents).BeginInit();
			((System.ComponentModel.ISupportInitialize)dataGridViewOfficeEvent).BeginInit();
			((System.ComponentModel.ISupportInitialize)dataGridViewAlvedorEvent).BeginInit();
			tabPageDbMigration.SuspendLayout();
			tabPageTerminMigration.SuspendLayout();
			SuspendLayout();
			// 
			// tabControl1
			// 
			tabControl1.Controls.Add(tabPageConfig);
			tabControl1.Controls.Add(tabPageTermine);
			tabControl1.Controls.Add(tabPageDbMigration);
			tabControl1.Controls.Add(tabPageTerminMigration);
			tabControl1.Dock = DockStyle.Fill;
			tabControl1.Location = new Point(0, 0);
			tabControl1.Name = "tabControl1";
			tabControl1.SelectedIndex = 0;
			tabControl1.Size = new Size(1058, 730);
			tabControl1.TabIndex = 0;
			tabControl1.SelectedIndexChanged += tabControl1_SelectedIndexChanged;
			tabControl1.Click += tabControl1_Click;
			// 
			// tabPageConfig
			// 
			tabPageConfig.Controls.Add(label7);
			tabPageConfig.Controls.Add(nudTermineToTestAlvedorTerminId);
			tabPageConfig.Controls.Add(buttonConfigSpeichern);
			tabPageConfig.Controls.Add(tbAlvedorTerminIdName);
			tabPageConfig.Controls.Add(label5);
			tabPageConfig.Controls.Add(tbAlvedorTerminIdGuid);
			tabPageConfig.Controls.Add(label4);
			tabPageConfig.Controls.Add(textBoxTestResult);
			tabPageConfig.Controls.Add(buttonTestOffice);
			tabPageConfig.Controls.Add(comboBoxTestUser);
			tabPageConfig.Controls.Add(tbAzureClientSecret);
			tabPageConfig.Controls.Add(label3);
			tabPageConfig.Controls.Add(tbAzureTenantId);
			tabPageConfig.Controls.Add(label2);
			tabPageConfig.Controls.Add(tbAzureClientId);
			tabPageConfig.Controls.Add(label1);
			tabPageConfig.Controls.Add(menuStrip1);
			tabPageConfig.Location = new Point(4, 24);
			tabPageConfig.Name = "tabPageConfig";
			tabPageConfig.Padding = new Padding(3, 3, 3, 3);
			tabPageConfig.Size = new Size(1050, 702);
			tabPageConfig.TabIndex = 1;
			tabPageConfig.Text = "Konfiguration";
			tabPageConfig.UseVisualStyleBackColor = true;
			// 
			// label7
			// 
			label7.AutoSize = true;
			label7.Location = new Point(441, 258);
			label7.Name = "label7";
			label7.Size = new Size(164, 15);
			label7.TabIndex = 19;
			label7.Text = "Termine für AlvedorTerminId-Test";
			// 
			// nudTermineToTestAlvedorTerminId
			// 
			nudTermineToTestAlvedorTerminId.Location = new Point(374, 254);
			nudTermineToTestAlvedorTerminId.Name = "nudTermineToTestAlvedorTerminId";
			nudTermineToTestAlvedorTerminId.Size = new Size(61, 23);
			nudTermineToTestAlvedorTerminId.TabIndex = 18;
			nudTermineToTestAlvedorTerminId.Value = new decimal(new int[] { 10, 0, 0, 0 });
			// 
			// buttonConfigSpeichern
			// 
			buttonConfigSpeichern.Location = new Point(116, 199);
			buttonConfigSpeichern.Name = "buttonConfigSpeichern";
			buttonConfigSpeichern.Size = new Size(148, 31);
			buttonConfigSpeichern.TabIndex = 17;
			buttonConfigSpeichern.Text = "Speichern";
			buttonConfigSpeichern.UseVisualStyleBackColor = true;
			buttonConfigSpeichern.Click += buttonConfigSpeichern_Click;
			// 
			// tbAlvedorTerminIdName
			// 
			tbAlvedorTerminIdName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			tbAlvedorTerminIdName.Enabled = false;
			tbAlvedorTerminIdName.Location = new Point(116, 157);
			tbAlvedorTerminIdName.Name = "tbAlvedorTerminIdName";
			tbAlvedorTerminIdName.Size = new Size(877, 23);
			tbAlvedorTerminIdName.TabIndex = 16;
			// 
			// label5
			// 
			label5.AutoSize = true;
			label5.Location = new Point(3, 162);
			label5.Name = "label5";
			label5.Size = new Size(108, 15);
			label5.TabIndex = 15;
			label5.Text = "AlvedorTerminIdName";
			// 
			// tbAlvedorTerminIdGuid
			// 
			tbAlvedorTerminIdGuid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			tbAlvedorTerminIdGuid.Enabled = false;
			tbAlvedorTerminIdGuid.Location = new Point(116, 128);
			tbAlvedorTerminIdGuid.Name = "tbAlvedorTerminIdGuid";
			tbAlvedorTerminIdGuid.Size = new Size(877, 23);
			tbAlvedorTerminIdGuid.TabIndex = 14;
			// 
			// label4
			// 
			label4.AutoSize = true;
			label4.Location = new Point(10, 133);
			label4.Name = "label4";
			label4.Size = new Size(32, 15);
			label4.TabIndex = 13;
			label4.Text = "Guid";
			// 
			// textBoxTestResult
			// 
			textBoxTestResult.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			textBoxTestResult.Location = new Point(8, 300);
			textBoxTestResult.Multiline = true;
			textBoxTestResult.Name = "textBoxTestResult";
			textBoxTestResult.ReadOnly = true;
			textBoxTestResult.ScrollBars = ScrollBars.Both;
			textBoxTestResult.Size = new Size(1038, 398);
			textBoxTestResult.TabIndex = 12;
			// 
			// buttonTestOffice
			// 
			buttonTestOffice.Location = new Point(137, 254);
			buttonTestOffice.Name = "buttonTestOffice";
			buttonTestOffice.Size = new Size(192, 23);
			buttonTestOffice.TabIndex = 11;
			buttonTestOffice.Text = "Teste Office 365 Schnittstelle";
			buttonTestOffice.UseVisualStyleBackColor = true;
			buttonTestOffice.Click += buttonTestOffice_Click;
			// 
			// comboBoxTestUser
			// 
			comboBoxTestUser.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxTestUser.FormattingEnabled = true;
			comboBoxTestUser.Location = new Point(10, 254);
			comboBoxTestUser.Name = "comboBoxTestUser";
			comboBoxTestUser.Size = new Size(121, 23);
			comboBoxTestUser.TabIndex = 9;
			// 
			// tbAzureClientSecret
			// 
			tbAzureClientSecret.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			tbAzureClientSecret.Location = new Point(116, 99);
			tbAzureClientSecret.Name = "tbAzureClientSecret";
			tbAzureClientSecret.Size = new Size(877, 23);
			tbAzureClientSecret.TabIndex = 5;
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Location = new Point(11, 104);
			label3.Name = "label3";
			label3.Size = new Size(100, 15);
			label3.TabIndex = 4;
			label3.Text = "AzureClientSecret";
			// 
			// tbAzureTenantId
			// 
			tbAzureTenantId.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			tbAzureTenantId.Location = new Point(116, 70);
			tbAzureTenantId.Name = "tbAzureTenantId";
			tbAzureTenantId.Size = new Size(877, 23);
			tbAzureTenantId.TabIndex = 3;
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new Point(29, 75);
			label2.Name = "label2";
			label2.Size = new Size(82, 15);
			label2.TabIndex = 2;
			label2.Text = "AzureTenantId";
			// 
			// tbAzureClientId
			// 
			tbAzureClientId.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			tbAzureClientId.Location = new Point(116, 41);
			tbAzureClientId.Name = "tbAzureClientId";
			tbAzureClientId.Size = new Size(877, 23);
			tbAzureClientId.TabIndex = 1;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new Point(33, 46);
			label1.Name = "label1";
			label1.Size = new Size(78, 15);
			label1.TabIndex = 0;
			label1.Text = "AzureClientId";
			// 
			// menuStrip1
			// 
			menuStrip1.ImageScalingSize = new Size(20, 20);
			menuStrip1.Items.AddRange(new ToolStripItem[] { configurationToolStripMenuItem });
			menuStrip1.Location = new Point(3, 3);
			menuStrip1.Name = "menuStrip1";
			menuStrip1.Size = new Size(1044, 24);
			menuStrip1.TabIndex = 8;
			menuStrip1.Text = "menuStrip1";
			// 
			// configurationToolStripMenuItem
			// 
			configurationToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { vonAltemSyncdienstLesenToolStripMenuItem });
			configurationToolStripMenuItem.Name = "configurationToolStripMenuItem";
			configurationToolStripMenuItem.Size = new Size(92, 20);
			configurationToolStripMenuItem.Text = "Konfiguration";
			// 
			// vonAltemSyncdienstLesenToolStripMenuItem
			// 
			vonAltemSyncdienstLesenToolStripMenuItem.Name = "vonAltemSyncdienstLesenToolStripMenuItem";
			vonAltemSyncdienstLesenToolStripMenuItem.Size = new Size(220, 22);
			vonAltemSyncdienstLesenToolStripMenuItem.Text = "Von altem Syncdienst Lesen";
			vonAltemSyncdienstLesenToolStripMenuItem.Click += vonAltemSyncdienstLesenToolStripMenuItem_Click;
			// 
			// tabPageTermine
			// 
			tabPageTermine.Controls.Add(buttonLoadRemoteEventsWithoutAlvedorId);
			tabPageTermine.Controls.Add(buttonLoadRemoteEvents);
			tabPageTermine.Controls.Add(dataGridViewRemoteEvents);
			tabPageTermine.Controls.Add(buttonDeleteSyncstate);
			tabPageTermine.Controls.Add(statusStrip1);
			tabPageTermine.Controls.Add(button3);
			tabPageTermine.Controls.Add(button2);
			tabPageTermine.Controls.Add(dataGridViewLocalEvents);
			tabPageTermine.Controls.Add(textBoxJson);
			tabPageTermine.Controls.Add(button1);
			tabPageTermine.Controls.Add(txtEventId);
			tabPageTermine.Controls.Add(comboBoxUsers);
			tabPageTermine.Controls.Add(radioButtonIcalUid);
			tabPageTermine.Controls.Add(radioButtonAlvedorId);
			tabPageTermine.Controls.Add(dataGridViewOfficeEvent);
			tabPageTermine.Controls.Add(dataGridViewAlvedorEvent);
			tabPageTermine.Location = new Point(4, 24);
			tabPageTermine.Name = "tabPageTermine";
			tabPageTermine.Padding = new Padding(3, 3, 3, 3);
			tabPageTermine.Size = new Size(1050, 702);
			tabPageTermine.TabIndex = 0;
			tabPageTermine.Text = "Termine";
			tabPageTermine.UseVisualStyleBackColor = true;
			// 
			// buttonLoadRemoteEventsWithoutAlvedorId
			// 
			buttonLoadRemoteEventsWithoutAlvedorId.Location = new Point(383, 35);
			buttonLoadRemoteEventsWithoutAlvedorId.Name = "buttonLoadRemoteEventsWithoutAlvedorId";
			buttonLoadRemoteEventsWithoutAlvedorId.Size = new Size(274, 23);
			buttonLoadRemoteEventsWithoutAlvedorId.TabIndex = 15;
			buttonLoadRemoteEventsWithoutAlvedorId.Text = "Lade alle Remote Termine ohne AlvedorTerminId";
			buttonLoadRemoteEventsWithoutAlvedorId.UseVisualStyleBackColor = true;
			buttonLoadRemoteEventsWithoutAlvedorId.Click += buttonLoadRemoteEventsWithoutAlvedorId_Click;
			// 
			// buttonLoadRemoteEvents
			// 
			buttonLoadRemoteEvents.Location = new Point(869, 6);
			buttonLoadRemoteEvents.Name = "buttonLoadRemoteEvents";
			buttonLoadRemoteEvents.Size = new Size(175, 23);
			buttonLoadRemoteEvents.TabIndex = 14;
			buttonLoadRemoteEvents.Text = "Lade alle Remote Termine";
			buttonLoadRemoteEvents.UseVisualStyleBackColor = true;
			buttonLoadRemoteEvents.Click += buttonLoadRemoteEvents_Click;
			// 
			// dataGridViewRemoteEvents
			// 
			dataGridViewRemoteEvents.AllowUserToAddRows = false;
			dataGridViewRemoteEvents.AllowUserToDeleteRows = false;
			dataGridViewRemoteEvents.AllowUserToOrderColumns = true;
			dataGridViewRemoteEvents.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			dataGridViewRemoteEvents.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridViewRemoteEvents.Location = new Point(6, 190);
			dataGridViewRemoteEvents.Name = "dataGridViewRemoteEvents";
			dataGridViewRemoteEvents.ReadOnly = true;
			dataGridViewRemoteEvents.RowHeadersWidth = 51;
			dataGridViewRemoteEvents.SelectionMode = DataGridViewSelectionMode.CellSelect;
			dataGridViewRemoteEvents.Size = new Size(1036, 147);
			dataGridViewRemoteEvents.TabIndex = 13;
			dataGridViewRemoteEvents.SelectionChanged += dataGridViewRemoteEvents_SelectionChanged;
			// 
			// buttonDeleteSyncstate
			// 
			buttonDeleteSyncstate.Location = new Point(251, 34);
			buttonDeleteSyncstate.Name = "buttonDeleteSyncstate";
			buttonDeleteSyncstate.Size = new Size(126, 23);
			buttonDeleteSyncstate.TabIndex = 12;
			buttonDeleteSyncstate.Text = "Lösche Syncstate";
			buttonDeleteSyncstate.UseVisualStyleBackColor = true;
			buttonDeleteSyncstate.Click += buttonDeleteSyncstate_Click;
			// 
			// statusStrip1
			// 
			statusStrip1.ImageScalingSize = new Size(20, 20);
			statusStrip1.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel1 });
			statusStrip1.Location = new Point(3, 677);
			statusStrip1.Name = "statusStrip1";
			statusStrip1.Size = new Size(1044, 22);
			statusStrip1.TabIndex = 11;
			statusStrip1.Text = "statusStrip1";
			// 
			// toolStripStatusLabel1
			// 
			toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			toolStripStatusLabel1.Size = new Size(0, 17);
			// 
			// button3
			// 
			button3.Location = new Point(869, 34);
			button3.Name = "button3";
			button3.Size = new Size(175, 23);
			button3.TabIndex = 10;
			button3.Text = "Lösche Alle Termine In ixvilin";
			button3.UseVisualStyleBackColor = true;
			button3.Click += button3_Click;
			// 
			// button2
			// 
			button2.Location = new Point(663, 35);
			button2.Name = "button2";
			button2.Size = new Size(200, 23);
			button2.TabIndex = 9;
			button2.Text = "Lösche Alle Termine In Office365";
			button2.UseVisualStyleBackColor = true;
			button2.Click += button2_Click;
			// 
			// dataGridViewLocalEvents
			// 
			dataGridViewLocalEvents.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			dataGridViewLocalEvents.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridViewLocalEvents.Location = new Point(6, 72);
			dataGridViewLocalEvents.MultiSelect = false;
			dataGridViewLocalEvents.Name = "dataGridViewLocalEvents";
			dataGridViewLocalEvents.ReadOnly = true;
			dataGridViewLocalEvents.RowHeadersWidth = 51;
			dataGridViewLocalEvents.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			dataGridViewLocalEvents.Size = new Size(1036, 112);
			dataGridViewLocalEvents.TabIndex = 8;
			dataGridViewLocalEvents.SelectionChanged += dataGridViewEvents_SelectionChanged;
			// 
			// textBoxJson
			// 
			textBoxJson.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			textBoxJson.Location = new Point(6, 519);
			textBoxJson.Multiline = true;
			textBoxJson.Name = "textBoxJson";
			textBoxJson.ReadOnly = true;
			textBoxJson.ScrollBars = ScrollBars.Both;
			textBoxJson.Size = new Size(1036, 155);
			textBoxJson.TabIndex = 7;
			// 
			// button1
			// 
			button1.Location = new Point(776, 6);
			button1.Name = "button1";
			button1.Size = new Size(87, 23);
			button1.TabIndex = 6;
			button1.Text = "Lade Termin";
			button1.UseVisualStyleBackColor = true;
			button1.Click += button1_Click;
			// 
			// txtEventId
			// 
			txtEventId.Location = new Point(124, 6);
			txtEventId.Name = "txtEventId";
			txtEventId.Size = new Size(646, 23);
			txtEventId.TabIndex = 5;
			txtEventId.TextChanged += txtEventId_TextChanged;
			// 
			// comboBoxUsers
			// 
			comboBoxUsers.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxUsers.FormattingEnabled = true;
			comboBoxUsers.Location = new Point(124, 35);
			comboBoxUsers.Name = "comboBoxUsers";
			comboBoxUsers.Size = new Size(121, 23);
			comboBoxUsers.TabIndex = 4;
			// 
			// radioButtonIcalUid
			// 
			radioButtonIcalUid.AutoSize = true;
			radioButtonIcalUid.Location = new Point(7, 30);
			radioButtonIcalUid.Name = "radioButtonIcalUid";
			radioButtonIcalUid.Size = new Size(105, 19);
			radioButtonIcalUid.TabIndex = 3;
			radioButtonIcalUid.TabStop = true;
			radioButtonIcalUid.Text = "RemoteEventId";
			radioButtonIcalUid.UseVisualStyleBackColor = true;
			// 
			// radioButtonAlvedorId
			// 
			radioButtonAlvedorId.AutoSize = true;
			radioButtonAlvedorId.Location = new Point(7, 6);
			radioButtonAlvedorId.Name = "radioButtonAlvedorId";
			radioButtonAlvedorId.Size = new Size(100, 19);
			radioButtonAlvedorId.TabIndex = 2;
			radioButtonAlvedorId.TabStop = true;
			radioButtonAlvedorId.Text = "Alvedor Termin Id";
			radioButtonAlvedorId.UseVisualStyleBackColor = true;
			// 
			// dataGridViewOfficeEvent
			// 
			dataGridViewOfficeEvent.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			dataGridViewOfficeEvent.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridViewOfficeEvent.Location = new Point(8, 429);
			dataGridViewOfficeEvent.Name = "dataGridViewOfficeEvent";
			dataGridViewOfficeEvent.RowHeadersWidth = 51;
			dataGridViewOfficeEvent.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			dataGridViewOfficeEvent.Size = new Size(1036, 84);
			dataGridViewOfficeEvent.TabIndex = 1;
			dataGridViewOfficeEvent.SelectionChanged += dataGridViewOfficeEvent_SelectionChanged;
			// 
			// dataGridViewAlvedorEvent
			// 
			dataGridViewAlvedorEvent.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			dataGridViewAlvedorEvent.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridViewAlvedorEvent.Location = new Point(6, 339);
			dataGridViewAlvedorEvent.Name = "dataGridViewAlvedorEvent";
			dataGridViewAlvedorEvent.RowHeadersWidth = 51;
			dataGridViewAlvedorEvent.Size = new Size(1036, 84);
			dataGridViewAlvedorEvent.TabIndex = 0;
			// 
			// tabPageDbMigration
			// 
			tabPageDbMigration.Controls.Add(buttonDelOffice365SyncterminTable);
			tabPageDbMigration.Controls.Add(textBoxDbMigrationSkript);
			tabPageDbMigration.Controls.Add(buttonMigrate);
			tabPageDbMigration.Location = new Point(4, 24);
			tabPageDbMigration.Name = "tabPageDbMigration";
			tabPageDbMigration.Size = new Size(1050, 702);
			tabPageDbMigration.TabIndex = 2;
			tabPageDbMigration.Text = "Datenbank Anpassung";
			tabPageDbMigration.UseVisualStyleBackColor = true;
			// 
			// buttonDelOffice365SyncterminTable
			// 
			buttonDelOffice365SyncterminTable.Location = new Point(597, 15);
			buttonDelOffice365SyncterminTable.Name = "buttonDelOffice365SyncterminTable";
			buttonDelOffice365SyncterminTable.Size = new Size(164, 62);
			buttonDelOffice365SyncterminTable.TabIndex = 9;
			buttonDelOffice365SyncterminTable.Text = "Lösche Office365Synctermine Tabelle";
			buttonDelOffice365SyncterminTable.UseVisualStyleBackColor = true;
			buttonDelOffice365SyncterminTable.Click += buttonDelOffice365SyncterminTable_Click;
			// 
			// textBoxDbMigrationSkript
			// 
			textBoxDbMigrationSkript.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			textBoxDbMigrationSkript.Location = new Point(3, 3);
			textBoxDbMigrationSkript.Multiline = true;
			textBoxDbMigrationSkript.Name = "textBoxDbMigrationSkript";
			textBoxDbMigrationSkript.ReadOnly = true;
			textBoxDbMigrationSkript.ScrollBars = ScrollBars.Both;
			textBoxDbMigrationSkript.Size = new Size(444, 748);
			textBoxDbMigrationSkript.TabIndex = 8;
			// 
			// buttonMigrate
			// 
			buttonMigrate.Location = new Point(474, 15);
			buttonMigrate.Name = "buttonMigrate";
			buttonMigrate.Size = new Size(117, 62);
			buttonMigrate.TabIndex = 7;
			buttonMigrate.Text = "Migriere Datenbank";
			buttonMigrate.UseVisualStyleBackColor = true;
			buttonMigrate.Click += buttonMigrate_Click;
			// 
			// tabPageTerminMigration
			// 
			tabPageTerminMigration.Controls.Add(label6);
			tabPageTerminMigration.Controls.Add(dateTimePickerMigrationStart);
			tabPageTerminMigration.Controls.Add(buttonAllowMigrateEvents);
			tabPageTerminMigration.Controls.Add(checkBoxMigrateAll);
			tabPageTerminMigration.Controls.Add(tbMigrationProgress);
			tabPageTerminMigration.Controls.Add(comboBoxUsersMigrate);
			tabPageTerminMigration.Controls.Add(buttonMigrateEvents);
			tabPageTerminMigration.Location = new Point(4, 24);
			tabPageTerminMigration.Name = "tabPageTerminMigration";
			tabPageTerminMigration.Padding = new Padding(3, 3, 3, 3);
			tabPageTerminMigration.Size = new Size(1050, 702);
			tabPageTerminMigration.TabIndex = 3;
			tabPageTerminMigration.Text = "EventMigration";
			tabPageTerminMigration.UseVisualStyleBackColor = true;
			// 
			// label6
			// 
			label6.AutoSize = true;
			label6.Location = new Point(200, 11);
			label6.Name = "label6";
			label6.Size = new Size(65, 15);
			label6.TabIndex = 14;
			label6.Text = "Termine ab";
			// 
			// dateTimePickerMigrationStart
			// 
			dateTimePickerMigrationStart.CustomFormat = "MMMMMMMMMMMMM yyyy";
			dateTimePickerMigrationStart.Format = DateTimePickerFormat.Custom;
			dateTimePickerMigrationStart.Location = new Point(268, 7);
			dateTimePickerMigrationStart.Name = "dateTimePickerMigrationStart";
			dateTimePickerMigrationStart.Size = new Size(139, 23);
			dateTimePickerMigrationStart.TabIndex = 13;
			// 
			// buttonAllowMigrateEvents
			// 
			buttonAllowMigrateEvents.Location = new Point(586, 7);
			buttonAllowMigrateEvents.Name = "buttonAllowMigrateEvents";
			buttonAllowMigrateEvents.Size = new Size(174, 23);
			buttonAllowMigrateEvents.TabIndex = 12;
			buttonAllowMigrateEvents.Text = "Erlaube erneutes Migrieren";
			buttonAllowMigrateEvents.UseVisualStyleBackColor = true;
			buttonAllowMigrateEvents.Click += buttonAllowMigrateEvents_Click;
			// 
			// checkBoxMigrateAll
			// 
			checkBoxMigrateAll.AutoSize = true;
			checkBoxMigrateAll.Location = new Point(130, 9);
			checkBoxMigrateAll.Name = "checkBoxMigrateAll";
			checkBoxMigrateAll.Size = new Size(46, 19);
			checkBoxMigrateAll.TabIndex = 11;
			checkBoxMigrateAll.Text = "Alle";
			checkBoxMigrateAll.UseVisualStyleBackColor = true;
			checkBoxMigrateAll.CheckedChanged += checkBoxMigrateAll_CheckedChanged;
			// 
			// tbMigrationProgress
			// 
			tbMigrationProgress.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			tbMigrationProgress.Location = new Point(6, 35);
			tbMigrationProgress.Multiline = true;
			tbMigrationProgress.Name = "tbMigrationProgress";
			tbMigrationProgress.ReadOnly = true;
			tbMigrationProgress.ScrollBars = ScrollBars.Both;
			tbMigrationProgress.Size = new Size(1036, 663);
			tbMigrationProgress.TabIndex = 10;
			// 
			// comboBoxUsersMigrate
			// 
			comboBoxUsersMigrate.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxUsersMigrate.FormattingEnabled = true;
			comboBoxUsersMigrate.Location = new Point(6, 7);
			comboBoxUsersMigrate.Name = "comboBoxUsersMigrate";
			comboBoxUsersMigrate.Size = new Size(121, 23);
			comboBoxUsersMigrate.TabIndex = 9;
			// 
			// buttonMigrateEvents
			// 
			buttonMigrateEvents.Location = new Point(411, 7);
			buttonMigrateEvents.Name = "buttonMigrateEvents";
			buttonMigrateEvents.Size = new Size(131, 23);
			buttonMigrateEvents.TabIndex = 8;
			buttonMigrateEvents.Text = "Migriere Termine";
			buttonMigrateEvents.UseVisualStyleBackColor = true;
			buttonMigrateEvents.Click += buttonMigrateEvents_Click;
			// 
			// openFileDialogAlteConfig
			// 
			openFileDialogAlteConfig.FileName = "openFileDialog1";
			openFileDialogAlteConfig.Filter = "Sync Config|*sync.exe.config|Alle Dateien|*.*";
			// 
			// Office365SyncserviceTool
			// 
			AutoScaleDimensions = new SizeF(7F, 15F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(1058, 730);
			Controls.Add(tabControl1);
			MainMenuStrip = menuStrip1;
			Name = "Office365SyncserviceTool";
			Text = "ALVEDOR Office365 Syncservice Tool";
			Load += Office365SyncserviceTool_Load;
			Shown += Office365SyncserviceTool_Shown;
			tabControl1.ResumeLayout(false);
			tabPageConfig.ResumeLayout(false);
			tabPageConfig.PerformLayout();
			((System.ComponentModel.ISupportInitialize)nudTermineToTestAlvedorTerminId).EndInit();
			menuStrip1.ResumeLayout(false);
			menuStrip1.PerformLayout();
			tabPageTermine.ResumeLayout(false);
			tabPageTermine.PerformLayout();
			((System.ComponentModel.ISupportInitialize)dataGridViewRemoteEvents).EndInit();
			statusStrip1.ResumeLayout(false);
			statusStrip1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)dataGridViewLocalEvents).EndInit();
			((System.ComponentModel.ISupportInitialize)dataGridViewOfficeEvent).EndInit();
			((System.ComponentModel.ISupportInitialize)dataGridViewAlvedorEvent).EndInit();
			tabPageDbMigration.ResumeLayout(false);
			tabPageDbMigration.PerformLayout();
			tabPageTerminMigration.ResumeLayout(false);
			tabPageTerminMigration.PerformLayout();
			ResumeLayout(false);
		}

		private TabControl tabControl1;
		private TabPage tabPageTermine;
		private Button button1;
		private TextBox txtEventId;
		private ComboBox comboBoxUsers;
		private RadioButton radioButtonIcalUid;
		private RadioButton radioButtonAlvedorId;
		private DataGridView dataGridViewOfficeEvent;
		private DataGridView dataGridViewAlvedorEvent;
		private TextBox textBoxJson;
		private DataGridView dataGridViewLocalEvents;
		private TabPage tabPageConfig;
		private TextBox tbAzureClientSecret;
		private Label label3;
		private TextBox tbAzureTenantId;
		private Label label2;
		private TextBox tbAzureClientId;
		private Label label1;
		private MenuStrip menuStrip1;
		private ToolStripMenuItem configurationToolStripMenuItem;
		private ToolStripMenuItem vonAltemSyncdienstLesenToolStripMenuItem;
		private OpenFileDialog openFileDialogAlteConfig;
		private Button button2;
		private Button button3;
		private StatusStrip statusStrip1;
		private ToolStripStatusLabel toolStripStatusLabel1;
		private TabPage tabPageDbMigration;
		private Button buttonDelOffice365SyncterminTable;
		private TextBox textBoxDbMigrationSkript;
		private Button buttonMigrate;
		private Button buttonTestOffice;
		private ComboBox comboBoxTestUser;
		private TextBox textBoxTestResult;
		private Button buttonDeleteSyncstate;
		private DataGridView dataGridViewRemoteEvents;
		private Button buttonLoadRemoteEvents;
		private TextBox tbAlvedorTerminIdName;
		private Label label5;
		private TextBox tbAlvedorTerminIdGuid;
		private Label label4;
		private Button buttonConfigSpeichern;
		private TabPage tabPageTerminMigration;
		private Button buttonMigrateEvents;
		private ComboBox comboBoxUsersMigrate;
		private TextBox tbMigrationProgress;
		private CheckBox checkBoxMigrateAll;
		private Button buttonAllowMigrateEvents;
		private Button buttonLoadRemoteEventsWithoutAlvedorId;
		private Label label6;
		private DateTimePicker dateTimePickerMigrationStart;
		private Label label7;
		private NumericUpDown nudTermineToTestAlvedorTerminId;
	}
}
