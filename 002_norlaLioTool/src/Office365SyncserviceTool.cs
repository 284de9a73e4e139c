/*
 * Windows Forms tool for setting up and checking the sync between the local appointment database
 * and Office 365 calendars through Microsoft Graph. Load builds the dependency-injection container
 * from appsettings.json, loads the sync users once into _users and binds them to three combo
 * boxes. Every handler after that resolves its services from the shared _serviceprovider.
 * tabControl1_SelectedIndexChanged acts as the central dispatcher: it connects to Graph, rebuilds
 * the container, fills the config fields or shows the migration script, depending on the tab. The
 * Termine and database tabs start disabled and open only through the right-click unlock dialog or
 * when a debugger is attached.
 */
using ralleMex.Models;
using norlaLio.ixvilin;
using norlaLio.ixvilin.Contracts;
using norlaLio.Config;
using norlaLio.Config.Contracts;
using norlaLio.Mapper;
using norlaLio.Mapper.Contracts;
using norlaLio.Migration;
using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.Helper;
using norlaLio.Services.LocalDbServices;
using norlaLio.Services.LocalDbServices.Appointmentservices;
using norlaLio.Services.Office365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Diagnostics;
using System.IO;
using static Microsoft.Graph.Models.DateTimeTimeZoneExtensions;

namespace norlaLioTool
{
	public partial class Office365SyncserviceTool : Form
	{
		/// <summary>
		/// Adds the computed payload hash to a Graph event, so the Office event grid, which
		/// generates columns from properties, shows the hash as an extra column beside the event
		/// fields.
		/// </summary>
		private class RemoteEventData : DtoExtendetGraphEvent
		{
			public int PayloadHash { get; set; }
			public RemoteEventData(Microsoft.Graph.Models.Event ev) : base(ev)
			{
			}
		}

		/// <summary>
		/// Runs before Load, so no service provider exists yet, and nothing here may resolve a
		/// service.
		/// </summary>
		public Office365SyncserviceTool()
		{
			InitializeComponent();
			tabPageDbMigration.Enabled = false;
			tabPageTermine.Enabled = false;
			// Value is set before the bounds, and one month back lies inside the range of one year
			// back to one month ahead, so neither bound moves it. Entering the migration tab later
			// lowers MaxDate again.
			dateTimePickerMigrationStart.Value = DateTime.Now.AddMonths(-1);
			dateTimePickerMigrationStart.MinDate = DateTime.Now.AddYears(-1);
			dateTimePickerMigrationStart.MaxDate = DateTime.Now.AddMonths(1);
		}

		/// <summary>
		/// Filled once in Load. The same list instance serves as DataSource for all three user
		/// combos, and the Alle options of the migration tab pass it whole.
		/// </summary>
		private List<DtoTerminSyncUser> _users = new();

		/// <summary>
		/// Null until Load calls CreateServiceProvider. It is replaced each time the Termine tab is
		/// entered, so no handler should keep a service across such a switch.
		/// </summary>
		private ServiceProvider _serviceprovider = null;

		/// <summary>
		/// Loads one event from both sides: the Graph event goes into the Office grid with its
		/// payload hash, and the matching local sync rows go into the Alvedor grid. The radio
		/// buttons decide whether txtEventId holds a remote event id or a local appointment number.
		/// </summary>
		private async void button1_Click(object sender, EventArgs e)
		{
			dataGridViewAlvedorEvent.AutoSize = true;
			dataGridViewOfficeEvent.AutoSize = true;
			DtoTerminSyncUser user = comboBoxUsers.SelectedItem as DtoTerminSyncUser;
			Cursor = Cursors.WaitCursor;
			try
			{
				// ConfigureAwait(true) returns each continuation to the UI thread, so the grids
				// can be set after the await. The using statement disposes the Graph client when
				// the method leaves.
				using var graphClient = await _serviceprovider.GetRequiredService<IMicrosoftGraphConnector>().ConnectAsync().ConfigureAwait(true);
				var ctx = _serviceprovider.GetRequiredService<ITerminContext>();
				Microsoft.Graph.Models.Event? remoteEvent;
				List<norlaLio.Models.Entities.Office365SyncTermine> localEvents;
				if (radioButtonIcalUid.Checked)
				{
					// Remote-id mode: the text goes straight to Graph, and the local rows are
					// matched on the same RemoteEventId string.
					remoteEvent = await ReadEventExpandedAsync(graphClient, user.eMailAddress, txtEventId.Text).ConfigureAwait(true);
					localEvents = await ctx.Office365SyncTermine.Where(x => x.RemoteEventId == txtEventId.Text).AsNoTracking().ToListAsync().ConfigureAwait(true);
					dataGridViewAlvedorEvent.DataSource = localEvents;
				}
				else
				{
					// Local-id mode: the text must parse as an int, so non-numeric input throws
					// inside the query and ends in the catch's message box. This query returns the
					// rows of every user of that appointment.
					localEvents = await ctx.Office365SyncTermine.Where(x => x.AlvedorTerminId == Convert.ToInt32(txtEventId.Text)).AsNoTracking().ToListAsync().ConfigureAwait(true);
					// Only the row of the selected user supplies the remote id. Example:
					// appointment 42 synced for PersNr 7 and PersNr 9, user 9 selected, so the
					// remote id comes from the row with Benutzer 9.
					var remoteId = localEvents.FirstOrDefault(x => x.Benutzer == user.MontStrgPersPersNrEntry)?.RemoteEventId;
					remoteEvent = await ReadEventExpandedAsync(graphClient, user.eMailAddress, remoteId).ConfigureAwait(true);
				}

				if (remoteEvent == null)
				{
					// This early return skips the cursor reset at the end of the method, so the
					// cursor is reset here as well.
					MessageBox.Show("Event not found", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					Cursor = Cursors.Arrow;
					return;
				}

				// The hash is computed on a plain DtoExtendetGraphEvent built from the same Graph
				// event and then copied into the display subclass.
				var payloadHash = new DtoExtendetGraphEvent(remoteEvent).GetPayloadHashCode();
				dataGridViewOfficeEvent.DataSource = new List<RemoteEventData>()
				{
					new RemoteEventData(remoteEvent)
					{
						PayloadHash = payloadHash
					}
				};
				dataGridViewAlvedorEvent.DataSource = localEvents;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Fetches one event with the standard field selection plus singleValueExtendedProperties,
		/// so the expanded extended property comes back in the result. Without that extra select
		/// entry the expanded property would be missing from the selected fields.
		/// </summary>
		private async Task<Microsoft.Graph.Models.Event> ReadEventExpandedAsync(Microsoft.Graph.GraphServiceClient graphClient, string email, string remoteEventId)
		{
			var extendedParameters = QueryParameterConstant.Parameters.ToList();
			extendedParameters.Add("singleValueExtendedProperties");
			// The raw id is escaped by EventIdConverter before it becomes part of the request
			// path.
			return await graphClient.Users[email].Events[EventIdConverter.GetEscapedEventId(remoteEventId)].GetAsync(requestConfiguration =>
			{
				requestConfiguration.QueryParameters.Select = extendedParameters.ToArray();
				// The filter keeps only the one extended property whose id string is given here;
				// the string is passed exactly as written.
				requestConfiguration.QueryParameters.Expand = new[] { "singleValueExtendedProperties($filter=id eq 'Integer {11000e07-b51b-40d6-af21-caa85edab1d0} Id 0x27')" };
			}).ConfigureAwait(true);
		}

		/// <summary>
		/// Shows the selected Graph event as indented JSON. A serialization error is written into
		/// the same text box instead of being shown in a dialog.
		/// </summary>
		private void dataGridViewOfficeEvent_SelectionChanged(object sender, EventArgs e)
		{
			try
			{
				if (dataGridViewOfficeEvent.SelectedRows.Count < 1)
				{
					return;
				}
				// RemoteEventData derives from DtoExtendetGraphEvent, so rows bound by
				// button1_Click pass this cast.
				var ev = dataGridViewOfficeEvent.SelectedRows[0].DataBoundItem as DtoExtendetGraphEvent;
				if (ev == null)
				{
					return;
				}
				textBoxJson.Text = JsonConvert.SerializeObject(ev, Formatting.Indented);
			}
			catch (Exception ex)
			{
				textBoxJson.Text = ex.Message;
			}
		}
		/// <summary>
		/// Copying the local appointment number into txtEventId also fires txtEventId_TextChanged,
		/// which enables the load button. Checking the local-id radio button makes the next load
		/// parse the text as a number.
		/// </summary>
		private void dataGridViewEvents_SelectionChanged(object sender, EventArgs e)
		{
			try
			{
				if (dataGridViewLocalEvents.SelectedRows.Count < 1)
				{
					return;
				}
				var ev = dataGridViewLocalEvents.SelectedRows[0].DataBoundItem as ralleMex.Models.MontStrgTermine;
				if (ev == null)
				{
					return;
				}
				txtEventId.Text = ev.TerminId.ToString();
				radioButtonAlvedorId.Checked = true;
			}
			catch (Exception ex)
			{
				textBoxJson.Text = ex.Message;
			}
		}
		/// <summary>
		/// Lists the selected user's local appointments, but only while the Termine tab is active.
		/// Load, the tab switch and the unlock dialog also call it directly, without awaiting it.
		/// </summary>
		private async void comboBoxUsers_SelectedIndexChanged(object sender, EventArgs e)
		{
			Cursor = Cursors.WaitCursor;
			try
			{
				ITerminContext ctx = _serviceprovider.GetRequiredService<ITerminContext>();
				if (tabControl1.SelectedTab == tabPageTermine)
				{
					var selectedItem = comboBoxUsers.SelectedItem;
					if (selectedItem is DtoTerminSyncUser user)
					{
						// Starts from the participant rows of the user's PersNr, drops rows
						// without an appointment, projects to the appointment and sorts by start
						// time. AsNoTracking keeps these display rows out of the shared context's
						// change tracker.
						dataGridViewLocalEvents.DataSource = await ctx.MontStrgPers.Where(p => p.PersNr == user.MontStrgPersPersNrEntry).Where(t => t.Termin != null).Select(p => p.Termin).OrderBy(x => x.TerminVon).AsNoTracking().ToListAsync().ConfigureAwait(true);
						dataGridViewLocalEvents.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
					}
				}
			}
			catch (Exception ex)
			{
				// When an inner exception exists, its message is shown after the outer one,
				// because the outer message alone often gives only a summary.
				if (ex.InnerException != null)
				{
					MessageBox.Show($"{ex.Message}; {ex.InnerException.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					MessageBox.Show($"{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Imports the Azure and extended-property settings from the old sync service's .config
		/// file. It only fills the text boxes; nothing is written until Speichern is clicked.
		/// </summary>
		private void vonAltemSyncdienstLesenToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// The dialog starts in a vendor folder under Program Files (x86) and suggests the
				// old service's config file name.
				openFileDialogAlteConfig.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ALVEDOR Informationssysteme GmbH");
				openFileDialogAlteConfig.FileName = "fenlaVioExchangeSync.exe.config";
				if (openFileDialogAlteConfig.ShowDialog() != DialogResult.OK)
				{
					return;
				}
				// OpenExeConfiguration expects the executable path and adds ".config" itself, so
				// the suffix is stripped first. Example: "...Sync.exe.config" becomes
				// "...Sync.exe".
				var cfg = System.Configuration.ConfigurationManager.OpenExeConfiguration(openFileDialogAlteConfig.FileName.Replace(".config", ""));
				GetTextBoxWithSettingValue(cfg, tbAzureClientId, "AzureClientId");
				GetTextBoxWithSettingValue(cfg, tbAzureTenantId, "AzureTenantId");
				GetTextBoxWithSettingValue(cfg, tbAzureClientSecret, "AzureClientSecret");
				GetTextBoxWithSettingValue(cfg, tbAlvedorTerminIdGuid, "ExtendedPropertySetIdAlvedorTerminId");
				GetTextBoxWithSettingValue(cfg, tbAlvedorTerminIdName, "ExtendedPropertyDefinitionNameAlvedorTerminId");
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// A key that is missing from appSettings clears the text box instead of throwing.
		/// </summary>
		private void GetTextBoxWithSettingValue(System.Configuration.Configuration config, TextBox tb, string settingsKey)
		{
			var element = config.AppSettings.Settings[settingsKey];
			tb.Text = element != null ? element.Value : "";
		}

		/// <summary>
		/// Runs on every tab change and is also called directly from Shown and from both database
		/// buttons to refresh the current tab. It branches on the selected tab; every branch except
		/// the migration tab catches its own errors.
		/// </summary>
		private async void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
		{
			Cursor = Cursors.WaitCursor;
			// A disabled Termine tab gets no connection attempt. An enabled one rebuilds the
			// container first, so settings saved to appsettings.json take effect here.
			if (tabControl1.SelectedTab == tabPageTermine && tabPageTermine.Enabled)
			{
				CreateServiceProvider();
				try
				{

					toolStripStatusLabel1.Text = "Verbinde...";
					// The Graph connection serves as the connection test; the client is disposed
					// when the try block ends.
					using var graphClient = await _serviceprovider.GetRequiredService<IMicrosoftGraphConnector>().ConnectAsync().ConfigureAwait(true);
					toolStripStatusLabel1.Text = "Verbindungstest mit Microsoft Office 365 erfolgreich";
					// The success message stays for six seconds and is then cleared on the UI
					// thread. The handler waits for this, so the event list loads only afterwards.
					await Task.Delay(6000).ContinueWith(_ => toolStripStatusLabel1.Text = "", TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(true);

					comboBoxUsers_SelectedIndexChanged(sender, e);
					Cursor = Cursors.Default;
					return;
				}
				catch (Exception ex)
				{
					Cursor = Cursors.Default;
					toolStripStatusLabel1.Text = "";
					MessageBox.Show($"Verbindungstest mit Microsoft Office 365 fehlgeschlagen, prüfen Sie die Einstellungen{Environment.NewLine}{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					// After a failed test the user is sent to the config tab. The selection change
					// runs this handler again, which loads the current settings into the text
					// boxes.
					tabControl1.SelectedTab = tabPageConfig;
					return;
				}
			}
			if (tabControl1.SelectedTab == tabPageDbMigration)
			{
				if (tabPageDbMigration.Enabled)
				{
					try
					{
						using (var migrationService = new MigrationService(_serviceprovider))
						{
							// The script is always shown. The migrate button is enabled only when
							// a migration is needed, and dropping the table only when none is
							// needed, so at most one of the two buttons is active.
							textBoxDbMigrationSkript.Text = await migrationService.GetMigrationSqlAsync().ConfigureAwait(true);
							buttonMigrate.Enabled = await migrationService.IsMigrationNeccessary().ConfigureAwait(true);
							buttonDelOffice365SyncterminTable.Enabled = !buttonMigrate.Enabled;
						}
					}
					catch (Exception ex)
					{
						Cursor = Cursors.Default;
						MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
			else if (tabControl1.SelectedTab == tabPageConfig)
			{
				try
				{
					// Reads appsettings.json from the working directory. If the AzureIdentity
					// section is missing, indexing its null token throws, and the catch below
					// reports it.
					var config = JObject.Parse(File.ReadAllText("appsettings.json"));
					var azureConfigToken = config["AzureIdentity"];

					tbAzureClientId.Text = azureConfigToken["ClientId"]?.ToString();
					tbAzureTenantId.Text = azureConfigToken["TenantId"]?.ToString();
					tbAzureClientSecret.Text = azureConfigToken["ClientSecret"]?.ToString();

					var alvedorTerminIdToken = config["AlvedorTerminIdExtendedProperty"];
					// A missing or empty AlvedorTerminIdExtendedProperty section clears both
					// fields, so no values from an earlier visit remain.
					if (alvedorTerminIdToken != null && alvedorTerminIdToken.HasValues)
					{
						tbAlvedorTerminIdGuid.Text = alvedorTerminIdToken["Guid"]?.ToString();
						tbAlvedorTerminIdName.Text = alvedorTerminIdToken["Name"]?.ToString();
					}
					else
					{
						tbAlvedorTerminIdGuid.Text = string.Empty;
						tbAlvedorTerminIdName.Text = string.Empty;
					}
				}
				catch (Exception ex)
				{
					Cursor = Cursors.Default;
					MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			else if (tabControl1.SelectedTab == tabPageTerminMigration)
			{
				var syncConfiguration = _serviceprovider.GetRequiredService<ISyncConfiguration>();
				// The latest start date is today minus the configured number of past months, date
				// only. Example: MonthsPast 3 sets MaxDate three months back; a picker value later
				// than that is pulled down to MaxDate by the DateTimePicker.
				dateTimePickerMigrationStart.MaxDate = (DateTimeOffset.Now.AddMonths(-1 * syncConfiguration.MonthsPast)).Date;

				var toolTip1 = new ToolTip()
				{
					AutoPopDelay = 5000,
					ShowAlways = true
				};

				// The tooltip states the configured number of past months, so the user sees why
				// later dates cannot be chosen.
				toolTip1.SetToolTip(dateTimePickerMigrationStart, $"Der Syncdienst ist auf Sync bis {syncConfiguration.MonthsPast} Monate Vergangenheit konfiguriert.");


			}
			if (comboBoxUsers.Items.Count < 1)
			{
				comboBoxUsers_SelectedIndexChanged(sender, e);
			}
			Cursor = Cursors.Default;
		}

		/// <summary>
		/// Rebuilds the whole container from appsettings.json and disposes the previous one and the
		/// previous global logger first. Any service resolved earlier belongs to the disposed provider.
		/// </summary>
		private void CreateServiceProvider()
		{
			if (_serviceprovider != null)
			{
				_serviceprovider.Dispose();
			}
			// appsettings.json is taken as a relative path, so the working directory decides which
			// file is read.
			var configurationBuilder = new ConfigurationBuilder()
				.AddJsonFile("appsettings.json");
			var loggingConfiguration = configurationBuilder.Build();
			var mandant = loggingConfiguration["IxviLin:Mandant"];
			// The EndsWith check keeps the client suffix from being added again on each rebuild.
			// Example: title "T" and mandant "M" becomes "T [M]"; the next call finds the suffix
			// and leaves the title as it is.
			if (!String.IsNullOrEmpty(mandant) && !Text.EndsWith(" [" + mandant + "]"))
			{
				Text += " [" + mandant + "]";
			}
			string[] syncArgs = { "Office365SyncserviceTool", mandant };

			// The builder is built again after TryConfigureLogging has been given the tool name
			// and mandant, so the logger below reads the extended configuration.
			loggingConfiguration = norlaLio.SerilogConfigurator.TryConfigureLogging(configurationBuilder, syncArgs).Build();

			// The previous global logger is flushed and closed before being replaced, so its
			// buffered entries are written first.
			Log.CloseAndFlush();
			Log.Logger = new LoggerConfiguration()
				.ReadFrom.Configuration(loggingConfiguration)
				.CreateLogger();

			// The form resolves everything from this root provider and never creates a scope, so
			// each scoped registration yields one instance per provider, shared by all handlers
			// until the next rebuild.
			_serviceprovider = norlaLio.Program.AddDbContexts(new ServiceCollection()                
		  .AddSingleton<IMapperConfigurationFactory, MapperConfigurationFactory>()
			.AddScoped<IBnControlIniReader, BnControlIniReader>()
			.AddScoped<IBnSettingsXmlReader, BnSettingsXmlReader>()
			.AddScoped<ISqlConnectionStringService, SqlConnectionStringService>()
			.AddSingleton<IIxviLinConfiguration, IxviLinConfiguration>()
			.AddSingleton<IAlvedorTerminIdGuidSettings, AlvedorTerminIdGuidSettings>()
			.AddSingleton<IAzureIdentityConfiguration, AzureIdentityConfiguration>()
			.AddSingleton<ISyncConfiguration, SyncConfiguration>()
			.AddScoped<ILocalDeprecatedAppointmentService, LocalDeprecatedAppointmentService>()
			.AddScoped<IParticipiantService, ParticipiantService>()
			.AddScoped<IGrunddatenService, GrunddatenService>()
			.AddScoped<IFirmenAdresseService, FirmenAdresseService>()
			.AddScoped<IAdresseService, AdresseService>()
			.AddScoped<IMobilerMonteurService, MobilerMonteurTerminService>()
			.AddScoped<ILocalAppointmentUpdateService, LocalAppointmentUpdateService>()
			.AddScoped<ILocalAppointmentService, LocalAppointmentService>()
			.AddScoped<IDeltalinkService, DeltalinkService>()
			.AddScoped<ISyncUserService, SyncUserService>()
			.AddSingleton<IAlvedorTerminSingleValueExtendedPropertyService, AlvedorTerminSingleValueExtendedPropertyService>()
			.AddScoped<IAppointmentPayloadHelper, AppointmentPayloadHelper>()
			.AddScoped<IOffice365MigrationHelper, Office365MigrationHelper>()
			.AddScoped<IOffice365SyncDownAdapter, Office365SyncDownAdapter>()
			.AddScoped<IOffice365SyncUpAdapter, Office365SyncUpAdapter>()
			.AddScoped<IMicrosoftGraphConnector, MicrosoftGraphConnector>()
			.AddLogging(builder =>
			{
				builder.AddConfiguration(loggingConfiguration.GetSection("Serilog"));
				builder.AddSerilog();
			}), mandant
		).BuildServiceProvider();
			// These singletons are created here and their properties are filled from the matching
			// sections. Every service resolved later gets the same bound instance, so this binding
			// must stay right after the build.
			var syncConfiguration = _serviceprovider.GetRequiredService<ISyncConfiguration>();
			loggingConfiguration.GetSection("Sync").Bind(syncConfiguration);

			var ixviLinConfiguration = _serviceprovider.GetRequiredService<IIxviLinConfiguration>();
			loggingConfiguration.GetSection("IxviLin").Bind(ixviLinConfiguration);

			var azureIdentityConfiguration = _serviceprovider.GetRequiredService<IAzureIdentityConfiguration>();
			loggingConfiguration.GetSection("AzureIdentity").Bind(azureIdentityConfiguration);
			
			var alvedorTerminIdGuidSettings = _serviceprovider.GetRequiredService<IAlvedorTerminIdGuidSettings>();
			loggingConfiguration.GetSection("AlvedorTerminIdExtendedProperty").Bind(alvedorTerminIdGuidSettings);
		}

		private void txtEventId_TextChanged(object sender, EventArgs e)
		{
			// Whitespace-only text counts as empty, so the load button stays disabled for it.
			button1.Enabled = !string.IsNullOrWhiteSpace(txtEventId.Text);
		}

		/// <summary>
		/// Deletes all Office 365 events of the selected user after two questions. The second
		/// question decides whether Teams events are kept.
		/// </summary>
		private async void button2_Click(object sender, EventArgs e)
		{
			if (DialogResult.Yes != MessageBox.Show($"Sollen alle Termine für {comboBoxUsers.Text} wirklich aus office365 gelöscht werden?", "Termine löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
			{
				return;
			}
			DtoTerminSyncUser user = comboBoxUsers.SelectedItem as DtoTerminSyncUser;
			Cursor = Cursors.WaitCursor;
			try
			{
				var keepTeams = MessageBox.Show($"Sollen Teams Termine behalten werden?", "Teams Termine behalten", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
				// The connection is made before the delete call, so if it fails nothing is deleted
				// and only the error message appears.
				using (var graphClient = await _serviceprovider.GetRequiredService<IMicrosoftGraphConnector>().ConnectAsync().ConfigureAwait(true))
				{
					await _serviceprovider.GetRequiredService<IOffice365MigrationHelper>().DeleteAllRemoteEventsAsync(user, keepTeams).ConfigureAwait(true);
					MessageBox.Show("office365 Termine gelöscht", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Deletes the local appointments of the selected user in two set-based statements that
		/// bypass the change tracker.
		/// </summary>
		private async void button3_Click(object sender, EventArgs e)
		{
			if (DialogResult.Yes != MessageBox.Show($"Sollen alle Termine für {comboBoxUsers.Text} wirklich aus ixvilin gelöscht werden?", "Termine löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
			{
				return;
			}
			DtoTerminSyncUser user = comboBoxUsers.SelectedItem as DtoTerminSyncUser;              
			Cursor = Cursors.WaitCursor;
			try
			{
				var ctx = _serviceprovider.GetRequiredService<ITerminContext>();
				// Only the user's participant rows are removed first; appointments are not deleted
				// here.
				await ctx.MontStrgPers.Where(x => x.PersNr == user.MontStrgPersPersNrEntry).ExecuteDeleteAsync().ConfigureAwait(true);
				// ExecuteDeleteAsync does not update tracked entities, so the tracker is cleared
				// so that the shared context holds no entities for rows that are gone.
				ctx.ClearChangeTracker();
				// Deletes every appointment that has no participant left, which includes orphans
				// from earlier runs. An appointment shared with another participant stays.
				// Swapping the two statements would remove nothing, because the user's
				// appointments would still have participants.
				await ctx.MontStrgTermines.Where(x => !x.MontStrgPers.Any()).ExecuteDeleteAsync().ConfigureAwait(true);
				MessageBox.Show("Termine aus ixvilin gelöscht", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Load calls CreateServiceProvider before its first await, so the provider exists here
		/// even if Load is still waiting. Running the tab handler fills the config fields of the
		/// first tab.
		/// </summary>
		private void Office365SyncserviceTool_Shown(object sender, EventArgs e)
		{
			_serviceprovider.GetRequiredService<ILogger<SyncConfiguration>>().LogInformation("Tool gestartet");
			tabControl1_SelectedIndexChanged(sender, e);
			if (Debugger.IsAttached)
			{
				// With a debugger attached, both restricted tabs open without the unlock dialog.
				tabPageDbMigration.Enabled = true;
				tabPageTermine.Enabled = true;
			}
		}

		/// <summary>
		/// Runs the migration script shown in the text box after a confirmation. A different
		/// confirmation is asked when the service reports that no migration is needed.
		/// </summary>
		private async void buttonMigrate_Click(object sender, EventArgs e)
		{
			try
			{
				using (var migrationService = new MigrationService(_serviceprovider))
				{
					// A text shorter than five characters counts as not yet loaded. Example: an
					// empty box gets the script before it is run, so the executed SQL is always
					// what the box shows.
					if (textBoxDbMigrationSkript.Text.Length < 5)
					{
						textBoxDbMigrationSkript.Text = await migrationService.GetMigrationSqlAsync().ConfigureAwait(true);
					}
					if (! await migrationService.IsMigrationNeccessary().ConfigureAwait(true))
					{
						if (DialogResult.Yes != MessageBox.Show("Migration nicht notwendig, soll die Migration dennoch gestartet werden?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information))
						{
							return;
						}
					}
					else if (DialogResult.Yes != MessageBox.Show("Soll die Migration wirklich durchgeführt werden?", "Migration", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
					{
						return;
					}
					Cursor = Cursors.WaitCursor;
					await migrationService.ExecuteMigrationAsync(textBoxDbMigrationSkript.Text).ConfigureAwait(true);
					MessageBox.Show("Migration erfolgreich", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// The tab refresh runs after success or failure and updates both database buttons. A
			// declined confirmation returns earlier and skips it.
			tabControl1_SelectedIndexChanged(sender, e);
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Drops the sync table after a confirmation; the tab refresh afterwards re-enables the
		/// migrate button when the service now reports a migration as needed.
		/// </summary>
		private async void buttonDelOffice365SyncterminTable_Click(object sender, EventArgs e)
		{
			if (DialogResult.Yes != MessageBox.Show("Soll die Tabelle wirklich gelöscht werden?", "Migration", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
			{
				return;
			}
			try
			{
				using (var migrationService = new MigrationService(_serviceprovider))
				{
					await migrationService.DropTableAsync().ConfigureAwait(true);
					MessageBox.Show("Und weg ist sie.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			tabControl1_SelectedIndexChanged(sender, e);
		}

		/// <summary>
		/// Checks one user in two phases. Phase one compares up to the chosen number of
		/// appointments from the old service with the property values in Office 365. Phase two
		/// creates, reloads and deletes a test event. Each phase has its own catch, so an error in
		/// phase one still lets phase two run.
		/// </summary>
		private async void buttonTestOffice_Click(object sender, EventArgs e)
		{
			var user = comboBoxTestUser.SelectedItem as DtoTerminSyncUser;
			if (user == null)
			{
				MessageBox.Show("Bitte einen Benutzer auswählen", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (DialogResult.Yes != MessageBox.Show($"Möchten Sie für den ausgewählten User einen Testlauf durchführen? Dazu wird ein Testtermin in Office365 angelgt und wieder gelöscht.{Environment.NewLine}Benutzer: {user.BenutzerKuerzel} PersNr: {user.MontStrgPersPersNrEntry} eMail: {user.eMailAddress}", "Test", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
			{
				return;
			}

			textBoxTestResult.Clear();
			Cursor = Cursors.WaitCursor;

			// Prüfen ob veraltetet Termine vorhanden sind und prüfen ob die GuidId_Name_AlvedorTeminId gefunden wird
			textBoxTestResult.Text = $"Testlauf gestartet{Environment.NewLine}";
			try
			{
				textBoxTestResult.Text += $"Prüfe bereits synchronisierte Termine von Benutzer: {user.BenutzerKuerzel} {Environment.NewLine}";
				ILocalDeprecatedAppointmentService deprecatedAppointmentService = _serviceprovider.GetRequiredService<ILocalDeprecatedAppointmentService>();
				// With no appointments from the old service, the comparison is skipped and only a
				// note is written.
				var count = await deprecatedAppointmentService.CountAppointmentsAsync(user).ConfigureAwait(true);
				if (count > 0)
				{
					textBoxTestResult.Text += $"Achtung! Es sind {count} Termine vorhanden die von einem alten Synchronisationsdienst behandelte wurden, eine Migration der Termine ist notwendig!{Environment.NewLine}";
					var deprecatedEvents = await deprecatedAppointmentService.LoadLatestAppointmentsAsync(user, (int)nudTermineToTestAlvedorTerminId.Value).ConfigureAwait(true);
					// This client is disposed in the finally below instead of a using block, so it
					// is also released when the loop throws.
					var graphClient = await _serviceprovider.GetRequiredService<IMicrosoftGraphConnector>().ConnectAsync().ConfigureAwait(true);
					try
					{
						IAlvedorTerminSingleValueExtendedPropertyService adapter = _serviceprovider.GetRequiredService<IAlvedorTerminSingleValueExtendedPropertyService>();

						int alvedorTerminIdRemoteNotFoundCount = 0, alvedorTerminIdRemotWrongCount = 0, notFound = 0;
						foreach (var appointment in deprecatedEvents)
						{
							// exists is false when the event is not in Office 365; alvedorTerminId
							// is null when the event has no value for the configured property.
							var (exists, alvedorTerminId) = await adapter.LoadAlvedorTerminIdAsync(user.eMailAddress, appointment.RemoteIcalUId, graphClient).ConfigureAwait(true);
							// Each appointment adds to exactly one counter: not found, no value,
							// or wrong value. A matching value adds to none.
							if (!exists)
							{
								textBoxTestResult.Text += $"Achtung! Der vom alten Syncdienst behandelte Termin '{appointment.AlvedorTerminId}' konnte NICHT in Office365 gefunden werden.{Environment.NewLine}";
								notFound++;
							}
							else if (!alvedorTerminId.HasValue)
							{
								textBoxTestResult.Text += $"Achtung! Der vom alten Syncdienst behandelte Termin '{appointment.AlvedorTerminId}' hat in Office365 keine AlvedorTerminId!{Environment.NewLine}";
								alvedorTerminIdRemoteNotFoundCount++;
							}
							else if (alvedorTerminId != appointment.AlvedorTerminId)
							{
								textBoxTestResult.Text += $"Achtung! Der vom alten Syncdienst behandelte Termin '{appointment.AlvedorTerminId}' hat in Office365 eine falsche AlvedorTerminId! '{alvedorTerminId}'{Environment.NewLine}";
								alvedorTerminIdRemotWrongCount++;
							}
						}
						if (notFound > 0)
						{
							MessageBox.Show($"{notFound} Termine konnten nicht in Office365 gefunden werden.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
						// Example: 10 loaded, 3 not found, none wrong, so 7 checked and success.
						// If all 10 are not found, 10 - 10 <= 0 picks the second branch. That
						// branch also covers a load that returned no appointments.
						if (alvedorTerminIdRemoteNotFoundCount > 0 || alvedorTerminIdRemotWrongCount > 0)
						{
							if (DialogResult.No == MessageBox.Show($"Fehler! Die Einstellungen für das 'AlvedorTerminIdExtendedProperty' sind fehlerhaft! Bitte prüfen Sie die Konfiguration.{Environment.NewLine}Es wurden {deprecatedEvents.Count} Termine untersucht. Für {alvedorTerminIdRemoteNotFoundCount} Termine konnte keine AlvedorTerminId in Office365 gefunden werden. Für {alvedorTerminIdRemotWrongCount} Termine wurde eine falsche AlvedorTerminId erkannt.{Environment.NewLine}Der Dienst darf nicht gestartet werden!{Environment.NewLine}Soll der Testlauf fortgesetzt werden?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Error))
							{
								Cursor = Cursors.Arrow;
								return;
							}
						}
						else if (deprecatedEvents.Count - notFound <= 0)
						{
							if (DialogResult.No == MessageBox.Show($"Achtung! Es konnten keine Termine in Office365 gefunden werden, erhöhen Sie die Anzahl der zu prüfenden Termine und wiederholen Sie den Vorgang!{Environment.NewLine}Der Dienst darf nicht gestartet werden!{Environment.NewLine}Soll der Testlauf fortgesetzt werden?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Error))
							{
								Cursor = Cursors.Arrow;
								return;
							}
						}
						else
						{
							textBoxTestResult.Text += $"Die Einstellungen für das 'AlvedorTerminIdExtendedProperty' sind korrekt. Es wurden {deprecatedEvents.Count - notFound} Termine erfolgreicht überprüft.{Environment.NewLine}";
						}
					}
					finally
					{
						graphClient?.Dispose();
					}
				}
				else
				{
					textBoxTestResult.Text += $"Achtung! Es sind keine Termine vorhanden die von einem alten Synchronisationsdienst bearbeitet wurden!{Environment.NewLine}";
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Fehler beim Laden der alten Termine, bitte wenden Sie sich an Ihren Support.{Environment.NewLine}{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// The blank line separates the output of the two phases.
			textBoxTestResult.Text += Environment.NewLine;
			// Testtermin in Office 365 erstellen, laden und wieder löschen
			try
			{
				using (var graphClient = await _serviceprovider.GetRequiredService<IMicrosoftGraphConnector>().ConnectAsync().ConfigureAwait(true))
				{
					IOffice365SyncUpAdapter adapter = _serviceprovider.GetRequiredService<IOffice365SyncUpAdapter>();
					// The test appointment starts now and lasts one hour; only these fields are
					// set for the sync-up adapter.
					var dtoLocalAppointment = new DtoLocalAppointment()
					{
						Beginn = DateTime.Now,
						Ende = DateTime.Now.AddHours(1),
						Betreff = "Testtermin für Alvedor Terminsynchronisation",
						ChangeType = norlaLio.Services.Enum.LocalAppointmentChangeType.NormalerTermin,
						Zusatzinfo = "Testtermin für Alvedor Terminsynchronisation - dieser Termin sollte wieder gelöscht werden.",
					};
					textBoxTestResult.Text += $"Erstelle Testtermin in Office365{Environment.NewLine}";
					var newEvent = await adapter.CreateAppointmentAsync(user, dtoLocalAppointment, graphClient).ConfigureAwait(true);
					textBoxTestResult.Text += $"Testtermin in Office365 erstellt{Environment.NewLine}";
					if (newEvent == null || String.IsNullOrEmpty(newEvent.Id))
					{
						textBoxTestResult.Text += $"Testtermin konnte nicht erstellt werden -prüfen Sie die Einstellungen{Environment.NewLine}";
						MessageBox.Show("Testtermin konnte nicht erstellt werden - prüfen Sie die Einstellungen", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
						Cursor = Cursors.Arrow;
						return;
					}
					textBoxTestResult.Text += $"Lade Termin aus Office365{Environment.NewLine}";
					// GetEventAsync is reached through the concrete base class. The cast throws if
					// the resolved adapter is not one, and the catch below reports it.
					var loadedEvent = await ((Office365SyncBaseAdapter)adapter).GetEventAsync(user, newEvent.Id, graphClient).ConfigureAwait(true);
					if (loadedEvent == null || String.IsNullOrEmpty(loadedEvent.Id))
					{
						textBoxTestResult.Text += $"Testtermin konnte nicht geladen werden - prüfen Sie die Einstellungen{Environment.NewLine}";
						MessageBox.Show("Testtermin konnte nicht geladen werden - prüfen Sie die Einstellungen", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
						Cursor = Cursors.Arrow;
						return;
					}
					textBoxTestResult.Text += $"Testtermin aus Office365 geladen{Environment.NewLine}";
					textBoxTestResult.Text += $"Lösche Termin aus Office365{Environment.NewLine}";
					// The delete call returns the ids it could not delete, so any entry means the
					// test event is still in Office 365.
					var notDeleted = await adapter.DeleteEventsAsync(user, new List<string> { EventIdConverter.GetEscapedEventId(loadedEvent.Id) }, graphClient).ConfigureAwait(true);
					if (notDeleted.Count > 0)
					{
						textBoxTestResult.Text += $"Testtermin konnte nicht gelöscht werden - prüfen Sie die Einstellungen{Environment.NewLine}";
						MessageBox.Show("Testtermin konnte nicht gelöscht werden - prüfen Sie die Einstellungen", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
						Cursor = Cursors.Arrow;
						return;
					}
					textBoxTestResult.Text += $"Testtermin aus Office365 gelöscht{Environment.NewLine}";

					MessageBox.Show("Testlauf abgeschlossen", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch (Exception ex)
			{
				Cursor = Cursors.Arrow;
				textBoxTestResult.Text += $"Testlauf fehlgeschlagen. {Environment.NewLine}{ex.Message}";
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// A right-click on the tab strip opens the unlock dialog. The as-check ignores clicks that
		/// do not carry mouse data.
		/// </summary>
		private void tabControl1_Click(object sender, EventArgs e)
		{
			var mouseClick = e as MouseEventArgs;
			if (mouseClick != null && mouseClick.Button == MouseButtons.Right)
			{
				var dialog = new UnlockDialog();
				if (DialogResult.OK == dialog.ShowDialog(this))
				{
					tabPageDbMigration.Enabled = true;
					tabPageTermine.Enabled = true;
					// After unlocking, the event list of the selected user is loaded as soon as
					// the Termine tab is active.
					comboBoxUsers_SelectedIndexChanged(sender, e);
				}
			}
		}

		private async void Office365SyncserviceTool_Load(object sender, EventArgs e)
		{
			// The user handler is attached only at the end of this method, after all three combos
			// are bound, so setting DataSource does not start an event load.
			comboBoxUsers.SelectedIndexChanged -= comboBoxUsers_SelectedIndexChanged;
			try
			{
				// Any error while building the container or setting up base data ends in the outer
				// catch and ends the process.
				CreateServiceProvider();
				await norlaLio.Program.TrySetGrunddatenschalterAsync(_serviceprovider, _serviceprovider.GetRequiredService<ILogger<Office365SyncserviceTool>>()).ConfigureAwait(true);
				try
				{
					var syncUserService = _serviceprovider.GetRequiredService<ISyncUserService>();
					// A failure to load users gets its own database message naming the Windows
					// account, then the process ends with -1.
					var users = await syncUserService.LoadTerminSyncUsersAsync().ConfigureAwait(true);
					_users = users.ToList();
				}
				catch (Exception ex)
				{
					MessageBox.Show($"Fehler beim Laden der Benutzer '{Environment.UserName}'!{Environment.NewLine}Bitte überprüfen Sie die Erreichbarkeit der Datenbank sowie die Berechtigungen auf der DB für User  '{Environment.UserName}'.{Environment.NewLine}{Environment.NewLine}Fehlerdetails: {ex.Message}", "Datenbankfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
					System.Environment.Exit(-1);
				}
			}
			catch (Exception ex)
			{
				if (ex.InnerException != null)
				{
					MessageBox.Show($"Fataler Fehler beim Starten des Tools! Beende.{Environment.NewLine}{Environment.NewLine}{ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.InnerException.Message}{Environment.NewLine}{ex.StackTrace}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					MessageBox.Show($"Fataler Fehler beim Starten des Tools! Beende.{Environment.NewLine}{Environment.NewLine}{ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				// Startup errors end the process, because every later handler depends on the
				// provider and the user list.
				System.Environment.Exit(-1);
			}
			// All three combos bind the same list object under the form's binding context, so they
			// share one current position: choosing a user in one selects it in the others.
			comboBoxTestUser.DataSource = _users;
			comboBoxTestUser.DisplayMember = "BenutzerKuerzel";
			comboBoxUsers.DataSource = _users;
			comboBoxUsers.DisplayMember = "BenutzerKuerzel";
			comboBoxUsersMigrate.DataSource = _users;
			comboBoxUsersMigrate.DisplayMember = "BenutzerKuerzel";
			comboBoxUsers.SelectedIndexChanged += comboBoxUsers_SelectedIndexChanged;

		}

		/// <summary>
		/// Resets the stored delta link of the selected user through the delta link service, after
		/// a confirmation.
		/// </summary>
		private async void buttonDeleteSyncstate_Click(object sender, EventArgs e)
		{
			DtoTerminSyncUser user = comboBoxUsers.SelectedItem as DtoTerminSyncUser;
			if (user == null)
			{
				MessageBox.Show("Bitte einen Benutzer auswählen", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (DialogResult.Yes != MessageBox.Show($"Soll der Syncstate für {user.BenutzerKuerzel} wirklich gelöscht werden?", "Syncstate löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
			{
				return;
			}
			try
			{
				var deltaLinkService = _serviceprovider.GetRequiredService<IDeltalinkService>();
				await deltaLinkService.TryResetDeltalinkAsync(user).ConfigureAwait(true);
				MessageBox.Show("Syncstate gelöscht", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Fills the remote grid with the user's Office 365 events from one year back, as returned
		/// by the migration helper.
		/// </summary>
		private async void buttonLoadRemoteEvents_Click(object sender, EventArgs e)
		{
			DtoTerminSyncUser user = comboBoxUsers.SelectedItem as DtoTerminSyncUser;
			if (user == null)
			{
				MessageBox.Show("Bitte einen Benutzer auswählen", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			try
			{
				var helper = _serviceprovider.GetRequiredService<IOffice365MigrationHelper>();
				dataGridViewRemoteEvents.DataSource = await helper.GetAllRemoteEventsExtendedAsync(user, DateTimeOffset.Now.AddYears(-1)).ConfigureAwait(true);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// The grid uses cell selection, so the row is taken from the first selected cell. Its
		/// event id goes into txtEventId, and remote-id mode is selected for the next load.
		/// </summary>
		private void dataGridViewRemoteEvents_SelectionChanged(object sender, EventArgs e)
		{
			try
			{
				if (dataGridViewRemoteEvents.SelectedCells.Count < 1)
				{
					return;
				}
				DtoExtendetGraphEvent ev = dataGridViewRemoteEvents.SelectedCells[0].OwningRow.DataBoundItem as DtoExtendetGraphEvent;
				if (ev == null)
				{
					return;
				}
				txtEventId.Text = ev.Id;
				radioButtonIcalUid.Checked = true;
			}
			catch (Exception ex)
			{
				textBoxJson.Text = ex.Message;
			}
		}

		/// <summary>
		/// Writes the text box values back into appsettings.json and updates the Azure settings of
		/// the running container.
		/// </summary>
		private void buttonConfigSpeichern_Click(object sender, EventArgs e)
		{
			try
			{
				var config = JObject.Parse(File.ReadAllText("appsettings.json"));
				// If the AzureIdentity section is missing, the assignment below throws, the catch
				// reports it, and the file stays unchanged.
				var azureIdentityToken = config["AzureIdentity"];

				azureIdentityToken["ClientId"] = (JToken)tbAzureClientId.Text;
				azureIdentityToken["TenantId"] = (JToken)tbAzureTenantId.Text;
				azureIdentityToken["ClientSecret"] = (JToken)tbAzureClientSecret.Text;

				var alvedorTerminIdExtendedPropertyToken = config["AlvedorTerminIdExtendedProperty"];
				// Both boxes are disabled in the designer, so their values come only from
				// appsettings.json or the old-config import. The section is written only when both
				// are filled.
				if (!string.IsNullOrEmpty(tbAlvedorTerminIdGuid.Text) &&
						!string.IsNullOrEmpty(tbAlvedorTerminIdName.Text))
				{
					// A missing or empty section is replaced by a new object that is linked into
					// the document before it is filled.
					if (alvedorTerminIdExtendedPropertyToken is null || alvedorTerminIdExtendedPropertyToken.HasValues == false)
					{
						alvedorTerminIdExtendedPropertyToken = new JObject();
						config["AlvedorTerminIdExtendedProperty"] = alvedorTerminIdExtendedPropertyToken;
					}
					alvedorTerminIdExtendedPropertyToken["Guid"] = (JToken)tbAlvedorTerminIdGuid.Text;
					alvedorTerminIdExtendedPropertyToken["Name"] = (JToken)tbAlvedorTerminIdName.Text;
				}
				else if (alvedorTerminIdExtendedPropertyToken != null && alvedorTerminIdExtendedPropertyToken.HasValues)
				{
					// With either value empty, a filled section is removed, so the file never
					// keeps half of the pair.
					config.Remove("AlvedorTerminIdExtendedProperty");
				}

				// The whole document is written back, so any other sections in the file stay as
				// they were read.
				File.WriteAllText("appsettings.json", config.ToString());

				var configurationRoot = new ConfigurationBuilder()
					.AddJsonFile("appsettings.json")
					.Build();
				var azureIdentityConfiguration = _serviceprovider.GetRequiredService<IAzureIdentityConfiguration>();
				// Only AzureIdentity is bound again on the existing singleton. The
				// extended-property settings take effect at the next container rebuild, which
				// happens when the Termine tab is entered.
				configurationRoot.GetSection("AzureIdentity").Bind(azureIdentityConfiguration);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Migrates the appointments of one user or of all users from the chosen month. The
		/// progress event is subscribed only while it runs, and the flag is held for the whole
		/// click.
		/// </summary>
		private async void buttonMigrateEvents_Click(object sender, EventArgs e)
		{
			// The finally below resets this flag even on the early returns after the user check
			// and the confirmation.
			Program.AutoExitCancelled = true;
			IOffice365MigrationHelper migrationHelper = null;
			tbMigrationProgress.Clear();
			try
			{
				var selectedUser = comboBoxUsersMigrate.SelectedItem as DtoTerminSyncUser;
				if (selectedUser == null)
				{
					MessageBox.Show($"Keine User gefunden!", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				if (DialogResult.Yes != MessageBox.Show("Sollen die Termine wirklich migriert werden?", "Termine migrieren", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
				{
					return;
				}

				Cursor = Cursors.WaitCursor;
				migrationHelper = _serviceprovider.GetRequiredService<IOffice365MigrationHelper>();
				// The helper comes from the root provider and is the same instance on every click,
				// so the unsubscribe in the finally keeps handlers from piling up and writing each
				// line more than once.
				migrationHelper.MigrationProgress += MigrationHelper_MigrationProgress;
				if (checkBoxMigrateAll.Checked)
				{
					// The picker shows only month and year, but Value still carries its day; .Date
					// drops only the time of day before it is passed on.
					await migrationHelper.MigrateAppointmentsAsync(dateTimePickerMigrationStart.Value.Date, _users.ToArray()).ConfigureAwait(true);
				}
				else
				{
					await migrationHelper.MigrateAppointmentsAsync(dateTimePickerMigrationStart.Value.Date, selectedUser).ConfigureAwait(true);
				}
				Cursor = Cursors.Default;
				MessageBox.Show($"Migration Abgeschlossen.{Environment.NewLine}Starten Sie nun den Dienst.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				Cursor = Cursors.Default;
				if (ex.InnerException != null)
				{
					MessageBox.Show($"{ex.Message}; {ex.InnerException.Message}; {ex.StackTrace}", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					MessageBox.Show($"{ex.Message}; {ex.StackTrace}", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			finally
			{
				if (migrationHelper != null)
				{
					migrationHelper.MigrationProgress -= MigrationHelper_MigrationProgress;
				}
				Program.AutoExitCancelled = false;
			}
		}

		/// <summary>
		/// Progress can be raised off the UI thread. Invoke calls the method again on the UI thread
		/// and waits, then each message is appended with the time of day.
		/// </summary>
		private void MigrationHelper_MigrationProgress(object sender, string e)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(() => MigrationHelper_MigrationProgress(sender, e)));
				return;
			}
			tbMigrationProgress.Text += $"{DateTime.Now.TimeOfDay}: {e}{Environment.NewLine}";
		}

		private void checkBoxMigrateAll_CheckedChanged(object sender, EventArgs e)
		{
			// With Alle checked the single-user combo is disabled, because the whole user list is
			// passed instead.
			comboBoxUsersMigrate.Enabled = !checkBoxMigrateAll.Checked;
		}

		private async void buttonAllowMigrateEvents_Click(object sender, EventArgs e)
		{
			// The selected-user check also applies in Alle mode, although the full list is used
			// there.
			DtoTerminSyncUser user = comboBoxUsersMigrate.SelectedItem as DtoTerminSyncUser;
			if (user == null)
			{
				MessageBox.Show("Keine User gefunden!", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			if (DialogResult.Yes != MessageBox.Show("Soll die Migration wieder erlaubt werden?", "Termine migrieren", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
			{
				return;
			}
			try
			{
				var migrationHelper = _serviceprovider.GetRequiredService<IOffice365MigrationHelper>();
				if (checkBoxMigrateAll.Checked)
				{
					await migrationHelper.ResetMigrationState(_users.ToArray()).ConfigureAwait(true);
				}
				else
				{
					await migrationHelper.ResetMigrationState(user).ConfigureAwait(true);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// Success is reported only after the reset finished without an exception; the catch
			// returns earlier.
			MessageBox.Show("Erledigt, Migration ist wieder erlaubt.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Lists the user's remote events from one year back that have no AlvedorTerminId and
		/// offers to save them as a CSV file.
		/// </summary>
		private async void buttonLoadRemoteEventsWithoutAlvedorId_Click(object sender, EventArgs e)
		{
			DtoTerminSyncUser user = comboBoxUsers.SelectedItem as DtoTerminSyncUser;
			if (user == null)
			{
				MessageBox.Show("Bitte einen Benutzer auswählen", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			try
			{
				var helper = _serviceprovider.GetRequiredService<IOffice365MigrationHelper>();
				dataGridViewRemoteEvents.DataSource = (await helper.GetAllRemoteEventsExtendedAsync(user, DateTimeOffset.Now.AddYears(-1)).ConfigureAwait(true)).Where(ev => !ev.AlvedorTerminId.HasValue).ToList();
				var sb = new System.Text.StringBuilder();
				// The CSV is built only when the bound list is a List<DtoExtendetGraphEvent>. The
				// grid keeps the filtered events in either case.
				if (dataGridViewRemoteEvents.DataSource is List<DtoExtendetGraphEvent> list)
				{
					sb.AppendLine("Subject;Start;End;Id");
					foreach (var ev in list.Where(ev => !ev.AlvedorTerminId.HasValue))
					{
						// Semicolon-separated; the subject is quoted, so a semicolon or line break in
						// it stays in its field. Start and end are converted to local time.
						sb.AppendLine($"\"{ev.Subject?.Replace("\"", "\"\"")}\";{ev.Start?.ToDateTime().ToLocalTime()};{ev.End?.ToDateTime().ToLocalTime()};{ev.Id}");
					}

					// Cancelling the dialog writes no file; the text is built before the dialog
					// opens.
					using var saveFileDialog = new SaveFileDialog();
					saveFileDialog.Filter = "CSV Datei|*.csv";
					saveFileDialog.FileName = "RemoteEvents.csv";
					if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
					{
						await File.WriteAllTextAsync(saveFileDialog.FileName, sb.ToString()).ConfigureAwait(true);
					}
					sb.Clear();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
