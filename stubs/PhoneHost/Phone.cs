// Stand-in for the phone: plays the platform for the app built on plain net10.0. A one-thread UI loop is
// the SynchronizationContext and the MAUI dispatcher; every element gets a do-nothing handler; alerts,
// Preferences and the file picker are answered here; the screen is text and the user types commands.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Reflection;
using System.Text;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace PhoneHost;

public sealed class UiLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;
    int _pending, _operations;

    public List<Exception> Crashes { get; } = new();

    public UiLoop()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                // On a platform, an unhandled exception on the UI thread ends the app; here the
                // failure is only collected in Crashes, and the loop goes on with the next action.
                try { action(); }
                catch (Exception ex) { Crashes.Add(ex); }
                Interlocked.Decrement(ref _pending);
            }
        }) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    /// <summary>No queued work, and no more async void methods running than <paramref name="waitingOnUser"/>.</summary>
    public bool IsIdle(int waitingOnUser) => Volatile.Read(ref _pending) == 0 && Volatile.Read(ref _operations) <= waitingOnUser;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref _pending);
        try { _queue.Add(action); return true; }
        catch (InvalidOperationException) { Interlocked.Decrement(ref _pending); return false; }   // the loop has stopped
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    public IDispatcher GetForCurrentThread() => this;
    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void OperationStarted() => Interlocked.Increment(ref _operations);
    public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

    public T Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        Dispatch(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Stop() => _queue.CompleteAdding();

    sealed class LoopTimer(UiLoop loop) : IDispatcherTimer
    {
        Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;
        public void Start() => _timer ??= new Timer(_ => loop.Dispatch(() =>
        {
            if (_timer == null) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}

/// <summary>The animation ticker, firing on the UI loop.</summary>
sealed class LoopTicker(UiLoop loop) : ITicker
{
    Timer? _timer;
    public bool IsRunning => _timer != null;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }
    public void Start() => _timer ??= new Timer(_ => loop.Dispatch(() => Fire?.Invoke()), null, 0, 1000 / MaxFps);
    public void Stop() { _timer?.Dispose(); _timer = null; }
}

/// <summary>
/// Unlike a platform handler, this creates no native control, and its empty mapper ignores every
/// property change; a focus request reports success without anything taking focus.
/// </summary>
public sealed class ViewStandIn() : ViewHandler<IView, object>(new PropertyMapper<IView, ViewStandIn>(),
    new CommandMapper<IView, ViewStandIn> { [nameof(IView.Focus)] = (_, _, request) => ((FocusRequest)request!).TrySetResult(true) })
{
    protected override object CreatePlatformView() => new();
}

public sealed class ElementStandIn() : ElementHandler<IElement, object>(new PropertyMapper<IElement, ElementStandIn>())
{
    protected override object CreatePlatformElement() => new();
}

public sealed class Phone : IKeyedServiceProvider, IDisposable
{
    readonly UiLoop _loop = new();
    readonly IAnimationManager _animations;
    readonly List<AlertArguments> _alerts = new();
    IServiceProvider _services = null!;
    MauiContext _context = null!;
    Window _window = null!;
    TaskCompletionSource<FileResult?>? _pick;
    string? _pickTitle;

    public Phone()
    {
        _animations = new AnimationManager(new LoopTicker(_loop));
        // These Preferences live only in memory, so values vanish when the process ends, whereas
        // the device store keeps them between launches.
        SetDefault(typeof(Preferences), new MemoryPreferences());
        SetDefault(typeof(FilePicker), new PhoneFilePicker(this));
    }

    /// <summary>Starts the app as a platform does and returns the first screen.</summary>
    public string Start(Func<MauiApp> createApp)
    {
        _loop.Run(() =>
        {
            DispatcherProvider.SetCurrent(_loop);
            Popup.OpenPopups.Clear();
            Popup.OpenPopups.CollectionChanged += OnPopupsChanged;
            var mauiApp = createApp();
            _services = mauiApp.Services.CreateScope().ServiceProvider;
            _context = new MauiContext(this);
            var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            Attach(app);
            _window = (Window)((IApplication)app).CreateWindow(new ActivationState(_context));
            _window.DescendantAdded += (_, e) => AttachTree(e.Element);
            _window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) ShowShell(); };
            AttachTree(_window);
            ShowShell();
            ((IWindow)_window).Created();
            ((IWindow)_window).Activated();
            return 0;
        });
        return Settle();
    }

    /// <summary>Runs one typed command and returns the screen once the app is idle.</summary>
    public string Do(string command)
    {
        var parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = _pick != null ? "pick" : parts.FirstOrDefault() ?? "show";
        string arg = parts.Length > 1 ? command[(command.IndexOf(' ') + 1)..] : "";
        string? problem = _loop.Run(() => verb switch
        {
            "pick" => Pick(command),
            "tap" => Tap(arg),
            "type" when parts.Length > 1 => Type(parts[1], parts.Length > 2 ? parts[2] : ""),
            "answer" => Answer(arg),
            "back" => Back(),
            "show" => null,
            _ => $"unknown command: {command}"
        });
        return (problem == null ? "" : $"?? {problem}\n") + Settle();
    }

    public void Dispose()
    {
        Popup.OpenPopups.CollectionChanged -= OnPopupsChanged;
        _loop.Stop();
    }

    string Settle()
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        for (int calm = 0; calm < 3 && DateTime.UtcNow < until; Thread.Sleep(10))
            calm = _loop.IsIdle(_alerts.Count + (_pick != null ? 1 : 0) + Popup.OpenPopups.Count) ? calm + 1 : 0;
        return _loop.Run(Screen);
    }

    // ---- the platform's part ----

    void ShowShell()
    {
        if (_window.Page is not Shell shell) return;
        AttachTree(shell);
        // A platform's Shell renderer realises the current ShellContent; so does this.
        void Realize() { if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent(); }
        Realize();
        shell.Navigated += (_, _) => Realize();
    }

    void OnPopupsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (Element popup in e.NewItems ?? Array.Empty<Element>())
            AttachTree(popup);
    }

    void Attach(Element element)
    {
        if (((IElement)element).Handler != null) return;
        IElementHandler handler = element is IView ? new ViewStandIn() : new ElementStandIn();
        handler.SetMauiContext(_context);
        ((IElement)element).Handler = handler;
    }

    void AttachTree(Element element)
    {
        Attach(element);
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            AttachTree(child);
    }

    static void SetDefault(Type essentials, object implementation) =>
        essentials.GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    public object? GetService(Type type) =>
        type == typeof(IAnimationManager) ? _animations : _services.GetService(type);

    /// <summary>
    /// An alert is not shown as a dialog: it is queued in _alerts, and its task completes only when
    /// an answer command picks one of its buttons.
    /// </summary>
    public object? GetKeyedService(Type type, object? key) =>
        key is "Microsoft.Maui.Controls.DisplayAlert"
            ? new Func<Page, AlertArguments, Task<bool>>((_, alert) => { _alerts.Add(alert); return alert.Result.Task; })
            : ((IKeyedServiceProvider)_services).GetKeyedService(type, key);

    public object GetRequiredKeyedService(Type type, object? key) =>
        GetKeyedService(type, key) ?? throw new InvalidOperationException($"No service for {type}");

    internal Task<FileResult?> OpenPicker(string? title)
    {
        _pickTitle = title;
        _pick = new();
        return _pick.Task;
    }

    // ---- the user's part ----

    Element Top => (Element?)Popup.OpenPopups.LastOrDefault() ?? Shell.Current?.CurrentPage ?? _window.Page!;

    static IEnumerable<(Element Element, int Depth)> Visible(Element element, int depth = 0)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return (element, depth);
        if (element is Layout) depth++;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var found in Visible(child, depth))
                yield return found;
    }

    static string? Source(Image image) => image.Source switch
    {
        FileImageSource file => file.File,
        UriImageSource uri => uri.Uri?.ToString(),
        var other => other?.ToString()
    };

    static TapGestureRecognizer? Tapper(Element? element)
    {
        for (; element != null; element = element.Parent)
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
                return tap;
        return null;
    }

    static readonly MethodInfo s_sendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    string? Tap(string target)
    {
        if (_alerts.Count > 0) return "an alert is open";
        var element = Visible(Top).Select(v => v.Element).FirstOrDefault(e => e.StyleId == target
            || e is Label label && label.Text == target || e is Button button && button.Text == target
            || e is Image image && Source(image) == target);
        if (element is Button b)
            ((IButtonController)b).SendClicked();
        else if (Tapper(element) is { } tap)
            s_sendTapped.Invoke(tap, [tap.Parent, null]);
        else
            return $"nothing to tap: {target}";
        return null;
    }

    string? Type(string name, string text)
    {
        if (Visible(Top).Select(v => v.Element).FirstOrDefault(e => e.StyleId == name) is not InputView input)
            return $"no field named {name}";
        input.Text = text;
        return null;
    }

    string? Answer(string button)
    {
        if (_alerts.Count == 0) return "no alert is open";
        var alert = _alerts[0];
        if (button != alert.Accept && button != alert.Cancel) return $"the alert has no button {button}";
        _alerts.RemoveAt(0);
        alert.SetResult(button == alert.Accept);
        return null;
    }

    string? Back()
    {
        if (Shell.Current?.Navigation.NavigationStack.Count is not > 1) return "nothing to go back to";
        async void GoBack() => await Shell.Current.GoToAsync("..");
        GoBack();
        return null;
    }

    string? Pick(string path)
    {
        var pick = _pick!;
        _pick = null;
        pick.SetResult(path == "" ? null : LocalFile.For(path));
        return null;
    }

    string Screen()
    {
        var text = new StringBuilder();
        foreach (var crash in _loop.Crashes) text.AppendLine($"!! the app crashed: {crash}");
        _loop.Crashes.Clear();
        if (_alerts.Count > 0)
        {
            var alert = _alerts[0];
            text.AppendLine($"Alert: {alert.Title}").AppendLine($"  {alert.Message}");
            foreach (var button in new[] { alert.Accept, alert.Cancel }.Where(b => b != null))
                text.AppendLine($"  [{button}]");
            return text.ToString();
        }
        if (_pick != null)
            return text.AppendLine($"File picker: {_pickTitle} (type a path; empty cancels)").ToString();

        text.AppendLine(Top.GetType().Name);
        foreach (var (element, depth) in Visible(Top))
        {
            string? line = element switch
            {
                Label { Text: { Length: > 0 } t } => $"\"{t}\"",
                InputView input => $"{input.StyleId}: " + (string.IsNullOrEmpty(input.Text) ? $"({input.Placeholder})" : $"[{input.Text}]"),
                Button button => $"[{button.Text}]",
                Image image when Source(image) is { } source => $"<{source}>",
                _ => null
            };
            if (line == null) continue;
            if (element is not Button && Tapper(element) != null) line += " (tap)";
            text.Append(' ', 2 * depth).AppendLine(line);
        }
        return text.ToString();
    }
}

sealed class MemoryPreferences : IPreferences
{
    readonly ConcurrentDictionary<string, object?> _values = new();
    static string Key(string key, string? sharedName) => $"{sharedName}\0{key}";
    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(Key(key, sharedName));
    public void Remove(string key, string? sharedName = null) => _values.TryRemove(Key(key, sharedName), out _);
    public void Clear(string? sharedName = null)
    {
        foreach (var key in _values.Keys.Where(k => k.StartsWith($"{sharedName}\0")))
            _values.TryRemove(key, out _);
    }
    /// <summary>
    /// Any value type is stored here, whereas MAUI's own Preferences throws NotSupportedException
    /// for types it cannot persist.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) => _values[Key(key, sharedName)] = value;
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _values.TryGetValue(Key(key, sharedName), out var value) && value is T typed ? typed : defaultValue;
}

sealed class PhoneFilePicker(Phone phone) : IFilePicker
{
    /// <summary>
    /// Only the picker title is used; any file-type filter in the options is ignored, so any typed
    /// path is accepted.
    /// </summary>
    public Task<FileResult?> PickAsync(PickOptions? options = null) => phone.OpenPicker(options?.PickerTitle);

    /// <summary>
    /// Returns at most one file, where the platform picker can return several.
    /// </summary>
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } file ? [file] : null;
}
