using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace StarLink.Tests;

/// <summary>
/// The app as the README starts it: stubs/Feeds serving a data folder the test writes, and
/// stubs/Phone running a script of commands on a storage folder of its own.
/// </summary>
internal sealed class Stand : IDisposable
{
    private readonly Process _feeds;

    public string Data { get; } = Folder();
    public string Storage { get; } = Folder();
    public string Url { get; }

    public Stand()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var start = new ProcessStartInfo("dotnet", [Built("Feeds"), Data, Url]) { RedirectStandardOutput = true };
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _feeds = Process.Start(start)!;
        using var client = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try { client.GetAsync(Url).Wait(); return; }
            catch (AggregateException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>Runs the phone on the commands and gives back each screen it printed.</summary>
    public string[] Phone(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", [Built("Phone"), Storage])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["STARLINK_FEEDS"] = Url;
        using var phone = Process.Start(start)!;
        foreach (var command in commands) phone.StandardInput.WriteLine(command);
        phone.StandardInput.Close();
        var output = phone.StandardOutput.ReadToEnd();
        phone.WaitForExit();
        return output.Split("==== ", StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>The Settings steps that type a location and save it.</summary>
    public static string[] TypeLocation(Observer observer) =>
    [
        "tap Settings", "set 4 on",
        "set 5 " + observer.LatitudeDeg.ToString(CultureInfo.InvariantCulture),
        "set 6 " + observer.LongitudeDeg.ToString(CultureInfo.InvariantCulture),
        "tap Save",
    ];

    /// <summary>
    /// A successful launch two days ago and its train, ten satellites a few tenths of a degree
    /// apart, with orbits of the given age and ascending node.
    /// </summary>
    public IReadOnlyList<OrbitalElements> WriteLaunch(DateTime now, TimeSpan orbitsAge, double nodeDeg = 210.5)
    {
        var net = now.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(Data, "launches.json"),
            $$$"""{"results":[{"id":"a","name":"Falcon 9 Block 5 | Starlink Group 10-25","net":"{{{net}}}","status":{"name":"Launch Successful"}}]}""");
        var train = Enumerable.Range(0, 10).Select(i => new OrbitalElements
        {
            Name = $"STARLINK-{31900 + i}", ObjectId = "2026-244" + (char)('A' + i), CatalogId = 67100 + i,
            EpochUtc = now - orbitsAge, Bstar = 0.0005, InclinationDeg = 53.16, RaanDeg = nodeDeg,
            Eccentricity = 0.0001, ArgPerigeeDeg = 90, MeanAnomalyDeg = 10 + 0.3 * i, MeanMotionRevPerDay = 15.75,
        }).ToList();
        Directory.CreateDirectory(Path.Combine(Data, "sup"));
        File.WriteAllText(Path.Combine(Data, "sup", "starlink-g10-25.json"), JsonSerializer.Serialize(train));
        return train;
    }

    /// <summary>A place from which the train makes a pass worth going out for in the next days.</summary>
    public static Observer ObserverWithSight(IReadOnlyList<OrbitalElements> train, DateTime now)
    {
        foreach (var latitude in new[] { 35.0, -35.0, 50.0, -50.0, 20.0, -20.0 })
        for (var longitude = -180.0; longitude < 180; longitude += 15)
        {
            var observer = new Observer(latitude, longitude, 0);
            var search = TrainSearch.Search(train, now.AddMinutes(10), TimeSpan.FromHours(60), TimeSpan.FromMinutes(1), 20,
                (satellite, start, end, step) => Propagator.Arc(satellite, observer, start, end, step),
                (time, place) => SunPosition.Altitude(time, place.LatitudeDeg, place.LongitudeDeg),
                (time, x, y, z) => EarthShadow.InUmbra(x, y, z, SunPosition.EquatorialOf(time)),
                observer);
            if (search.Sights.Any(sight => sight.PeakElevationDeg >= ViewingCopy.WorthElevationDeg + 5)) return observer;
        }
        throw new InvalidOperationException("No place sees this train.");
    }

    /// <summary>
    /// The ascending node that brings the train's middle satellite overhead ten minutes from now in
    /// twilight, the Sun 9 to 14 degrees down under it and the satellite in sunlight, and the place
    /// under it then.
    /// </summary>
    public static (double NodeDeg, Observer Observer) TwilightOverhead(IReadOnlyList<OrbitalElements> train, DateTime now)
    {
        var peak = now.AddMinutes(10);
        var sun = SunPosition.EquatorialOf(peak);
        var middle = TrainSearch.Representative(train);
        for (var node = 0.0; node < 360; node++)
        {
            var satellite = middle with { RaanDeg = node };
            var at = Propagator.At(satellite, new Observer(0, 0, 0), peak);
            var radius = Math.Sqrt(at.Xkm * at.Xkm + at.Ykm * at.Ykm + at.Zkm * at.Zkm);
            // Straight under the satellite, the Sun's altitude is its angle to the plane square to the satellite.
            var sunDown = -Math.Asin((at.Xkm * sun.X + at.Ykm * sun.Y + at.Zkm * sun.Z) / radius) * 180 / Math.PI;
            if (sunDown is < 9 or > 14 || EarthShadow.InUmbra(at.Xkm, at.Ykm, at.Zkm, sun)) continue;
            var latitude = Math.Asin(at.Zkm / radius) * 180 / Math.PI;
            var under = Enumerable.Range(-360, 720).Select(half => new Observer(latitude, half / 2.0, 0))
                .MaxBy(place => Propagator.At(satellite, place, peak).ElevationDeg)!;
            return (node, under);
        }
        throw new InvalidOperationException("No node brings this train over in twilight.");
    }

    public void Dispose() => _feeds.Kill(entireProcessTree: true);

    private static string Folder() => Directory.CreateTempSubdirectory("starlink-test-").FullName;

    /// <summary>A stand-in's program, built beside the tests in the same configuration.</summary>
    private static string Built(string name)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "StarLink.slnx"))) root = root.Parent!;
        return Path.Combine(root.FullName, "stubs", name, "bin", output.Parent!.Name, output.Name, name + ".dll");
    }
}
