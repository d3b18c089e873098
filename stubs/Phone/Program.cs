// Stands in for the phone and MAUI's platform layer, which this machine has not: it gives the
// app a main thread and the plainest working device services, starts MauiProgram's app as the
// platform does, prints the current page as text and takes taps and typing on standard input.
// Usage: dotnet run --project stubs/Phone -- [FOLDER]   (FOLDER keeps preferences and cache)

using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "starlink-phone"));
Directory.CreateDirectory(folder);

var loop = new MainLoop();
DispatcherProvider.SetCurrent(loop);
var display = new Display();
// Essentials takes its device services through internal setters only.
SetService(typeof(Preferences), "SetDefault", new StoredPreferences(Path.Combine(folder, "preferences.json")));
SetService(typeof(FileSystem), "SetCurrent", new Folders(folder));
SetService(typeof(DeviceDisplay), "SetCurrent", display);
var compass = new TurnedCompass();
SetService(typeof(Compass), "SetDefault", compass);

// The app, joined as the platform joins it: host, application, window, then the shell's page.
Shell shell = null!;
loop.Invoke(() =>
{
    var mauiApp = StarLink.MauiProgram.CreateMauiApp();
    var application = mauiApp.Services.GetRequiredService<IApplication>();
    // A page hands its alerts on only once a platform has marked it enabled, as it shows it.
    ((Application)application).PageAppearing += (_, page) => page.IsPlatformEnabled = true;
    var window = (Window)application.CreateWindow(null);
    window.Handler = new WindowHandler(new MauiContext(new AlertServices(mauiApp.Services)));
    // The platform subscribes the window's alert manager when its page gets a handler.
    var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
    alerts.GetType().GetMethod("Subscribe")!.Invoke(alerts, null);
    shell = (Shell)window.Page!;
    ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
});

Screen.Print(loop, shell, display);
while (Console.ReadLine() is { } line)
{
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    switch (words[0])
    {
        case "tap" when words.Length > 1:
            loop.Invoke(() => Screen.Tap(shell.CurrentPage, string.Join(' ', words[1..])));
            break;
        case "set" when words.Length > 1 && int.TryParse(words[1], out var number):
            loop.Invoke(() => Screen.Set(shell.CurrentPage, number, words.Length > 2 ? words[2] : ""));
            break;
        case "face" when words.Length > 1 && double.TryParse(words[1], CultureInfo.InvariantCulture, out var heading):
            loop.Invoke(() => compass.Face(heading));
            break;
        case "wait" when words.Length > 1 && double.TryParse(words[1], CultureInfo.InvariantCulture, out var seconds):
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            break;
        case "show":
            break;
        default:
            Console.WriteLine("Commands: tap TEXT, set N VALUE, face DEGREES, show, wait SECONDS, quit");
            continue;
    }
    Screen.Print(loop, shell, display);
}
return 0;

static void SetService(Type type, string setter, object service) =>
    type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [service]);

/// <summary>
/// The phone's main thread: one thread running a queue of work. It is MAUI's dispatcher, makes
/// the timers that tick on it, and is the thread's SynchronizationContext, so awaits resume on it.
/// </summary>
sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _pending;

    public MainLoop()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine($"(the app threw: {ex.Message})"); }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }

    /// <summary>Whether no work is waiting or running on the main thread.</summary>
    public bool Idle => Volatile.Read(ref _pending) == 0;

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref _pending);
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    /// <summary>Runs work on the main thread and waits for it.</summary>
    public void Invoke(Action action)
    {
        using var done = new ManualResetEventSlim();
        Dispatch(() => { try { action(); } finally { done.Set(); } });
        done.Wait();
    }

    public T Invoke<T>(Func<T> work)
    {
        T result = default!;
        Invoke(() => { result = work(); });
        return result;
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    public IDispatcher GetForCurrentThread() => this;
    public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));
}

/// <summary>A timer whose ticks run on the main thread.</summary>
sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
{
    private Timer? _timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer is not null;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        _timer = new Timer(_ => loop.Dispatch(() =>
        {
            if (!IsRunning) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}

/// <summary>Preferences over a dictionary kept in a JSON file, so settings outlive a restart.</summary>
sealed class StoredPreferences(string path) : IPreferences
{
    private readonly Dictionary<string, string> _values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
        : [];

    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(key);
    public void Remove(string key, string? sharedName = null) { _values.Remove(key); Save(); }
    public void Clear(string? sharedName = null) { _values.Clear(); Save(); }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
        Save();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _values.TryGetValue(key, out var text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;

    private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_values));
}

/// <summary>The app's cache and data folders, under the phone's folder.</summary>
sealed class Folders(string root) : IFileSystem
{
    public string CacheDirectory => Path.Combine(root, "cache");
    public string AppDataDirectory => Path.Combine(root, "data");
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

/// <summary>The screen: only whether it is kept on, which the text screen shows.</summary>
sealed class Display : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => default;
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>
/// The phone's compass: none until the phone is first turned to face a heading, then one that
/// reports each heading it is turned to while it is monitoring.
/// </summary>
sealed class TurnedCompass : ICompass
{
    private double? _heading;

    public bool IsSupported => _heading is not null;
    public bool IsMonitoring { get; private set; }
    public event EventHandler<CompassChangedEventArgs>? ReadingChanged;

    public void Start(SensorSpeed sensorSpeed) => Start(sensorSpeed, false);

    public void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
    {
        if (_heading is not { } heading) throw new FeatureNotSupportedException();
        IsMonitoring = true;
        Report(heading);
    }

    public void Stop() => IsMonitoring = false;

    /// <summary>Turns the phone to face a magnetic heading, in degrees.</summary>
    public void Face(double heading)
    {
        _heading = heading;
        if (IsMonitoring) Report(heading);
    }

    private void Report(double heading) =>
        ReadingChanged?.Invoke(this, new CompassChangedEventArgs(new CompassData(heading)));
}

/// <summary>
/// The app's services as the platform's context gives them, with the one a platform adds to show
/// an alert: here it prints the alert as a screen of its own and answers it with its first button.
/// </summary>
sealed class AlertServices(IServiceProvider services) : IKeyedServiceProvider
{
    // The key under which MAUI's alert manager asks for a way to show an alert.
    private const string DisplayAlert = "Microsoft.Maui.Controls.DisplayAlert";

    public object? GetService(Type serviceType) => services.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey is DisplayAlert && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
            ? (Func<Page, AlertArguments, Task<bool>>)Show
            : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} under {serviceKey}.");

    private static Task<bool> Show(Page page, AlertArguments alert)
    {
        var buttons = new[] { alert.Accept, alert.Cancel }.OfType<string>().Select(text => $"[{text}]");
        Console.WriteLine(string.Join(Environment.NewLine, [$"==== alert: {alert.Title} ====", alert.Message, .. buttons, ""]));
        // The first button is the accept button when there is one.
        return Task.FromResult(alert.Accept is not null);
    }
}

/// <summary>The window's handler: it carries only the MauiContext that the shell makes pages with.</summary>
sealed class WindowHandler(IMauiContext context) : IElementHandler
{
    public object PlatformView => this;
    public IElement VirtualView { get; private set; } = null!;
    public IMauiContext MauiContext => context;
    public void SetMauiContext(IMauiContext mauiContext) { }
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args) { }
    public void DisconnectHandler() { }
}

/// <summary>The page as text, and the taps and typing on it.</summary>
static class Screen
{
    /// <summary>Prints the page once it has settled: no work queued and no activity shown, at most a minute.</summary>
    public static void Print(MainLoop loop, Shell shell, Display display)
    {
        var until = DateTime.UtcNow.AddMinutes(1);
        var quiet = 0;
        while (quiet < 3 && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
            var busy = !loop.Idle || loop.Invoke(() => Controls(shell.CurrentPage).OfType<ActivityIndicator>().Any(a => a.IsRunning));
            quiet = busy ? 0 : quiet + 1;
        }
        Console.WriteLine(loop.Invoke(() => Text(shell.CurrentPage, display)));
    }

    private static string Text(Page page, Display display)
    {
        // The front page has no title of its own, so its type names it.
        var lines = new List<string> { $"==== {(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title)} ====" };
        var number = 0;
        foreach (var control in Controls(page))
        {
            switch (control)
            {
                case Label { Text: { Length: > 0 } text } label:
                    lines.Add(label.Rotation == 0 ? text : $"{text}   (turned {label.Rotation:0}°)");
                    break;
                case Button button:
                    lines.Add($"[{button.Text}]" + (button.IsEnabled ? "" : " (disabled)"));
                    break;
                case Slider slider:
                    lines.Add($"{++number}. slider {slider.Minimum}–{slider.Maximum}: {slider.Value.ToString("0.##", CultureInfo.InvariantCulture)}");
                    break;
                case Switch toggle:
                    lines.Add($"{++number}. switch: {(toggle.IsToggled ? "on" : "off")}");
                    break;
                case Entry entry:
                    lines.Add($"{++number}. {entry.Placeholder}: {entry.Text}");
                    break;
            }
        }
        if (display.KeepScreenOn) lines.Add("(the screen is kept on)");
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    public static void Tap(Page page, string text)
    {
        var button = Controls(page).OfType<Button>().FirstOrDefault(b => b.Text == text);
        if (button is null) Console.WriteLine($"(no button \"{text}\" here)");
        else if (!button.IsEnabled) Console.WriteLine($"(\"{text}\" is disabled)");
        else button.SendClicked();
    }

    public static void Set(Page page, int number, string value)
    {
        var control = Controls(page).Where(c => c is Slider or Switch or Entry).ElementAtOrDefault(number - 1);
        switch (control)
        {
            case Slider slider when double.TryParse(value, CultureInfo.InvariantCulture, out var amount):
                slider.Value = amount;
                break;
            case Switch toggle when value is "on" or "off":
                toggle.IsToggled = value == "on";
                break;
            case Entry entry:
                entry.Text = value;
                break;
            default:
                Console.WriteLine($"(nothing numbered {number} takes \"{value}\")");
                break;
        }
    }

    /// <summary>The visible controls of a page, in the order they are laid out.</summary>
    private static IEnumerable<VisualElement> Controls(IVisualTreeElement element)
    {
        foreach (var child in element.GetVisualChildren())
        {
            if (child is VisualElement { IsVisible: false }) continue;
            if (child is VisualElement visual) yield return visual;
            foreach (var inner in Controls(child)) yield return inner;
        }
    }
}
