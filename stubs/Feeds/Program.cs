// Stands in for the two feeds StarLink reads and this machine can't reach: thespacedevs.com's
// launch lists and celestrak.org's element sets. It does their work on the files of a data
// folder, each feed's host being the first segment of the path.
// Usage: dotnet run --project stubs/Feeds -- DATA_FOLDER URL
//   DATA_FOLDER/launches.json  {"results":[launch, ...]}, each launch as the launch feed gives it
//   DATA_FOLDER/sup/F.json     one supplemental file, a JSON array of element sets
//   DATA_FOLDER/gp.json        the general GP element sets, a JSON array

using System.Text.Json.Nodes;

var data = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
var url = args.Length > 1 ? args[1] : "http://127.0.0.1:5080";

var app = WebApplication.CreateSlimBuilder().Build();

app.MapGet("/ll.thespacedevs.com/2.2.0/launch/previous/", (string? search, int? limit) =>
    Launches(search, limit, net => net <= DateTime.UtcNow, newestFirst: true));
app.MapGet("/ll.thespacedevs.com/2.2.0/launch/upcoming/", (string? search, int? limit) =>
    Launches(search, limit, net => net > DateTime.UtcNow, newestFirst: false));

app.MapGet("/celestrak.org/NORAD/elements/supplemental/sup-gp.php", (string? FILE, string? INTDES) =>
{
    var sup = Path.Combine(data, "sup");
    if (FILE is not null)
    {
        // The file name comes from the request, so only a plain name is looked up.
        var path = Path.Combine(sup, Path.GetFileName(FILE) + ".json");
        return Sets(File.Exists(path) ? Read(path) : []);
    }
    var files = Directory.Exists(sup) ? Directory.GetFiles(sup, "*.json") : [];
    return Sets(files.SelectMany(Read).Where(set => Designated(set, INTDES)));
});

app.MapGet("/celestrak.org/NORAD/elements/gp.php", (string? INTDES) =>
{
    var path = Path.Combine(data, "gp.json");
    return Sets((File.Exists(path) ? Read(path) : []).Where(set => Designated(set, INTDES)));
});

app.Run(url);

// The launches whose name holds the search and whose time passes the test, in time order, at most limit.
IResult Launches(string? search, int? limit, Func<DateTime, bool> when, bool newestFirst)
{
    var path = Path.Combine(data, "launches.json");
    var all = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!["results"]!.AsArray() : [];
    var found = all
        .Where(launch => launch!["name"]!.GetValue<string>().Contains(search ?? "", StringComparison.OrdinalIgnoreCase))
        .Select(launch => (launch, net: DateTime.Parse(launch!["net"]!.GetValue<string>()).ToUniversalTime()))
        .Where(entry => when(entry.net));
    var ordered = (newestFirst ? found.OrderByDescending(e => e.net) : found.OrderBy(e => e.net))
        .Take(limit ?? 10)
        .Select(entry => entry.launch!.DeepClone())
        .ToArray();
    return Results.Text(new JsonObject { ["count"] = ordered.Length, ["results"] = new JsonArray(ordered) }.ToJsonString(),
        "application/json");
}

static JsonNode[] Read(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(set => set!).ToArray();

static bool Designated(JsonNode set, string? designator) =>
    designator is { Length: > 0 } && (set["OBJECT_ID"]?.GetValue<string>() ?? "").StartsWith(designator, StringComparison.Ordinal);

// Celestrak answers an empty result with plain text, not an empty array.
static IResult Sets(IEnumerable<JsonNode> sets)
{
    var array = new JsonArray(sets.Select(set => set.DeepClone()).ToArray());
    return array.Count == 0
        ? Results.Text("No GP data found", "text/plain")
        : Results.Text(array.ToJsonString(), "application/json");
}
