/*
 * Reads a user's Office 365 calendar through Microsoft Graph in two ways: a full page-by-page load
 * of events that start after a given time, and an incremental change feed based on calendarView
 * delta. GetRemoteChangesAsync opens a client, pulls the delta pages through GetChangedEventsAsync
 * and turns each raw event into a DtoExtendetGraphEvent marked Created, Updated or Deleted,
 * leaving out series events. The delta position lives in user.Office365DeltaLink, which is read at
 * the start and rewritten after every page, so the caller has to save the user afterwards. Both
 * loaders log errors, swallow them and return the pages already read.
 */
using norlaLio.Config.Contracts;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.Enum;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.CalendarView.Delta;
using Microsoft.Graph.Users.Item.Events;
using Microsoft.Kiota.Abstractions;
using Event = Microsoft.Graph.Models.Event;
using ChangeType = norlaLio.Services.Enum.ChangeType;


namespace norlaLio.Services.Office365;

public class Office365SyncDownAdapter : Office365SyncBaseAdapter, IOffice365SyncDownAdapter
{
    private readonly ISyncConfiguration _syncConfiguration;


    public Office365SyncDownAdapter(ILogger<Office365SyncDownAdapter> logger,
        IMicrosoftGraphConnector graphConnector,
        ISyncConfiguration syncConfiguration,
        IAlvedorTerminSingleValueExtendedPropertyService alvedorTerminSingleValueExtendedPropertyService) : base(
        logger, graphConnector)
    {
        _syncConfiguration = syncConfiguration;
        _alvedorTerminSingleValueExtendedPropertyService = alvedorTerminSingleValueExtendedPropertyService;
        // A missing or non-positive page size falls back to 23, so PageSize 0 becomes 23. The
        // default is written back into the injected configuration object, and anything else
        // holding that object also sees 23.
        _syncConfiguration.PageSize ??= 23;
        if (_syncConfiguration.PageSize < 1)
        {
            _syncConfiguration.PageSize = 23;
        }

        // The extended select list is static, so only the first instance builds it and later
        // instances keep that array.
        if (_extendedParameters != null)
        {
            return;
        }

        // Adds the extended properties to the select list used by the full load. The delta
        // requests use the plain list without them.
        var excParams = QueryParameterConstant.Parameters.ToList();
        excParams.Add("singleValueExtendedProperties");
        _extendedParameters = excParams.ToArray();
    }

    /// <summary>
    /// Shared by all instances and null until the first constructor run.
    /// </summary>
    private static string[]? _extendedParameters;
    private readonly IAlvedorTerminSingleValueExtendedPropertyService _alvedorTerminSingleValueExtendedPropertyService;

    public async Task<List<Event>> GetAllEventsAsync(DtoTerminSyncUser user, GraphServiceClient graphClient,
        DateTimeOffset since)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(GetAllEventsAsync), user,
            graphClient, since);
        return await LoadAllEvents(user, graphClient, since);
    }

    private async Task<List<Event>> LoadAllEvents(DtoTerminSyncUser user, GraphServiceClient graphClient,
        DateTimeOffset since)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(LoadAllEvents), user, graphClient, since);
        var events = new List<Event>();
        try
        {
            var hasMore = true;
            events = new List<Event>();
            var deltalink = "";
            while (hasMore)
            {
                // The empty start value selects the filtered first request. After that, each
                // page's next link drives the loop.
                if (string.IsNullOrEmpty(deltalink))
                {
                    // The first page asks for events starting at or after since, in round-trip
                    // format, with up to 100 per page. Times come back in the machine's local time
                    // zone, and the extended properties are expanded through the property
                    // service's filter string.
                    var initalResponse = await graphClient.Users[user.eMailAddress].Events
                        .GetAsync(requestConfiguration =>
                        {
                            requestConfiguration.QueryParameters.Filter = $"start/dateTime ge '{since:o}'";
                            requestConfiguration.QueryParameters.Top = 100;
                            requestConfiguration.QueryParameters.Select = _extendedParameters;
                            requestConfiguration.QueryParameters.Expand = new[]
                            {
                                _alvedorTerminSingleValueExtendedPropertyService.QueryFilterString
                            };
                            requestConfiguration.Headers.Add("Prefer",
                                $"outlook.timezone=\"{TimeZoneInfo.Local.Id}\"");
                        });
                    // A null page ends the loop and keeps the events gathered so far.
                    if (initalResponse?.Value == null)
                    {
                        Logger.LogInformation("initalResponse ist null");
                        break;
                    }

                    deltalink = initalResponse.OdataNextLink;
                    events.AddRange(initalResponse.Value);
                    hasMore = !string.IsNullOrEmpty(deltalink); //weitere Daten vorhanden
                }
                else
                {
                    // Follow-up pages are read straight from the next-link URL, so no query
                    // options are set again here.
                    var eventResponse = await graphClient.Users[user.eMailAddress].Events.Delta.WithUrl(deltalink)
                        .GetAsDeltaGetResponseAsync();
                    if (eventResponse?.Value == null)
                    {
                        Logger.LogInformation("eventResponse ist null");
                        break;
                    }

                    events.AddRange(eventResponse.Value);
                    hasMore = eventResponse.OdataNextLink != null;
                    if (hasMore)
                    {
                        Logger.LogDebug("NextDeltaLink erhalten - es sind mehr Daten vorhanden.");
                        deltalink = eventResponse.OdataNextLink;
                    }
                    else
                    {
                        Logger.LogDebug("Kein NextDeltaLink erhalten - alle Termine geladen.");
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Errors end the load without being rethrown. The caller gets the events collected
            // before the failure, which may be none.
            Logger.LogError(exception, "Fehler beim Laden aller Termine!");
            if (exception.InnerException != null)
            {
                Logger.LogInformation(exception.InnerException.Message);
            }
        }

        return events;
    }

    public async Task<IList<DtoExtendetGraphEvent>> GetRemoteChangesAsync(DtoTerminSyncUser user)
    {
        Logger.LogTrace("{Method}()", nameof(GetRemoteChangesAsync));
        // Declared outside the try so that finally can dispose any client that was opened, even
        // when processing throws.
        GraphServiceClient? graphClient = null;
        try
        {
            graphClient = await GraphConnector.ConnectAsync();
            var changedEvents = await GetChangedEventsAsync(user, graphClient);
            List<DtoExtendetGraphEvent> remoteEventList = new List<DtoExtendetGraphEvent>();
            foreach (Event val in changedEvents)
            {
                DtoExtendetGraphEvent? remoteEvent = null;
                // Items without an ICalUId are fetched again by id. If the event is gone, because
                // GetEventAsync returned null on a 404, or it still has no ICalUId, it is reported
                // as Deleted and built from the delta item.
                if (val.ICalUId == null)
                {
                    var calEvent = await GetEventAsync(user, val.Id, graphClient);
                    if (calEvent == null || calEvent.ICalUId == null)
                    {
                        remoteEvent = new DtoExtendetGraphEvent(val);
                        remoteEvent.ChangeType = ChangeType.Deleted;
                    }
                    else
                    {
                        // remoteEvent is still null here, so a result without created or modified
                        // times stays null and the event is dropped.
                        remoteEvent = GetDtoExtendetGraphEvent(calEvent, remoteEvent);
                    }
                }
                else
                {
                    remoteEvent = GetDtoExtendetGraphEvent(val, remoteEvent);
                }

                if (remoteEvent != null)
                {
                    // Recurring masters and their occurrences are logged and left out, so series
                    // changes never reach the result list.
                    if (remoteEvent.Recurrence != null || remoteEvent.SeriesMasterId != null)
                    {
                        Logger.LogWarning(
                            $"Termin '{remoteEvent.Id}' {remoteEvent.Subject} ist Teil einer Terminserie und wird nicht synchronisiert!");
                    }
                    else
                    {
                        remoteEventList.Add(remoteEvent);
                        Logger.LogDebug(
                            $"Event '{remoteEvent.Id}'{Environment.NewLine}is {remoteEvent.ChangeType} '{remoteEvent.Subject}'; ChangeKey:'{remoteEvent.ChangeKey}'; LastModified:'{remoteEvent.LastModifiedDateTime}'");
                        remoteEvent = null;
                    }
                }
            }

            return remoteEventList;
        }
        finally
        {
            if (graphClient != null)
            {
                graphClient.Dispose();
            }
        }
    }

    /// <summary>
    /// Marks an event Created if it was last modified within 5 seconds of its creation, and Updated
    /// otherwise. Created at 10:00:00 and modified at 10:00:04 gives 4 seconds, so Created;
    /// modified at 10:00:09 gives Updated. A modification time earlier than creation gives a
    /// negative difference, which also counts as Created. If either timestamp is missing, the
    /// passed-in remoteEvent comes back unchanged.
    /// </summary>
    private DtoExtendetGraphEvent? GetDtoExtendetGraphEvent(Event val, DtoExtendetGraphEvent? remoteEvent)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(GetDtoExtendetGraphEvent), val, remoteEvent);

        if (val.CreatedDateTime.HasValue)
        {
            if (val.LastModifiedDateTime.HasValue)
            {
                var dateTimeOffset = val.LastModifiedDateTime.Value;
                if (dateTimeOffset.Subtract(val.CreatedDateTime.Value).TotalSeconds <= 5)
                {
                    remoteEvent = new DtoExtendetGraphEvent(val);
                    remoteEvent.ChangeType = ChangeType.Created;
                }
                else
                {
                    remoteEvent = new DtoExtendetGraphEvent(val);
                    remoteEvent.ChangeType = ChangeType.Updated;
                }
            }
        }

        return remoteEvent;
    }


    /// <summary>
    /// Stores the next link or final delta link on the user after each page, so the next run
    /// resumes from there; a link that Graph refuses is dropped. The caller must persist the user.
    /// </summary>
    private async Task<List<Event>> GetChangedEventsAsync(DtoTerminSyncUser user, GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(GetChangedEventsAsync), user, graphClient);
        var events = new List<Event>();
        try
        {
            var hasMore = true;
            events = new List<Event>();
            while (hasMore)
            {
                // Progress is logged from the second page on.
                if (events.Any())
                {
                    Logger.LogInformation(
                        "Suche nach weiteren Änderungen. Es wurden bereits {events} Änderungen in Office365 gefunden.",
                        events.Count);
                }

                DeltaGetResponse? calView;
                // A stored link resumes the previous delta window. Without one, a new delta starts
                // with the date range from SetInitialDeltaInitialRequestConfiguration. Both paths
                // send the same select list and Prefer headers.
                if (!string.IsNullOrEmpty(user.Office365DeltaLink))
                {
                    calView = await graphClient.Users[user.eMailAddress].CalendarView.Delta.WithUrl(user
                            .Office365DeltaLink)
                        .GetAsDeltaGetResponseAsync(SetDeltalRequestConfiguration);
                }
                else
                {
                    calView = await graphClient.Users[user.eMailAddress].CalendarView.Delta
                        .GetAsDeltaGetResponseAsync(SetInitialDeltaInitialRequestConfiguration);
                }

                // A null page stops paging and leaves the link from the last good page on the
                // user.
                if (calView?.Value == null)
                {
                    Logger.LogInformation("calView ist null");
                    break;
                }

                events.AddRange(calView.Value);

                hasMore = calView.OdataNextLink != null;
                if (hasMore)
                {
                    Logger.LogDebug("NextDeltaLink erhalten - es sind mehr Daten vorhanden.");
                    user.Office365DeltaLink = calView.OdataNextLink;
                }
                else
                {
                    Logger.LogDebug("Kein NextDeltaLink erhalten - alle Termine geladen.");
                    // On the last page, the delta link marks where the next run picks up changes.
                    user.Office365DeltaLink = calView.OdataDeltaLink;
                }
            }
        }
        catch (Exception exception)
        {
            // Events gathered before the failure are still returned, even when the link is reset
            // below.
            Logger.LogError(exception, "Fehler beim Laden der Änderungen");
            if (exception.InnerException != null)
            {
                Logger.LogInformation(exception.InnerException.Message);
            }

            // A link Graph rejects (400) or that has expired (410 Gone) would fail every run, so it
            // is dropped and the next run starts a fresh delta window.
            if (exception is ApiException { ResponseStatusCode: 400 or 410 })
            {
                user.Office365DeltaLink = null;
            }
        }

        return events;
    }


    /// <summary>
    /// Sets the window for a first delta, from local midnight MonthsPast months back to 50 years
    /// ahead, both written in round-trip "O" format with the local offset. With MonthsPast 3, the
    /// window starts at midnight three months before today's date. This runs only when the user has
    /// no stored link.
    /// </summary>
    private void SetInitialDeltaInitialRequestConfiguration(
        RequestConfiguration<DeltaRequestBuilder.DeltaRequestBuilderGetQueryParameters> requestConfiguration)
    {
        Logger.LogTrace("{Method}({param1})", nameof(SetInitialDeltaInitialRequestConfiguration),
            requestConfiguration);
        SetDeltalRequestConfiguration(requestConfiguration);
        requestConfiguration.QueryParameters.StartDateTime =
            DateTime.Now.Date.AddMonths(-1 * _syncConfiguration.MonthsPast).ToString("O");
        requestConfiguration.QueryParameters.EndDateTime = DateTime.Now.Date.AddYears(50).ToString("O");
        Logger.LogInformation("Initial DeltRequest Startzeitpunkt: {0}",
            requestConfiguration.QueryParameters.StartDateTime);
    }

    /// <summary>
    /// Used by both delta paths. It selects the plain parameter list without extended properties
    /// and adds two Prefer headers: one asks for times in the local time zone, and one caps the
    /// page size at PageSize, which is 23 unless configured otherwise.
    /// </summary>
    private void SetDeltalRequestConfiguration(
        RequestConfiguration<DeltaRequestBuilder.DeltaRequestBuilderGetQueryParameters> requestConfiguration)
    {
        Logger.LogTrace("{Method}({param1})", nameof(SetDeltalRequestConfiguration), requestConfiguration);
        requestConfiguration.QueryParameters.Select = QueryParameterConstant.Parameters;
        requestConfiguration.Headers.Add("Prefer", $"outlook.timezone=\"{TimeZoneInfo.Local.Id}\"");
        requestConfiguration.Headers.Add("Prefer", $"odata.maxpagesize={_syncConfiguration.PageSize}");
    }
}
