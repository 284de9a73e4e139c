/*
 * Builds the identifiers of the Office 365 single-value extended properties that carry an
 * appointment's AlvedorTerminId, and reads that id back from events. IdString goes into the expand
 * filter of Graph requests, and ExtractAlvedorTerminId finds the matching property in a returned
 * event. LoadAlvedorTerminIdAsync combines both for one event looked up by iCalUId. The Migration
 * strings name a second, string-typed property under the same GUID with "Migration" appended to
 * the name.
 */
using norlaLio.Config.Contracts;
using norlaLio.Services.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace norlaLio.Services.Office365
{
    /// <summary>
    /// Beschreibt die erweiterte Eigenschaft, in der ein Office 365 Termin seine AlvedorTerminId trägt.
    /// </summary>
    public class AlvedorTerminSingleValueExtendedPropertyService : IAlvedorTerminSingleValueExtendedPropertyService
    {
        /// <summary>
        /// Used when no AlvedorTerminIdExtendedProperty settings are configured.
        /// </summary>
        private const string DefaultGuid = "b52b0aa8-daf4-4bf2-82fe-d07a099151d3";
        private const string DefaultName = "AlvedorTerminId";

        private readonly IAlvedorTerminIdGuidSettings _settings;
        private readonly ILogger<AlvedorTerminSingleValueExtendedPropertyService> _logger;

        public AlvedorTerminSingleValueExtendedPropertyService(IAlvedorTerminIdGuidSettings settings,
            ILogger<AlvedorTerminSingleValueExtendedPropertyService> logger)
        {
            _settings = settings;
            _logger = logger;
        }

        // The settings are read at call time, because they are bound after the container is built.
        private string Guid => string.IsNullOrEmpty(_settings.Guid) ? DefaultGuid : _settings.Guid;
        private string Name => string.IsNullOrEmpty(_settings.Name) ? DefaultName : _settings.Name;

        /// <inheritdoc/>
        public string IdString => $"Integer {{{Guid}}} Name {Name}";

        /// <inheritdoc/>
        public string QueryFilterString => $"singleValueExtendedProperties($filter=id eq '{IdString}')";

        /// <inheritdoc/>
        public string MigrateIdString => $"String {{{Guid}}} Name {Name}Migration";

        /// <inheritdoc/>
        public string MigrateQueryFilterString => $"singleValueExtendedProperties($filter=id eq '{MigrateIdString}')";

        /// <inheritdoc/>
        public int? ExtractAlvedorTerminId(Event remoteEvent)
        {
            // The id is compared without regard to case against IdString, e.g. "Integer {guid}
            // Name AlvedorTerminId". A missing property, a null value or text that is not an int
            // all give null.
            var property = remoteEvent.SingleValueExtendedProperties?
                .FirstOrDefault(p => string.Equals(p.Id, IdString, StringComparison.OrdinalIgnoreCase));
            return int.TryParse(property?.Value, out var alvedorTerminId) ? alvedorTerminId : null;
        }

        /// <inheritdoc/>
        public async Task<(bool terminIdFoundOnServer, int? remoteAlvedorTerminId)> LoadAlvedorTerminIdAsync(string email, string uid,
            GraphServiceClient graphClient)
        {
            _logger.LogTrace("{Method}({param1}, {param2})", nameof(LoadAlvedorTerminIdAsync), email, uid);
            // The event is looked up by iCalUId with the id property expanded, so the response
            // carries it. Only the first match is used.
            var response = await graphClient.Users[email].Events.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.Filter = $"iCalUId eq '{uid}'";
                requestConfiguration.QueryParameters.Expand = new[] { QueryFilterString };
            });
            var remoteEvent = response?.Value?.FirstOrDefault();
            // The tuple tells apart no event at all, (false, null), from an event found without a
            // readable id, (true, null).
            return remoteEvent == null ? (false, null) : (true, ExtractAlvedorTerminId(remoteEvent));
        }
    }
}
