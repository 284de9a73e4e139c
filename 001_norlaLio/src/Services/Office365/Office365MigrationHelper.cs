using norlaLio.Config.Contracts;
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using System.Management;

namespace norlaLio.Services.Office365
{
	/// <summary>
	/// Office365 migrationsassistent.
	/// </summary>
	public class Office365MigrationHelper : IOffice365MigrationHelper
	{
		#region fields

		/// <summary>
		/// GRD Key der Office365 migration.
		/// </summary>
		private const string Office365EventmigrationstateGrdKey = "OFFICE365EVENTMIGRATIONSTATE";

		/// <summary>
		/// Logger.
		/// </summary>
		private readonly ILogger<Office365MigrationHelper> _logger;

		/// <summary>
		/// Graph Connector.
		/// </summary>
		private readonly IMicrosoftGraphConnector _graphConnector;

		/// <summary>
		/// Office365 Syncdown adapter.
		/// </summary>
		private readonly IOffice365SyncDownAdapter _syncDownAdapter;

		/// <summary>
		/// Office365 Syncup adapter.
		/// </summary>
		private readonly IOffice365SyncUpAdapter _syncUpAdapter;

		/// <summary>
		/// Grunddatencontext.
		/// </summary>
		private readonly IGrunddatenContext _grdCtx;

		/// <summary>
		/// Terminkontext.
		/// </summary>
		private readonly ITerminContext _terminContext;

		/// <summary>
		/// Kwpterminsinglevalueextendedpropertyservice.
		/// </summary>
		private readonly IAlvedorTerminSingleValueExtendedPropertyService _alvedorTerminSingleValueExtendedPropertyService;

		/// <summary>
		/// Veraltete Termine.
		/// </summary>
		private readonly ILocalDeprecatedAppointmentService _localDeprecatedAppointmentService;

		/// <summary>
		/// Aktuelle lokale Termine.
		/// </summary>
		private readonly ILocalAppointmentService _localAppointmentService;

		/// <summary>
		/// Mandant.
		/// </summary>
		private readonly string? _mandant;
		#endregion

		#region events

		/// <summary>
		/// Zeigt fortschritt der Migration an.
		/// </summary>
		public event EventHandler<string>? MigrationProgress;
		#endregion

		#region properties

		/// <summary>
		/// Gibt Trennlinie zurück.
		/// </summary>
		private static string Line => Environment.NewLine + "----------------------------------";
		#endregion
		#region constructors

		/// <summary>
		/// Initialisiert eine neue Instanz der <see cref="Office365MigrationHelper" /> Klasse.
		/// </summary>
		/// <param name="logger">Logger.</param>
		/// <param name="graphConnector">Graph connector.</param>
		/// <param name="syncDownAdapter">Sync down adapter.</param>
		/// <param name="terminContext">Termincontext.</param>
		/// <param name="syncUpAdapter">Sync up adapter.</param>
		/// <param name="alvedorTerminSingleValueExtendedPropertyService">Alvedor property service.</param>
		/// <param name="localDeprecatedAppointmentService">Ehemalige Termine Service.</param>
		/// <param name="localAppointmentService">Aktuelle Termine Service.</param>
		/// <param name="grdCtx">Grunaddaten Context.</param>
		/// <param name="config">Windows Service Konfiguration.</param>
		public Office365MigrationHelper(
			ILogger<Office365MigrationHelper> logger,
			IMicrosoftGraphConnector graphConnector,
			IOffice365SyncDownAdapter syncDownAdapter,
			ITerminContext terminContext,
			IOffice365SyncUpAdapter syncUpAdapter,
			IAlvedorTerminSingleValueExtendedPropertyService alvedorTerminSingleValueExtendedPropertyService,
			ILocalDeprecatedAppointmentService localDeprecatedAppointmentService,
			ILocalAppointmentService localAppointmentService,
			IGrunddatenContext grdCtx,
			IIxviLinConfiguration config)
		{
			this._logger = logger;
			this._graphConnector = graphConnector;
			this._syncDownAdapter = syncDownAdapter;
			this._terminContext = terminContext;
			this._syncUpAdapter = syncUpAdapter;
			this._alvedorTerminSingleValueExtendedPropertyService = alvedorTerminSingleValueExtendedPropertyService;
			this._localDeprecatedAppointmentService = localDeprecatedAppointmentService;
			this._localAppointmentService = localAppointmentService;
			this._grdCtx = grdCtx;
			this._mandant = config.Mandant;
		}
		#endregion

		#region non-public methods

		/// <summary>
		/// Führt die remote-migration durch.
		/// </summary>
		/// <param name="user">Termin Sync User.</param>
		/// <param name="remoteEvents">Remote events.</param>
		/// <returns>A Task.</returns>
		private async Task ExecuteRemoteMigrationAsync(DtoTerminSyncUser user, List<DtoExtendetGraphEvent> remoteEvents)
		{
			this._logger.LogTrace("{Method}({param1}, {param2})", nameof(this.ExecuteRemoteMigrationAsync), user, remoteEvents);
			// Remote migration runs only from NotStarted. MigrateAppointmentsAsync already checks
			// this, and the check is repeated here so the method cannot be run twice for a user.
			if (await this.LoadMigrationStateFromGrdASync(user) != MigrationState.NotStarted)
			{
				throw new InvalidOperationException($"Migration wurde für {user.BenutzerKuerzel} bereits begonnen oder durchgeführt.");
			}

			this.OnMigrationProgress("Ermittle lokale Terminzuordnungen.");
			var remoteEventsOhneAlvedorId = remoteEvents.Where(e => e.AlvedorTerminId is null).ToList();
			var remoteEventsMitAlvedorId = remoteEvents.Where(e => e.AlvedorTerminId is not null).ToList();
			this.OnMigrationProgress($"Es wurden {remoteEventsOhneAlvedorId.Count} Office Termine ohne AlvedorTerminId gefunden.{Environment.NewLine}Es wurden {remoteEventsMitAlvedorId.Count} Office Termine mit AlvedorTerminId gefunden.");

			// Office Termine ohne Alvedor Termin ID
			var (localExisting1, toDeleteRemote1, remoteCreated) = await this._localDeprecatedAppointmentService.CheckAppointmentsOhneAlvedorTerminIdAsync(user, remoteEventsOhneAlvedorId);
			this.OnMigrationProgress($"Office Termine ohne AlvedorTerminId:{Environment.NewLine}Es konnten {localExisting1.Count} Lokale Zurodnungen gefunden werden.{Environment.NewLine}{remoteCreated.Count} Termine wurden als in 'Office erstellt' bestimmt.{Environment.NewLine}{toDeleteRemote1.Count} Termine müssen in Office gelöscht werden.{Line}");

			// Office Termine mit Alvedor Termin ID
			var (localExisting2, toDeleteRemote2) = await this._localDeprecatedAppointmentService.CheckAppointmentsMitAlvedorTerminIdAsync(user, remoteEventsMitAlvedorId);
			this.OnMigrationProgress($"Office Termine mit AlvedorTerminId:{Environment.NewLine}Es konnten {localExisting2.Count} Lokal existierende Termine gefunden werden.{Environment.NewLine}{toDeleteRemote2.Count} Termine müssen in Office gelöscht werden.{Line}");

			var localExisting = localExisting1.Concat(localExisting2).ToList();
			var toDeleteRemote = toDeleteRemote1.Concat(toDeleteRemote2).ToList();
			this.OnMigrationProgress($"Zusammenfassung:{Environment.NewLine}Es konnten {localExisting.Count} Lokale Zurodnungen gefunden werden.{Environment.NewLine}{remoteCreated.Count} Termine wurden als in 'Office erstellt' bestimmt.{Environment.NewLine}{toDeleteRemote.Count} Termine müssen in Office gelöscht werden.{Line}");

			#region remote migration-löschvorgang

			if (!toDeleteRemote.IsNullOrEmpty())
			{
				this._logger.LogInformation($"Es müssen {toDeleteRemote.Count} Termine in Office365 gelöscht werden.");
				this.OnMigrationProgress($"Lösche {toDeleteRemote.Count} Termine in Office365.");
				using (var graphclient = await this._graphConnector.ConnectAsync())
				{
					await this._syncUpAdapter.DeleteEventsAsync(user, toDeleteRemote, graphclient);
				}
			}
			#endregion

			#region remote migration-flagging-verwaltete-meetings

			// A managed meeting is an online meeting, or an event with attendees other than the
			// user. The same predicate is used for remoteCreated and localExisting further down,
			// so any change has to be made in all three places.
			var remoteVerwalteteMeetings = remoteEvents.Where(x => x.IsOnlineMeeting.GetValueOrDefault() || (!x.IsOnlineMeeting.GetValueOrDefault() && !x.Attendees.IsNullOrEmpty() && x.HasOtherAttendees(user))).ToList();
			if (!remoteVerwalteteMeetings.IsNullOrEmpty())
			{
				this._logger.LogInformation($"Es wurden {remoteVerwalteteMeetings.Count} remote verwaltete Meetings gefunden, diese werden nun remote markiert, der Syncdienst erstellt/updated diese dann im Hauptsystem.");
				this.OnMigrationProgress($"Markiere {remoteVerwalteteMeetings.Count} als remote verwaltete Meetings erkannte Termine in Office365 für den Syncdienst.");
				using (var graphclient = await this._graphConnector.ConnectAsync())
				{
					await this._syncUpAdapter.MarkEventsForLaterChangeFiringAsync(user, remoteVerwalteteMeetings);
				}
			}
			#endregion

			#region remote migration-flagging-neue-Termine

			// Meetings already flagged in the previous step are removed here so they are not
			// flagged a second time as newly created. remoteCreated is changed in place.
			remoteCreated.RemoveAll(x => x.IsOnlineMeeting.GetValueOrDefault() || (!x.IsOnlineMeeting.GetValueOrDefault() && !x.Attendees.IsNullOrEmpty() && x.HasOtherAttendees(user))); // entfernen von Verwalteten Meetings, muss in sync up part gemacht werden.
			if (!remoteCreated.IsNullOrEmpty())
			{
				this._logger.LogInformation($"Es wurden {remoteCreated.Count} neue Termine in Office365 erstellt, diese werden nun remote markiert, der Syncdienst erstellt diese dann im Hauptsystem.");
				this.OnMigrationProgress($"Markiere {remoteCreated.Count} als neu erstellt erkannte Termine in Office365 für den Syncdienst.");
				using (var graphclient = await this._graphConnector.ConnectAsync())
				{
					await this._syncUpAdapter.MarkEventsForLaterChangeFiringAsync(user, remoteCreated);
				}
			}
			#endregion

			#region Lokale Migration-Änderungen und löschungen aus Exchange in Office365

			// Matched local meetings are saved with the last argument set to false. The plain
			// matched appointments below are saved with true, following the log texts that say
			// which side the sync service will update.
			var onlinemeetingsToMigrate = localExisting.Where(x => x.IsOnlineMeeting.GetValueOrDefault() || (!x.IsOnlineMeeting.GetValueOrDefault() && !x.Attendees.IsNullOrEmpty() && x.HasOtherAttendees(user))).ToList();
			if (!onlinemeetingsToMigrate.IsNullOrEmpty())
			{
				this._logger.LogInformation($"Es wurden {onlinemeetingsToMigrate.Count} übereinstimmende Onlinemeeting-Termine im Hauptsystem gefunden, diese werden nun migriert und als aktuell gekennzeichnet. Der Syncdienst updatet die Termine dann im Hauptsystem.");
				this.OnMigrationProgress($"Markiere {onlinemeetingsToMigrate.Count} als vorhanden erkannte Onlinemeeting-Termine lokal für den Syncdienst.");
				await this._localAppointmentService.SaveSyncedEventsAsync(user, onlinemeetingsToMigrate, null, false);
			}

			// Must run after onlinemeetingsToMigrate has been taken from localExisting. If the
			// order were reversed, meetings would never be saved with false.
			localExisting.RemoveAll(x => x.IsOnlineMeeting.GetValueOrDefault() || (!x.IsOnlineMeeting.GetValueOrDefault() && !x.Attendees.IsNullOrEmpty() && x.HasOtherAttendees(user))); // entfernen von Verwalteten Meetings, muss in sync up part gemacht werden.
			if (!localExisting.IsNullOrEmpty())
			{
				this._logger.LogInformation($"Es wurden {localExisting.Count} übereinstimmende Termine im Hauptsystem gefunden, diese werden nun migriert und als veraltet gekennzeichnet. Der Syncdienst updatet die Termine dann in Office 365.");
				this.OnMigrationProgress($"Markiere {localExisting.Count} als vorhanden erkannte Termine lokal für den Syncdienst.");
				await this._localAppointmentService.SaveSyncedEventsAsync(user, localExisting, null, true);
			}
			#endregion
			this.OnMigrationProgress($"Remote Migration für {user.BenutzerKuerzel} abgeschlossen.{Line}{Line}");
			// Written only after every step above has finished. If any step throws, the state
			// stays NotStarted, and a rerun redoes all steps, including deletions that already
			// happened.
			await this.WriteMigrationStateToGrdAsync(user, MigrationState.RemoteMigrated);
		}

		/// <summary>
		/// Führt die lokale seitige migration durch.
		/// </summary>
		/// <param name="user">Termin Sync User.</param>
		/// <param name="remoteEvents">Office365 termine, für die AlvedorTerminId schon extrahiert wurde.</param>
		/// <param name="since">Seit wann evtl. eingefügt und modifiziert gesucht werden sollen.</param>
		/// <returns>A Task.</returns>
		private async Task ExecuteLocalMigrationAsync(DtoTerminSyncUser user, List<DtoExtendetGraphEvent> remoteEvents, DateTime since)
		{
			this._logger.LogTrace("{Method}({param1})", nameof(this.ExecuteLocalMigrationAsync), user);
			// This needs RemoteMigrated. The state is read twice, so it costs two database
			// queries, and each read rejects one of the two other states.
			if (await this.LoadMigrationStateFromGrdASync(user) == MigrationState.NotStarted)
			{
				throw new InvalidOperationException($"Migration wurde noch nicht für {user.BenutzerKuerzel} begonnen.");
			}

			if (await this.LoadMigrationStateFromGrdASync(user) == MigrationState.MigrationDone)
			{
				throw new InvalidOperationException($"Migration wurde bereits für {user.BenutzerKuerzel} durchgeführt.");
			}

			this.OnMigrationProgress("Ermittle lokale gelöschte Termine.");
			var nichtMehrInMontstrgPers = await this._localDeprecatedAppointmentService.LoadWithOldServiceSyncedAppointmentsFromMontrSrgRemovedAsync(user, since);
			this.OnMigrationProgress($"Es konnten {nichtMehrInMontstrgPers.Count} Lokal gelöschte Termine gefunden werden.{Line}");
			using (var graphclient = await this._graphConnector.ConnectAsync())
			{
				// Appointments removed locally are deleted in Office365 right away, before the
				// matching below. The delete call runs even when the list is empty.
				await this._syncUpAdapter.DeleteEventsAsync(user, nichtMehrInMontstrgPers, graphclient); // Hier noch direkt löschen
			}

			// Bereinigen der remote events, ansonsten haben wir remote events, die nicht gefunden werden und diese würden neu erstellt werden.
			remoteEvents = remoteEvents.Where(x => !nichtMehrInMontstrgPers.Contains(x.Id!)).ToList();

			this.OnMigrationProgress("Ermittle lokale ehemals gesyncte Termine.");
			var appointments = await this._localDeprecatedAppointmentService.LoadLatestAppointmentsAsync(user, since);
			this.OnMigrationProgress($"Es konnten {appointments.Count} lokale ehemals gesyncte Termine gefunden werden.{Line}");
			var remoteEventsToMigrate = new List<DtoExtendetGraphEvent>();
			foreach (var appointment in appointments)
			{
				// Ids are compared in their escaped form, because the stored RemoteEventId and the
				// Graph Id can differ in encoding. The AlvedorTerminId must also match, so an
				// event Id that was reused with another appointment is not taken.
				var foundEvent = remoteEvents.FirstOrDefault(x => (EventIdConverter.GetEscapedEventId(x.Id!)) == (EventIdConverter.GetEscapedEventId(appointment.RemoteEventId))
					&& x.AlvedorTerminId == appointment.AlvedorTerminId);

				if (foundEvent is null)
				{
					// A missing event is only logged and the appointment is skipped, so the state
					// still moves on to MigrationDone.
					this._logger.LogInformation($"Achtung! Der Termin '{appointment.AlvedorTerminId}' ist in Office365 nicht vorhanden!");
				}
				else
				{
					remoteEventsToMigrate.Add(foundEvent);
				}
			}

			if (remoteEventsToMigrate.Any())
			{
				this.OnMigrationProgress($"Es konnten {remoteEventsToMigrate.Count} lokal zu migrierende Termine gefunden werden.{Environment.NewLine}Diese werden nun für den Syncdienst markiert.{Environment.NewLine}{Line}");
				await this._localAppointmentService.SaveSyncedEventsAsync(user, remoteEventsToMigrate, null, true);
			}

			this.OnMigrationProgress($"Lokale Migration für {user.BenutzerKuerzel} abgeschlossen.");
			// After this the user can run neither ExecuteRemoteMigrationAsync nor
			// ExecuteLocalMigrationAsync again until ResetMigrationState is called.
			await this.WriteMigrationStateToGrdAsync(user, MigrationState.MigrationDone);
		}

		/// <summary>
		/// Gibt den aktuellen migrationsstatus für den Benutzer an.
		/// </summary>
		/// <param name="user">Benutzer.</param>
		/// <returns>Migrationsstatus.</returns>
		private async Task<MigrationState> LoadMigrationStateFromGrdASync(DtoTerminSyncUser user)
		{
			this._logger.LogTrace("{Method}({param1})", nameof(this.LoadMigrationStateFromGrdASync), user);
			// Matches the state row by the fixed key, the user's Kuerzel and the Mandant. An empty
			// or null configured Mandant matches only rows whose Mandant is also null or empty, so
			// tenants without a Mandant keep their own state rows.
			var migrationState = await this._grdCtx.GrdFelde.Where(x => x.GrdNummer == Office365EventmigrationstateGrdKey && x.Benutzer == user.BenutzerKuerzel && (string.IsNullOrEmpty(this._mandant) ? string.IsNullOrEmpty(x.Mandant) : x.Mandant == this._mandant)).Select(x => x.GrdInhalt).AsNoTracking().TagWith(nameof(this.LoadMigrationStateFromGrdASync)).FirstOrDefaultAsync();
			// A missing row or text that does not parse as a MigrationState both count as
			// NotStarted, so a damaged value makes the user eligible for a fresh migration.
			return migrationState is null ? MigrationState.NotStarted : (System.Enum.TryParse<MigrationState>(migrationState, out var parsedEnum) ? parsedEnum : MigrationState.NotStarted);
		}

		/// <summary>
		/// Schreiben sie migrationsstatus in grd.
		/// </summary>
		/// <param name="user">Benutzer.</param>
		/// <param name="state">Zu schreibender Migrationstatus.</param>
		/// <returns>A Task.</returns>
		private async Task WriteMigrationStateToGrdAsync(DtoTerminSyncUser user, MigrationState state)
		{
			this._logger.LogTrace("{Method}({param1}, {param2})", nameof(this.WriteMigrationStateToGrdAsync), user, state);
			// Uses the same filter as LoadMigrationStateFromGrdASync. Without AsNoTracking the
			// loaded row is tracked, so setting GrdInhalt below is persisted by SaveChangesAsync.
			var data = await this._grdCtx.GrdFelde.Where(x => x.GrdNummer == Office365EventmigrationstateGrdKey && x.Benutzer == user.BenutzerKuerzel && (string.IsNullOrEmpty(this._mandant) ? string.IsNullOrEmpty(x.Mandant) : x.Mandant == this._mandant)).FirstOrDefaultAsync();
			if (data is null)
			{
				// This is the first write for this user and Mandant. The row is added, and
				// GrdInhalt is filled in below for both new and existing rows.
				data = new GrdFelde()
				{
					GrdNummer = Office365EventmigrationstateGrdKey,
					Benutzer = user.BenutzerKuerzel,
					Mandant = this._mandant,
				};

				await this._grdCtx.GrdFelde.AddAsync(data);
			}

			// Stored as the enum name, for example "RemoteMigrated". Enum.TryParse in the load
			// method depends on this, so renaming an enum member makes existing rows read back as
			// NotStarted.
			data.GrdInhalt = state.ToString();
			await this._grdCtx.SaveChangesAsync();
		}

		/// <summary>
		/// Event-Handler für migrationsfortschritt.
		/// </summary>
		/// <param name="e">Nachricht.</param>
		private void OnMigrationProgress(string e)
		{
			this._logger.LogInformation(e);
			this.MigrationProgress?.Invoke(this, e);
		}
		#endregion

		#region public methods

		/// <summary>
		/// Migrationsstatus zurücksetzen.
		/// </summary>
		/// <param name="users">Betroffene Benutzer.</param>
		/// <returns>Ein Task.</returns>
		public async Task ResetMigrationState(params DtoTerminSyncUser[] users)
		{
			this._logger.LogTrace("{Method}({param1})", nameof(this.ResetMigrationState), users);
			foreach (var user in users)
			{
				// Only sets the stored state to NotStarted. It undoes no remote deletions and no
				// local saves.
				await this.WriteMigrationStateToGrdAsync(user, MigrationState.NotStarted);
			}
		}

		/// <summary>
		/// Starten sie den prozess, um Termine zu migrieren.
		/// </summary>
		/// <param name="since">Since.</param>
		/// <param name="users">User.</param>
		/// <returns>A Task.</returns>
		public async Task MigrateAppointmentsAsync(DateTime since, params DtoTerminSyncUser[] users)
		{
			this._logger.LogTrace("{Method}({param1}, {param2})", nameof(this.MigrateAppointmentsAsync), since, users);

			foreach (var user in users)
			{
				// Checked before any Graph load, so a user who has already started fails fast. The
				// exception also stops all users that come after this one in the array, while
				// earlier users keep their finished state.
				if (await this.LoadMigrationStateFromGrdASync(user) != MigrationState.NotStarted)
				{
					throw new InvalidOperationException($"Migration wurde für {user.BenutzerKuerzel} bereits begonnen oder durchgeführt.");
				}

				this.OnMigrationProgress($"Lade Termine für {user.BenutzerKuerzel} aus Office365.");
				var remoteEvents = await this.GetAllRemoteEventsExtendedAsync(user, since);
				this.OnMigrationProgress($"{remoteEvents.Count} Termine von Office365 geladen.");
				await this.ExecuteRemoteMigrationAsync(user, remoteEvents);
				// Gets the same remoteEvents list that the remote step used. The remote step
				// deletes events in Office365 but does not remove them from this list.
				await this.ExecuteLocalMigrationAsync(user, remoteEvents, since);
				this.OnMigrationProgress($"Migration für {user.BenutzerKuerzel} abgeschlossen.{Line}{Line}");
			}
		}

		/// <summary>
		/// Prüft, ob Termintabelle existiert.
		/// </summary>
		/// <returns>Boolean.</returns>
		public async Task<bool> TableExistsAsync()
		{
			this._logger.LogTrace("{Method}()", nameof(this.TableExistsAsync));
			try
			{
				// Used purely as a probe. Any exception, whatever the cause, is reported as a
				// missing table, so connection errors also return false.
				await this._terminContext.Office365SyncTermine.CountAsync(s => s.Id > 0);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Gibt das SQL zurück, um termintabelle zu erstellen.
		/// </summary>
		/// <returns>SQL Code.</returns>
		public async Task<string> GetMigrationSqlAsync()
		{
			this._logger.LogTrace("{Method}()", nameof(this.GetMigrationSqlAsync));
			// The relative path is resolved against the process working directory. For a service
			// this may not be the application folder.
			return await File.ReadAllTextAsync("create_table.sql");
		}

		/// <summary>
		/// Erstellt die tabelle mit gegebenem sql.
		/// </summary>
		/// <param name="sql">SQL Code zum erstellen der tabelle.</param>
		/// <returns>A Task.</returns>
		public async Task CreateTableAsync(string sql)
		{
			this._logger.LogTrace("{Method}()", nameof(this.CreateTableAsync));
			// The SQL is run as given, with no parameters.
			await this._terminContext.Database.ExecuteSqlRawAsync(sql);
		}

		/// <summary>
		/// Löscht die jetzt existierende Tabelle.
		/// </summary>
		/// <returns>A Task.</returns>
		public async Task DropTableAsync()
		{
			this._logger.LogWarning("{Method}()", nameof(this.DropTableAsync));
			await this._terminContext.Database.ExecuteSqlRawAsync("DROP TABLE Office365SyncTermine;");
		}

		/// <summary>
		/// Löscht die passenden Office365 termine nuzter dem user kalender.
		/// </summary>
		/// <param name="user">Benutzer.</param>
		/// <param name="keepTeams">Bestimmt, ob Teams-Termine behalten werden sollen.</param>
		/// <returns>A Task.</returns>
		/// <remarks>
		/// Führt einen dauerhaftem löschvorgang von JEDEM Termin aus, der mit ALVEDOR Markern versehen ist.
		/// </remarks>
		public async Task DeleteAllRemoteEventsAsync(DtoTerminSyncUser user, bool keepTeams)
		{
			this._logger.LogTrace("{Method}({param1})", nameof(this.DeleteAllRemoteEventsAsync), user);
			using (var graphclient = await this._graphConnector.ConnectAsync())
			{
				// Deletes every event that carries the ALVEDOR marker, for good. The graphclient
				// opened here is not passed to the call.
				await this._syncUpAdapter.DeleteAllEventsAsync(user, this._syncDownAdapter, keepTeams);
			}
		}

		/// <summary>
		/// Gibt alle remote events inkl. AlvedorTerminId property zurück (falls verfügbar).
		/// </summary>
		/// <param name="user">Benutzer.</param>
		/// <param name="since">Ab wann Termine geladen werden sollen.</param>
		/// <returns>Eine Liste von dto-Objekten.</returns>
		public async Task<List<DtoExtendetGraphEvent>> GetAllRemoteEventsExtendedAsync(DtoTerminSyncUser user, DateTimeOffset since)
		{
			this._logger.LogTrace("{Method}({param1})", nameof(this.GetAllRemoteEventsExtendedAsync), user);
			using (var graphclient = await this._graphConnector.ConnectAsync())
			{
				var events = await this._syncDownAdapter.GetAllEventsAsync(user, graphclient, since);

				// Besorgen der Alvedor termin id aus den remote events, sofern verfügbar.
				var remoteEvents = new List<DtoExtendetGraphEvent>();
				foreach (var aEvent in events)
				{
					var possibleAlvedorId = this._alvedorTerminSingleValueExtendedPropertyService.ExtractAlvedorTerminId(aEvent);
					// Events without an extractable AlvedorTerminId get a DTO whose
					// AlvedorTerminId is null. ExecuteRemoteMigrationAsync splits the list on
					// exactly that.
					remoteEvents.Add(possibleAlvedorId.HasValue ? new DtoExtendetGraphEvent(aEvent, possibleAlvedorId.Value) : new DtoExtendetGraphEvent(aEvent));
				}

				return remoteEvents;
			}
		}
		#endregion

		/// <summary>
		/// Status der Migration.
		/// </summary>
		private enum MigrationState
		{
			/// <summary>
			/// Noch nicht angefangen.
			/// </summary>
			NotStarted,
			/// <summary>
			/// Remote migriert.
			/// </summary>
			RemoteMigrated,
			/// <summary>
			/// Migration erledigt.
			/// </summary>
			MigrationDone,
		}
	}
}
