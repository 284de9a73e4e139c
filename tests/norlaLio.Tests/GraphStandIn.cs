using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace norlaLio.Tests;

/// <summary>
/// The Graph and update server stand-in (stubs/GraphStandIn) as a process of its own on a free loopback port, with
/// empty calendars; killed on Dispose. It starts in a fraction of a second, so each test takes its own.
/// Calendars are read and changed over plain HTTP, the way a change "in Office 365" is made by hand.
/// </summary>
public sealed class GraphStandIn : IDisposable
{
    public const string Anna = "anna.berger@example.com";
    public const string Bernd = "bernd.koch@example.com";

    /// <summary>
    /// The id of the AlvedorTerminId property with the service's default Guid and Name.
    /// </summary>
    public const string AlvedorTerminIdProperty = "Integer {b52b0aa8-daf4-4bf2-82fe-d07a099151d3} Name AlvedorTerminId";

    private readonly Process _process;
    private readonly HttpClient _http = new();

    public GraphStandIn()
    {
        // The test assembly's folder is bin/<Configuration>/net10.0/, the stand-in's too.
        var bin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var configuration = bin.Parent!.Name;
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "norlaLio.sln")))
        {
            root = root.Parent ?? throw new DirectoryNotFoundException("norlaLio.sln nicht gefunden");
        }
        var dll = Path.Combine(root.FullName, "stubs", "GraphStandIn", "bin", configuration, "net10.0", "GraphStandIn.dll");
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:0")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        // Both streams are read to their end, so the stand-in never blocks on a full pipe.
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Trim() is { } line && line.StartsWith("Now listening on: "))
            {
                listening.TrySetResult(line["Now listening on: ".Length..]);
            }
        };
        _process.ErrorDataReceived += (_, _) => { };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (Task.WaitAny([listening.Task, _process.WaitForExitAsync()], TimeSpan.FromSeconds(20)) != 0)
        {
            Dispose();
            throw new TimeoutException($"{dll} meldet keinen Port");
        }
        Url = listening.Task.Result.TrimEnd('/') + "/";
    }

    /// <summary>
    /// http://127.0.0.1:PORT/ (Graph under v1.0/, the update server's files under _ALVEDOR.ServiceUpdater/).
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// The settings that point the service at the stand-in, and further ones.
    /// </summary>
    public Dictionary<string, string?> Settings(params (string Key, string Value)[] more)
    {
        var settings = new Dictionary<string, string?>
        {
            ["AzureIdentity:GraphBaseUrl"] = Url + "v1.0",
            ["AzureIdentity:TenantId"] = "standin",
            ["AzureIdentity:ClientId"] = "standin",
            ["AzureIdentity:ClientSecret"] = "standin",
            ["Updater:OnlineUpdateUrl"] = Url,
        };
        foreach (var (key, value) in more)
        {
            settings[key] = value;
        }
        return settings;
    }

    /// <summary>
    /// All events of the mailbox with their AlvedorTerminId property, in the order they were created.
    /// </summary>
    public async Task<List<JsonObject>> EventsAsync(string mailbox)
    {
        var page = await SendAsync(HttpMethod.Get, mailbox, $"events?$top=1000&$expand={Expand}");
        return page!["value"]!.AsArray().Select(e => e!.AsObject()).ToList();
    }

    /// <summary>
    /// The event with its AlvedorTerminId property; null when it doesn't exist.
    /// </summary>
    public async Task<JsonObject?> EventAsync(string mailbox, string id, string property = AlvedorTerminIdProperty) =>
        (await SendAsync(HttpMethod.Get, mailbox, $"events/{id}?$expand=singleValueExtendedProperties($filter=id eq '{property}')"))?.AsObject();

    /// <summary>
    /// A new event from subject, start and end (local time), and further properties.
    /// </summary>
    public async Task<JsonObject> CreateAsync(string mailbox, string subject, DateTime start, DateTime end, JsonObject? more = null)
    {
        var body = more ?? new JsonObject();
        body["subject"] = subject;
        body["start"] = new JsonObject { ["dateTime"] = start.ToString("s"), ["timeZone"] = TimeZoneInfo.Local.Id };
        body["end"] = new JsonObject { ["dateTime"] = end.ToString("s"), ["timeZone"] = TimeZoneInfo.Local.Id };
        return (await SendAsync(HttpMethod.Post, mailbox, "calendars/Calendar/events", body))!.AsObject();
    }

    public Task<JsonNode?> PatchAsync(string mailbox, string id, JsonObject body) => SendAsync(HttpMethod.Patch, mailbox, $"events/{id}", body);

    public Task<JsonNode?> DeleteAsync(string mailbox, string id) => SendAsync(HttpMethod.Delete, mailbox, $"events/{id}");

    /// <summary>
    /// A Graph call under v1.0/users/{mailbox}/; null for 404 and for an empty answer.
    /// </summary>
    private async Task<JsonNode?> SendAsync(HttpMethod method, string mailbox, string path, JsonObject? body = null)
    {
        using var request = new HttpRequestMessage(method, $"{Url}v1.0/users/{mailbox}/{path}");
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }
        using var response = await _http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>
    /// The value of the AlvedorTerminId property of an event read with it; null without one.
    /// </summary>
    public static string? AlvedorTerminId(JsonNode? ev) =>
        (string?)ev?["singleValueExtendedProperties"]?.AsArray().SingleOrDefault(p => (string?)p!["id"] == AlvedorTerminIdProperty)?["value"];

    private static string Expand => $"singleValueExtendedProperties($filter=id eq '{AlvedorTerminIdProperty}')";

    public void Dispose()
    {
        _http.Dispose();
        try
        {
            _process.Kill(true);
            _process.WaitForExit(10000);
        }
        catch (InvalidOperationException)
        {
            // already ended
        }
        _process.Dispose();
    }
}
