// Stand-in for Microsoft Graph (the Office 365 calendars the service syncs with) and for the
// maker's update server. Graph part: each user's calendar is kept in memory and only the calls the
// project makes are answered, under /v1.0/users/{user}/ (user = e-mail address, any case). No
// sign-in: the Graph SDK sends tokens only to Microsoft's hosts, so Authorization is not checked.
// Update server part: /_ALVEDOR.ServiceUpdater/<name>.zip is zipped at request time from the folder
// Updater/ beside this program, which holds <name>.exe, the updater stand-in.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var gate = new object();
var calendars = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
long seq = 0; // raised by every change; an event's Seq is the number of its last change
string[] managed = ["id", "iCalUId", "changeKey", "createdDateTime", "lastModifiedDateTime"];
const string F7 = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

const string Users = "/v1.0/users/{user}";
app.MapGet(Users + "/events", (string user, HttpRequest req) =>
{
    var q = req.Query;
    var filter = q["$filter"].ToString();
    var f = Regex.Match(filter, @"^\s*(\S+)\s+(eq|ge)\s+'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);
    var value = f.Groups[3].Value.Replace("''", "'");
    Func<JsonObject, bool> match;
    if (filter.Length == 0)
        match = _ => true;
    else if (f.Success && f.Groups[1].Value.Equals("start/dateTime", StringComparison.OrdinalIgnoreCase) && f.Groups[2].Value == "ge")
    {
        var since = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
        match = ev => Utc(ev["start"]) >= since;
    }
    else if (f.Success && f.Groups[1].Value.Equals("iCalUId", StringComparison.OrdinalIgnoreCase) && f.Groups[2].Value == "eq")
        match = ev => (string?)ev["iCalUId"] == value;
    else
        return Error(400, "BadRequest", $"Filter not supported: {filter}");

    var top = int.TryParse(q["$top"], out var t) ? t : 10;
    var skip = int.TryParse(q["$skip"], out var s) ? s : 0;
    lock (gate)
    {
        var found = Cal(user).Where(e => !e.Deleted && match(e.Ev)).ToList();
        var result = new JsonObject
        {
            ["value"] = new JsonArray(found.Skip(skip).Take(top).Select(e => (JsonNode)View(e.Ev, req)).ToArray())
        };
        if (skip + top < found.Count)
            result["@odata.nextLink"] = Link(req, "$skip", (skip + top).ToString());
        return Results.Json(result);
    }
});

app.MapGet(Users + "/events/{id}", (string user, string id, HttpRequest req) =>
{
    lock (gate)
        return Find(user, id) is { } e ? Results.Json(View(e.Ev, req)) : NotFound();
});

app.MapPatch(Users + "/events/{id}", (string user, string id, JsonObject body, HttpRequest req) =>
{
    lock (gate)
    {
        if (Find(user, id) is not { } e)
            return NotFound();
        Merge(e.Ev, body);
        Touch(e);
        return Results.Json(View(e.Ev, req, whole: true));
    }
});

app.MapDelete(Users + "/events/{id}", (string user, string id) =>
{
    lock (gate)
    {
        if (Find(user, id) is not { } e)
            return NotFound();
        e.Deleted = true;
        e.Seq = ++seq;
        return Results.NoContent();
    }
});

app.MapPost(Users + "/calendars/{calendar}/events", (string user, JsonObject body, HttpRequest req) =>
{
    var now = Now();
    var id = Convert.ToBase64String(RandomNumberGenerator.GetBytes(45)).Replace('+', 'A').Replace('/', 'B');
    var e = new Entry(id, new JsonObject
    {
        ["id"] = id,
        ["createdDateTime"] = now,
        ["iCalUId"] = "040000008200E00074C5B7101A82E00800000000" + RandomNumberGenerator.GetHexString(32)
    });
    Merge(e.Ev, body);
    e.Ev["isOrganizer"] ??= true;
    e.Ev["organizer"] ??= new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = user, ["address"] = user } };
    lock (gate)
    {
        Touch(e);
        Cal(user).Add(e);
        return Results.Json(View(e.Ev, req, whole: true), statusCode: 201);
    }
});

// The first call names the window; every page answers the changes with Seq in (after, upto] in
// the order they were made, so an event changed while paging is left to the next round.
// $skiptoken = "since.upto.after", $deltatoken = the upto of the round it ends.
IResult Delta(string user, HttpRequest req)
{
    var q = req.Query;
    if (!DateTime.TryParse(q["startDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var from)
        || !DateTime.TryParse(q["endDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var to))
        return Error(400, "ErrorInvalidParameter", "startDateTime and endDateTime are required.");
    var prefer = string.Join(",", req.Headers["Prefer"].ToArray());
    var pageSize = Regex.Match(prefer, @"odata\.maxpagesize=(\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 10;
    lock (gate)
    {
        long since = 0, upto = seq, after = 0;
        if (q["$skiptoken"].ToString().Split('.') is [var a, var b, var c])
            (since, upto, after) = (long.Parse(a), long.Parse(b), long.Parse(c));
        else if (long.TryParse(q["$deltatoken"], out var d))
            since = after = d;

        var value = new JsonArray();
        var more = false;
        foreach (var e in Cal(user).Where(e => e.Seq > after && e.Seq <= upto).OrderBy(e => e.Seq))
        {
            var inWindow = !e.Deleted && Utc(e.Ev["start"]) < to && Utc(e.Ev["end"]) > from;
            // Events outside the window are not told; deletions only after the first round.
            if (!inWindow && (!e.Deleted || since == 0))
                continue;
            if (value.Count == pageSize)
            {
                more = true;
                break;
            }
            value.Add(e.Deleted
                ? new JsonObject { ["id"] = e.Id, ["@removed"] = new JsonObject { ["reason"] = "deleted" } }
                : View(e.Ev, req, whole: true));
            after = e.Seq;
        }

        var result = new JsonObject { ["value"] = value };
        if (more)
            result["@odata.nextLink"] = Link(req, "$skiptoken", $"{since}.{upto}.{after}");
        else
            result["@odata.deltaLink"] = Link(req, "$deltatoken", upto.ToString());
        return Results.Json(result);
    }
}
app.MapGet(Users + "/calendarView/delta()", Delta);
app.MapGet(Users + "/calendarView/delta", Delta);

app.MapGet("/_ALVEDOR.ServiceUpdater/{file}", (string file, HttpRequest req) =>
{
    if (!req.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        return Results.Unauthorized();
    var folder = Path.Combine(AppContext.BaseDirectory, "Updater");
    if (!file.EndsWith(".zip") || !File.Exists(Path.Combine(folder, Path.ChangeExtension(file, ".exe"))))
        return Results.NotFound();
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        foreach (var path in Directory.GetFiles(folder))
            // rwxr-xr-x as a unix mode, which ZipFile.ExtractToDirectory sets again on unpacking
            archive.CreateEntryFromFile(path, Path.GetFileName(path)).ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
    return Results.File(zip.ToArray(), "application/zip", file);
});

app.Run();

List<Entry> Cal(string user) =>
    calendars.TryGetValue(user, out var list) ? list : calendars[user] = [];

Entry? Find(string user, string id) => Cal(user).FirstOrDefault(e => !e.Deleted && e.Id == id);

void Touch(Entry e)
{
    e.Seq = ++seq;
    e.Ev["changeKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    e.Ev["lastModifiedDateTime"] = Now();
}

// Sets the given properties; server-set ones and @odata annotations are left out, extended
// properties are merged by id, start and end get the 7-digit form.
void Merge(JsonObject ev, JsonObject body)
{
    foreach (var (key, node) in body)
    {
        if (key.StartsWith('@') || managed.Contains(key))
            continue;
        if (key == "singleValueExtendedProperties" && node is JsonArray given)
        {
            if (ev[key] is not JsonArray props)
                ev[key] = props = [];
            foreach (var p in given)
            {
                var old = props.FirstOrDefault(x => string.Equals((string?)x?["id"], (string?)p?["id"], StringComparison.OrdinalIgnoreCase));
                if (old != null)
                    props.Remove(old);
                props.Add(p?.DeepClone());
            }
        }
        else if (key is "start" or "end" && node is JsonObject dt)
            ev[key] = new JsonObject
            {
                ["dateTime"] = DateTimeOffset.Parse((string)dt["dateTime"]!, CultureInfo.InvariantCulture).DateTime.ToString(F7),
                ["timeZone"] = (string?)dt["timeZone"] ?? "UTC"
            };
        else
            ev[key] = node?.DeepClone();
    }
}

// The event as Graph answers it: $select (any case; id always), singleValueExtendedProperties only
// those that $expand names, start and end in the zone of a Prefer: outlook.timezone header.
JsonObject View(JsonObject ev, HttpRequest req, bool whole = false)
{
    var select = whole ? [] : req.Query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var ids = whole ? [] : Regex.Matches(req.Query["$expand"].ToString(), @"id eq '((?:[^']|'')*)'")
        .Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
    var zone = Regex.Match(string.Join(",", req.Headers["Prefer"].ToArray()), "outlook\\.timezone=\"([^\"]+)\"").Groups[1].Value;
    var view = new JsonObject();
    foreach (var (key, node) in ev)
    {
        if (key == "singleValueExtendedProperties" || key != "id" && select.Length > 0 && !select.Contains(key, StringComparer.OrdinalIgnoreCase))
            continue;
        view[key] = key is "start" or "end" && zone.Length > 0
            ? new JsonObject { ["dateTime"] = TimeZoneInfo.ConvertTimeFromUtc(Utc(node), Zone(zone)).ToString(F7), ["timeZone"] = zone }
            : node?.DeepClone();
    }
    var expanded = (ev["singleValueExtendedProperties"] as JsonArray ?? [])
        .Where(p => ids.Contains((string?)p?["id"] ?? "", StringComparer.OrdinalIgnoreCase)).Select(p => p?.DeepClone()).ToArray();
    if (expanded.Length > 0)
        view["singleValueExtendedProperties"] = new JsonArray(expanded);
    return view;
}

// The link to the next page: this request with the token replaced.
string Link(HttpRequest req, string key, string value)
{
    string[] tokens = ["$skip", "$skiptoken", "$deltatoken"];
    var query = req.Query.Where(p => !tokens.Contains(p.Key))
        .Select(p => KeyValuePair.Create(p.Key, (string?)p.Value.ToString()))
        .Append(KeyValuePair.Create(key, (string?)value));
    return $"{req.Scheme}://{req.Host}{req.PathBase}{req.Path}{QueryString.Create(query)}";
}

DateTime Utc(JsonNode? dt) => TimeZoneInfo.ConvertTimeToUtc(
    DateTime.Parse((string)dt!["dateTime"]!, CultureInfo.InvariantCulture), Zone((string?)dt["timeZone"]));

TimeZoneInfo Zone(string? id) =>
    TimeZoneInfo.TryFindSystemTimeZoneById(id ?? "UTC", out var zone) ? zone : TimeZoneInfo.Utc;

string Now() => DateTime.UtcNow.ToString(F7) + "Z";

IResult NotFound() => Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");

IResult Error(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

sealed class Entry(string id, JsonObject ev)
{
    public string Id { get; } = id;
    public JsonObject Ev { get; } = ev;
    public long Seq { get; set; }
    public bool Deleted { get; set; }
}
