using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.Utilities;
using Quavimex.UI;

namespace Quavimex;

public class App : Application
{
    /// <summary>
    /// Set through SetStartupArgs before the framework starts, and read once when initialization
    /// completes.
    /// </summary>
    private static string[] _startupArgs = Array.Empty<string>();
    private Mutex? _appMutex;
    private ServiceProvider? _serviceProvider;
    private IClassicDesktopStyleApplicationLifetime? _desktopLifetime;
    private MainWindow? _mainWindow;
    private NotifyIconService? _notifyIconService;
    private IPCService? _ipcService;
    private IHotkeyService? _hotkeyService;
    private ITextRewriteService? _textRewriteService;
    private IVoiceRewriteService? _voiceRewriteService;
    private ISettingsService? _settingsService;
    private IPromptService? _promptService;
    private IUpdateService? _updateService;
    private WindowsThemeVariantService? _themeVariantService;
    /// <summary>
    /// Set once by ShutdownCore. The window's Closed handler and the idle update installer both
    /// check it.
    /// </summary>
    private bool _isShuttingDown;
    /// <summary>
    /// True only when this process created the mutex. Only the owning thread may call ReleaseMutex,
    /// so a second instance disposes the handle without releasing it.
    /// </summary>
    private bool _ownsMutex;
    /// <summary>
    /// Keeps the sign-in handlers from being attached twice to the singleton authentication
    /// service.
    /// </summary>
    private bool _signInEventsSubscribed;
    private Timer? _idleUpdateTimer;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked. Because the install path awaits, a later timer tick
    /// could otherwise start a second attempt while the first is still running.
    /// </summary>
    private int _idleUpdateInstallStarted;

    /// <summary>
    /// Resolves from the current App instance. It returns null before StartAsync builds the
    /// provider and after DisposeAppServices clears it.
    /// </summary>
    public static IServiceProvider Services => ((App)Current!)._serviceProvider!;
    public static bool HasUiThreadAccess => Dispatcher.UIThread.CheckAccess();

    internal static void SetStartupArgs(string[] args) => _startupArgs = args;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktopLifetime = desktop;
            // Closing the settings window does not end the process; only ShutdownCore, through
            // _desktopLifetime.Shutdown, does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => DisposeAppServices();
        }
        _themeVariantService = new WindowsThemeVariantService(this);
        // The startup task is discarded, so the base call below runs without waiting for the mutex
        // check, the service setup or the hotkey registration.
        _ = StartAsync(_startupArgs);

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Wraps the action in the Task-returning overload with a null result, so all three overloads
    /// share one dispatch path.
    /// </summary>
    public static Task RunOnUiThreadAsync(Action action)
    {
        return RunOnUiThreadAsync<object?>(() =>
        {
            action();
            return Task.FromResult<object?>(null);
        });
    }

    public static async Task<T> RunOnUiThreadAsync<T>(Func<T> action)
    {
        // The action is invoked inside the lambda, so it runs on the UI thread rather than on the
        // caller's thread.
        return await RunOnUiThreadAsync(() => Task.FromResult(action()));
    }

    /// <summary>
    /// On the UI thread the action runs inline and its own task is returned. Otherwise the work is
    /// posted, and a TaskCompletionSource carries the result, or any exception, back to the
    /// awaiting caller.
    /// </summary>
    public static Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            return action();

        var completion = new TaskCompletionSource<T>();
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                completion.SetResult(await action());
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });
        return completion.Task;
    }

    /// <summary>
    /// Runs synchronously when already on the UI thread; otherwise it queues the work and returns
    /// at once, so the caller cannot observe completion or errors.
    /// </summary>
    public static void PostToUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    public static void ShowSettingsWindow(string? pageKey = null)
    {
        ((App)Current!).ShowSettingsWindowCore(pageKey);
    }

    /// <summary>
    /// Casting a null Current yields null, so this does nothing when no application exists.
    /// </summary>
    public static void Shutdown()
    {
        ((App)Current!)?.ShutdownCore();
    }

    private async Task StartAsync(string[] args)
    {
        // Single instance mutex
        _appMutex = new Mutex(true, "{8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F}", out bool createdNew);
        // The constructor takes initial ownership only when it creates the mutex, which is exactly
        // when createdNew is true.
        _ownsMutex = createdNew;

        if (!createdNew)
        {
            // Forward only the requested launch surface to the existing tray app.
            var forwardMessage = BuildStartupForwardMessage(args);
            if (!string.IsNullOrWhiteSpace(forwardMessage))
            {
                await IPCService.SendMessageAsync(forwardMessage);
            }

            // Because _ownsMutex is false here, ShutdownCore disposes the handle without releasing
            // the mutex that the running instance holds.
            ShutdownCore();
            return;
        }

        // Register protocol handler if not already registered
        if (!ProtocolRegistration.IsProtocolRegistered())
        {
            try
            {
                ProtocolRegistration.RegisterProtocol();
            }
            catch
            {
                // Ignore registration errors - protocol might not work but app will still function
            }
        }

        AppLogger.Info($"Quavimex starting (version {Assembly.GetExecutingAssembly().GetName().Version}, log at {AppLogger.CurrentLogFilePath})");

        // Setup DI
        var services = new ServiceCollection();
        ConfigureServices(services);
        // The provider must exist before any service is resolved below, and before the IPC server
        // starts, because forwarded URLs resolve services from it.
        _serviceProvider = services.BuildServiceProvider();

        // Start IPC server for receiving protocol URLs
        _ipcService = new IPCService();
        _ipcService.MessageReceived += OnIPCMessageReceived;
        _ipcService.StartServer();

        _settingsService = _serviceProvider.GetRequiredService<ISettingsService>();

        _notifyIconService = _serviceProvider.GetRequiredService<NotifyIconService>();
        _notifyIconService.Initialize();

        _promptService = _serviceProvider.GetRequiredService<IPromptService>();
        // Stopped again in DisposeAppServices.
        _promptService.StartAutoRefresh();

        // Setup services
        _hotkeyService = _serviceProvider.GetRequiredService<IHotkeyService>();
        // Subscribing before registration means no press is lost between registering a hotkey and
        // handling it.
        _hotkeyService.HotkeyPressed += OnHotkeyPressed;

        _textRewriteService = _serviceProvider.GetRequiredService<ITextRewriteService>();
        _voiceRewriteService = _serviceProvider.GetRequiredService<IVoiceRewriteService>();
        _updateService = _serviceProvider.GetRequiredService<IUpdateService>();
        // Subscribing before the background check starts means a Ready status raised early is
        // still seen.
        _updateService.UpdateStatusChanged += OnUpdateStatusChanged;

        // Register global hotkeys (with a small delay and retries)
        await InitializeHotkeysAsync();
        _updateService.StartBackgroundUpdateCheckAsync();
        StartIdleUpdateInstaller();
        _ = TrackDesktopAppOpenedAsync();

        // Precedence matches BuildStartupForwardMessage. For example, with args
        // ["--show-settings=general", "welcome"], onboarding wins because ShouldOpenOnboarding
        // checks every argument first.
        if (ShouldOpenOnboarding(args))
        {
            await ShowOnboardingCoreAsync();
        }
        else if (ShouldOpenSettings(args, out var pageKey))
        {
            ShowSettingsWindowCore(pageKey);
        }
        else
        {
            var protocolArg = args.FirstOrDefault(a =>
                a.StartsWith("quavimex://", StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(protocolArg))
            {
                HandleProtocolUrl(protocolArg);
            }
            else
            {
                var onboardingService = _serviceProvider.GetRequiredService<IOnboardingService>();
                if (await onboardingService.ShouldShowOnboardingAsync())
                {
                    await ShowOnboardingCoreAsync();
                }
                else
                {
                    // With force false, the notify-icon service decides whether to show the
                    // notice. A forwarded launch from a second process passes force true instead.
                    _notifyIconService.ShowBackgroundRunningNotification(force: false);
                }
            }
        }
    }

    /// <summary>
    /// Every service is a singleton except IApiService. AddHttpClient registers it as a transient
    /// typed client, so each resolution gets a new ApiService with a factory-supplied HttpClient.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<NotifyIconService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ICredentialService, CredentialService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IHotkeyService, HotkeyService>();
        services.AddSingleton<IUiAutomationTextService, UiAutomationTextService>();
        services.AddSingleton<IAutoContextService, AutoContextService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IAppRewriteTargetService, AppRewriteTargetService>();
        services.AddSingleton<IRewriteCoachingService, RewriteCoachingService>();
        services.AddSingleton<ITextRewriteService, TextRewriteService>();
        services.AddSingleton<IMemoryLearningService, MemoryLearningService>();
        services.AddSingleton<IVoiceTranscriptionService, VoiceTranscriptionService>();
        services.AddSingleton<IVoiceRewriteService, VoiceRewriteService>();
        services.AddHttpClient<IApiService, ApiService>();
        services.AddSingleton<IPromptService, PromptService>();
        services.AddSingleton<IIntegrationsService, IntegrationsService>();
        services.AddSingleton<IOnboardingService, OnboardingService>();
        services.AddSingleton<IPlanStateService, PlanStateService>();
        services.AddSingleton<IUpdateService, VelopackUpdateService>();
    }

    /// <summary>
    /// Settings are read once. After a 300 ms delay the four actions register in sequence, each
    /// taking up to two seconds of retry waits. An exception in any step is logged and skips the
    /// registrations that remain.
    /// </summary>
    private async Task InitializeHotkeysAsync()
    {
        try
        {
            var settings = await _settingsService!.GetSettingsAsync();

            await Task.Delay(300);

            await RegisterHotkeyWithRetryAsync(AppHotkeyAction.RewriteSelection, settings.Hotkey, "rewrite selection");
            await RegisterHotkeyWithRetryAsync(AppHotkeyAction.InstantRewrite, settings.InstantRewriteHotkey, "instant rewrite");
            await RegisterHotkeyWithRetryAsync(AppHotkeyAction.CanvasRewrite, settings.CanvasRewriteHotkey, "canvas rewrite");
            await RegisterHotkeyWithRetryAsync(AppHotkeyAction.VoiceRewrite, settings.VoiceHotkey, "voice rewrite");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to register hotkeys on startup", ex);
        }
    }

    private void ShowSettingsWindowCore(string? pageKey = null)
    {
        // An existing open window is reused. After it closes, the Closed handler clears the field
        // so the next call builds a new one.
        if (_mainWindow == null || _mainWindow.IsClosed)
        {
            _mainWindow = new MainWindow();
            _mainWindow.Closed += (_, _) =>
            {
                // During shutdown the reference is kept, so ShutdownCore's Close call does not
                // race with this reset.
                if (!_isShuttingDown)
                {
                    _mainWindow = null;
                }
            };
        }

        _mainWindow.Show();
        _mainWindow.Activate();
        _mainWindow.NavigateTo(pageKey);
    }

    private async Task ShowOnboardingCoreAsync()
    {
        var onboardingService = _serviceProvider!.GetRequiredService<IOnboardingService>();
        await onboardingService.ShowOnboardingAsync();
    }

    private async void HandleProtocolUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme == "quavimex" &&
            uri.Host == "auth" &&
            uri.AbsolutePath == "/start")
        {
            var authService = _serviceProvider!.GetRequiredService<IAuthenticationService>();
            await authService.InitiateLoginAsync("login");
            return;
        }

        if (url.StartsWith("quavimex://auth/callback", StringComparison.OrdinalIgnoreCase))
        {
            var authService = _serviceProvider!.GetRequiredService<IAuthenticationService>();
            var authResult = await authService.HandleCallbackAsync(url);
            if (!string.IsNullOrWhiteSpace(authResult))
            {
                var api = _serviceProvider!.GetRequiredService<IApiService>();
                // The pairing call is not awaited.
                _ = api.ConfirmDesktopPairingAsync("windows");
            }
        }

        if (url.StartsWith("quavimex://settings", StringComparison.OrdinalIgnoreCase))
        {
            ShowSettingsWindowCore(ParseSettingsPage(url));
            return;
        }

        if (url.StartsWith("quavimex://onboarding", StringComparison.OrdinalIgnoreCase))
        {
            await ShowOnboardingCoreAsync();
            return;
        }

        if (url.Equals("quavimex://tray/background-running", StringComparison.OrdinalIgnoreCase))
        {
            _notifyIconService?.ShowBackgroundRunningNotification(force: true);
        }
    }

    private void OnIPCMessageReceived(object? sender, string message)
    {
        // The IPC event can arrive off the UI thread, so handling is marshalled before it touches
        // windows or services.
        PostToUi(() => HandleProtocolUrl(message));
    }

    /// <summary>
    /// Settings are read on each press, so a changed writing style applies without a restart. The
    /// three text actions are skipped while a text rewrite is processing; the voice action has no
    /// such check here. Event args of another type fall back to a plain selection rewrite with no
    /// style or target window.
    /// </summary>
    private async void OnHotkeyPressed(object? sender, EventArgs e)
    {
        if (e is not HotkeyPressedEventArgs hotkeyArgs)
        {
            if (_textRewriteService is { IsProcessing: false } textRewriteService)
                await textRewriteService.RewriteSelectedTextAsync();
            return;
        }

        var settings = await _settingsService!.GetSettingsAsync();
        switch (hotkeyArgs.Action)
        {
            case AppHotkeyAction.RewriteSelection:
                if (_textRewriteService is { IsProcessing: false } textRewrite)
                {
                    _ = TrackRewriteShortcutPressedAsync("rewrite_selection");
                    await textRewrite.RewriteSelectedTextAsync(settings.WritingStyle, hotkeyArgs.TargetWindow);
                }
                break;
            case AppHotkeyAction.InstantRewrite:
                if (_textRewriteService is { IsProcessing: false } instantRewrite)
                {
                    _ = TrackRewriteShortcutPressedAsync("instant_rewrite");
                    await instantRewrite.RewriteSelectedTextInstantlyAsync(settings.WritingStyle, hotkeyArgs.TargetWindow);
                }
                break;
            case AppHotkeyAction.CanvasRewrite:
                if (_textRewriteService is { IsProcessing: false } canvasRewrite)
                {
                    _ = TrackRewriteShortcutPressedAsync("canvas_rewrite");
                    await canvasRewrite.OpenRewriteCanvasAsync(settings.WritingStyle, hotkeyArgs.TargetWindow);
                }
                break;
            case AppHotkeyAction.VoiceRewrite:
                if (_voiceRewriteService is { } voiceRewrite)
                {
                    _ = TrackRewriteShortcutPressedAsync("voice_rewrite");
                    await voiceRewrite.StartVoiceRewriteAsync(settings.WritingStyle, hotkeyArgs.TargetWindow);
                }
                break;
        }
    }

    private async Task TrackDesktopAppOpenedAsync()
    {
        // Subscribing first means sign-in events raised during the startup analytics below are
        // still tracked.
        SubscribeToSignInEvents();
        RefreshPlanState();
        await TrackClientEventAsync("desktop_app_opened");
        await TrackUpdateInstalledAsync();
        await UploadCrashReportsAsync();
    }

    // Sends saved crash reports after the other startup analytics.
    private async Task UploadCrashReportsAsync()
    {
        try
        {
            // The callback turns crash-report metadata into desktop_crash_reported events through
            // the same tracking path as the other analytics.
            await CrashReporter.UploadPendingAsync(
                metadata => TrackClientEventAsync("desktop_crash_reported", metadata));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Could not send saved crash reports: " + ex.Message, "Analytics");
        }
    }

    private void RefreshPlanState()
    {
        // GetService returns null rather than throwing when no service is registered. The refresh
        // task is not awaited.
        _serviceProvider?.GetService<IPlanStateService>()?.RefreshAsync();
    }

    private void SubscribeToSignInEvents()
    {
        if (_signInEventsSubscribed || _serviceProvider == null)
            return;

        _signInEventsSubscribed = true;
        var authenticationService = _serviceProvider.GetRequiredService<IAuthenticationService>();
        authenticationService.LoginStarted += (_, _) => _ = TrackClientEventAsync("sign_in_started");
        authenticationService.AuthenticationStateChanged += (_, args) =>
        {
            // Only changes to an authenticated state are counted; sign-outs are ignored.
            if (!args.IsAuthenticated)
                return;

            _ = TrackClientEventAsync("sign_in_completed");
            RefreshPlanState();
        };
    }

    private async Task TrackRewriteShortcutPressedAsync(string action)
    {
        await TrackClientEventAsync("rewrite_shortcut_pressed", new Dictionary<string, object?>
        {
            ["shortcut_action"] = action,
        });
    }

    /// <summary>
    /// Failures are logged and swallowed so analytics never break the caller. This includes calls
    /// after shutdown, when the null provider makes resolution throw.
    /// </summary>
    private async Task TrackClientEventAsync(string eventName, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        try
        {
            var apiService = _serviceProvider!.GetRequiredService<IApiService>();
            await apiService.RecordClientEventAsync(eventName, metadata);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Failed to track client event '{eventName}': {ex.Message}", "Analytics");
        }
    }

    private async Task RegisterHotkeyWithRetryAsync(AppHotkeyAction action, HotkeyConfig hotkey, string description)
    {
        // A key without a modifier, or a modifier without a key, counts as unset and clears any
        // existing binding, so a bare key is never registered.
        if (hotkey.Key == Keys.None || hotkey.Modifiers == ModifierKeys.None)
        {
            await RunOnUiThreadAsync(() => _hotkeyService?.UnregisterHotkey(action));
            return;
        }

        const int maxRetries = 3;

        // Up to three attempts with one-second waits between them, so at most two seconds of
        // waiting. A null hotkey service counts as a failed attempt through the false fallback.
        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            var registered = await RunOnUiThreadAsync(() =>
                _hotkeyService?.RegisterHotkey(action, hotkey.Modifiers, hotkey.Key) ?? false);
            if (registered)
            {
                AppLogger.Debug($"{description} hotkey registered successfully on attempt {attempt}");
                return;
            }

            AppLogger.Warn($"Failed to register {description} hotkey on attempt {attempt}");

            if (attempt < maxRetries)
            {
                await Task.Delay(1000);
            }
        }

        AppLogger.Error($"Failed to register {description} hotkey after {maxRetries} attempts");
    }

    private void OnUpdateStatusChanged(object? sender, UpdateStatusEventArgs e)
    {
        if (e.Status == UpdateStatus.Ready)
        {
            // Tracked directly from the event's thread, while the notification below is posted to
            // the UI thread.
            _ = TrackClientEventAsync("desktop_update_downloaded", new Dictionary<string, object?>
            {
                ["update_version"] = UpdateInstallPolicy.DisplayVersion(_updateService!.PendingVersion),
            });
            PostToUi(() =>
            {
                var notifyIconService = _serviceProvider!.GetRequiredService<NotifyIconService>();
                notifyIconService.ShowUpdateNotification(_updateService.PendingVersion);
            });
        }
    }

    private void StartIdleUpdateInstaller()
    {
        // The first tick comes after one EvaluationInterval and then repeats on that interval.
        // Thread-pool ticks are marshalled to the UI thread, so service and window state is read
        // there.
        _idleUpdateTimer = new Timer(_ => PostToUi(() => _ = TryInstallUpdateWhileIdleAsync()),
            null, UpdateInstallPolicy.EvaluationInterval, UpdateInstallPolicy.EvaluationInterval);
    }

    // Installs a downloaded update when the user has been away long enough.
    private async Task TryInstallUpdateWhileIdleAsync()
    {
        // The gates run from cheapest to most costly: an update must be ready, the user must be
        // idle, no attempt may already be running, and the policy must allow this version given
        // the last recorded attempt.
        if (_isShuttingDown || _updateService is not { IsReady: true })
            return;
        if (!IsIdleEnoughToInstallUpdate())
            return;
        // Exchange returns the old value, so 1 means another attempt already holds the flag. The
        // flag is reset on every early exit and on errors, but not after InstallUpdateAsync
        // succeeds, so a finished install is not repeated in this process.
        if (Interlocked.Exchange(ref _idleUpdateInstallStarted, 1) == 1)
            return;

        try
        {
            var pendingVersion = _updateService.PendingVersion;
            var settings = await _settingsService!.GetSettingsAsync();
            if (!UpdateInstallPolicy.MayAttemptInstall(
                    pendingVersion,
                    settings.LastUpdateInstallAttemptVersion,
                    settings.LastUpdateInstallAttemptAt,
                    DateTimeOffset.UtcNow))
            {
                Interlocked.Exchange(ref _idleUpdateInstallStarted, 0);
                return;
            }

            // The previous values are kept so they can be restored if the attempt is abandoned
            // below.
            var previousAttemptVersion = settings.LastUpdateInstallAttemptVersion;
            var previousAttemptAt = settings.LastUpdateInstallAttemptAt;
            settings.LastUpdateInstallAttemptVersion = pendingVersion;
            settings.LastUpdateInstallAttemptAt = DateTimeOffset.UtcNow;
            // The attempt is saved before installing so that MayAttemptInstall sees it on later
            // checks, including in a later run.
            await _settingsService.SaveSettingsAsync(settings);

            if (!IsIdleEnoughToInstallUpdate())
            {
                // Activity appeared while the gate was being recorded; this
                // attempt is void and may be tried again at the next check.
                settings.LastUpdateInstallAttemptVersion = previousAttemptVersion;
                settings.LastUpdateInstallAttemptAt = previousAttemptAt;
                await _settingsService.SaveSettingsAsync(settings);
                Interlocked.Exchange(ref _idleUpdateInstallStarted, 0);
                return;
            }

            AppLogger.Info($"Installing update {pendingVersion} while the user is away");
            await _updateService.InstallUpdateAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Idle update install failed", ex);
            Interlocked.Exchange(ref _idleUpdateInstallStarted, 0);
        }
    }

    // Open windows, an in-flight rewrite or a voice capture count as activity.
    private bool IsIdleEnoughToInstallUpdate()
    {
        if (_isShuttingDown)
            return false;

        // Each comparison with true turns a missing service or lifetime into false, meaning no
        // activity from that source.
        var app = new UpdateInstallPolicy.AppActivity(
            _textRewriteService?.IsProcessing == true,
            _voiceRewriteService?.IsVoiceCaptureActive == true,
            _desktopLifetime?.Windows.Any(window => window.IsVisible) == true);
        // The app's own activity is weighed together with system-wide idle state by the policy.
        return UpdateInstallPolicy.ShouldInstallNow(app, SystemIdle.Current());
    }

    /// <summary>
    /// Runs once per launch. With a stored "1.4.2" and a current "1.5.0", the new value is saved
    /// and an installed event is sent if IsNewer agrees. A downgrade is saved without an event, and
    /// an unchanged version skips the write entirely.
    /// </summary>
    private async Task TrackUpdateInstalledAsync()
    {
        try
        {
            var settings = await _settingsService!.GetSettingsAsync();
            var current = DisplayVersion();
            var previous = settings.LastLaunchedAppVersion;

            if (previous == current)
                return;

            settings.LastLaunchedAppVersion = current;
            await _settingsService.SaveSettingsAsync(settings);

            // Only a strictly newer build counts as an update.
            if (UpdateInstallPolicy.IsNewer(current, previous))
            {
                await TrackClientEventAsync("desktop_update_installed", new Dictionary<string, object?>
                {
                    ["previous_app_version"] = previous,
                    ["update_version"] = current,
                });
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Could not record the installed version: {ex.Message}", "Analytics");
        }
    }

    private static string DisplayVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private void ShutdownCore()
    {
        if (_isShuttingDown)
            return;

        // Set before the window closes, so the Closed handler keeps its reference and the idle
        // installer stops acting.
        _isShuttingDown = true;
        // Called before Close so the window accepts this close.
        _mainWindow?.AllowCloseForShutdown();
        _mainWindow?.Close();
        DisposeAppServices();
        // Lifetime shutdown can raise Exit, which runs DisposeAppServices again on fields that are
        // already null.
        _desktopLifetime?.Shutdown();
    }

    private void DisposeAppServices()
    {
        AppLogger.Info("Quavimex shutting down");
        // Hotkeys go first so no new presses arrive during teardown. The provider is disposed
        // after the services resolved from it.
        _hotkeyService?.Dispose();
        _hotkeyService = null;
        _promptService?.StopAutoRefresh();
        _promptService = null;
        _ipcService?.StopServer();
        _ipcService = null;
        _notifyIconService?.Dispose();
        _notifyIconService = null;
        _themeVariantService?.Dispose();
        _themeVariantService = null;
        _serviceProvider?.Dispose();
        _serviceProvider = null;

        if (_ownsMutex)
        {
            _appMutex?.ReleaseMutex();
            _ownsMutex = false;
        }

        _appMutex?.Dispose();
        _appMutex = null;
    }

    private static bool ShouldOpenSettings(string[] args, out string? pageKey)
    {
        pageKey = null;

        // The first matching argument decides. The bare flag or the word "settings" yields a null
        // page. "--show-settings=a=b" splits once and gives the page "a=b".
        foreach (var arg in args)
        {
            if (arg.Equals("--show-settings", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("settings", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (arg.StartsWith("--show-settings=", StringComparison.OrdinalIgnoreCase))
            {
                pageKey = arg.Split('=', 2)[1];
                return true;
            }

            if (arg.StartsWith("quavimex://settings", StringComparison.OrdinalIgnoreCase))
            {
                pageKey = ParseSettingsPage(arg);
                return true;
            }
        }

        return false;
    }

    private static bool ShouldOpenOnboarding(string[] args)
    {
        // Any argument matches, wherever it sits in the array.
        return args.Any(arg =>
            arg.Equals("--show-onboarding", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("onboarding", StringComparison.OrdinalIgnoreCase) ||
            arg.Equals("welcome", StringComparison.OrdinalIgnoreCase) ||
            arg.StartsWith("quavimex://onboarding", StringComparison.OrdinalIgnoreCase));
    }

    private static string? BuildStartupForwardMessage(string[] args)
    {
        if (ShouldOpenOnboarding(args))
        {
            return "quavimex://onboarding";
        }

        if (ShouldOpenSettings(args, out var pageKey))
        {
            return string.IsNullOrWhiteSpace(pageKey)
                ? "quavimex://settings"
                : $"quavimex://settings?page={Uri.EscapeDataString(pageKey)}";
        }

        var protocolArg = args.FirstOrDefault(arg =>
            arg.StartsWith("quavimex://", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(protocolArg))
        {
            return protocolArg;
        }

        return "quavimex://tray/background-running";
    }

    private static string? ParseSettingsPage(string url)
    {
        const string pageMarker = "page=";
        // The first case-insensitive "page=" anywhere in the string is used, not only one inside
        // the query.
        var markerIndex = url.IndexOf(pageMarker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return null;
        }

        var page = url[(markerIndex + pageMarker.Length)..];
        var terminatorIndex = page.IndexOfAny(['&', '#']);
        if (terminatorIndex >= 0)
        {
            page = page[..terminatorIndex];
        }

        return Uri.UnescapeDataString(page);
    }
}
