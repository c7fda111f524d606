using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Quavimex.Services;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Quavimex.Tests.AppSession))]
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace Quavimex.Tests;

/// <summary>
/// Starts the real App once per test run, as Program starts it, under Avalonia.Headless: a fresh
/// profile in a temporary home, the Windows stand-ins (their state, the other app's window file)
/// and the stand-in server. App tests reach the app's services through App.Services.
/// </summary>
public static class AppSession
{
    public static string Root { get; private set; } = "";
    public static string WindowFile => Path.Combine(Root, "window.txt");
    public static string MicrophoneFile => Path.Combine(Root, "microphone.wav");
    public static string ServerUrl { get; private set; } = "";
    private static readonly List<Window> Opened = [];

    public static AppBuilder BuildAvaloniaApp()
    {
        Root = Directory.CreateTempSubdirectory("quavimex-tests-").FullName;
        Set("HOME", Root);
        Set("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName);
        Set("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName);
        Set("QUAVIMEX_STANDIN_DIR", Path.Combine(Root, "standin"));
        Set("QUAVIMEX_STANDIN_WINDOW", WindowFile);
        Set("QUAVIMEX_STANDIN_MICROPHONE", MicrophoneFile);
        // The browser stand-in opens URLs; a quavimex:// answer starts this app's exe, as a protocol handler would.
        Set("PATH", Metadata("BrowserStandIn") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Set("QUAVIMEX_APP", "dotnet " + Path.Combine(AppContext.BaseDirectory, "Quavimex.dll"));
        Set("QUAVIMEX_BROWSER_LOG", Path.Combine(Root, "browser.log"));
        // A profile that finished onboarding, so the app starts into its running state.
        var settings = Directory.CreateDirectory(Path.Combine(Root, ".config", "Quavimex")).FullName;
        File.WriteAllText(Path.Combine(settings, "settings.json"), "{\"ShowOnboarding\": false}");

        StartServer();
        // Registered before the app is built so the first window is tracked too; OpenWindows lists
        // windows in the order they opened.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => { lock (Opened) Opened.Add(window); });
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => { lock (Opened) Opened.Remove(window); });

        Velopack.VelopackApp.Build().Run();
        App.SetStartupArgs([]);
        return Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Signs in for tests that need an account: the browser's part (the sign-in page) done here against
    /// the stand-in server, the code exchanged, and the token saved where AuthenticationService reads it.
    /// </summary>
    public static async Task SignInAsync()
    {
        var auth = Get<IAuthenticationService>();
        // Returning early lets every test call this on the one shared app without pairing again.
        if (await auth.IsAuthenticatedAsync())
            return;
        var data = await PairAsync();
        await Get<ICredentialService>().SaveTokenAsync(data.GetProperty("token").GetString()!);
        await Get<ICredentialService>().SaveUserEmailAsync(data.GetProperty("email").GetString()!);
        Assert.True(await auth.IsAuthenticatedAsync());
        await Get<IPromptService>().RefreshPromptsAsync(force: true);
    }

    /// <summary>The sign-in page and the code exchange, for the member the login hint names (default: the stand-in member).</summary>
    public static async Task<JsonElement> PairAsync(string loginHint = "")
    {
        // Redirects are not followed so the sign-in page's Location header, which carries the
        // code, can be read.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // PKCE verifier: 32 random bytes in base64url without padding, 43 characters.
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // S256 challenge: the SHA-256 of the verifier's ASCII bytes, base64url without padding (32
        // bytes give 43 characters).
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var page = await http.GetAsync($"{ServerUrl}/auth/desktop?platform=windows&code_challenge={challenge}&state=s&login_hint={loginHint}");
        var code = System.Web.HttpUtility.ParseQueryString(page.Headers.Location!.Query)["code"];
        var exchange = await http.PostAsJsonAsync($"{ServerUrl}/api/desktop/pairing/exchange", new { code, verifier });
        return (await exchange.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
    }

    /// <summary>What the stand-in server kept (GET /_stand-in/state).</summary>
    public static async Task<JsonElement> ServerStateAsync()
    {
        using var http = new HttpClient();
        return await http.GetFromJsonAsync<JsonElement>($"{ServerUrl}/_stand-in/state");
    }

    /// <summary>Waits for the app's window with this title to be open.</summary>
    public static async Task<Window> WindowAsync(string title)
    {
        Window? window = null;
        // LastOrDefault picks the most recently opened window with this title.
        await WaitUntilAsync(() => (window = OpenWindows.LastOrDefault(w => w.Title == title)) != null);
        return window!;
    }

    public static IReadOnlyList<Window> OpenWindows
    {
        get { lock (Opened) return Opened.ToArray(); }
    }

    /// <summary>A control in the window's visual tree, by its accessible name or, for buttons, its text.</summary>
    public static T Named<T>(Visual root, string name) where T : Control => root.GetVisualDescendants().OfType<T>()
        .First(c => AutomationProperties.GetName(c) == name
            || c is ContentControl { Content: var content } && (content as string ?? (content as TextBlock)?.Text) == name);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The texts the window shows, in visual-tree order.</summary>
    public static IReadOnlyList<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text).ToList();

    public static T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>What the stand-in server kept (GET /_stand-in/state).</summary>
    public static JsonElement ServerState()
    {
        using var http = new HttpClient();
        return http.GetFromJsonAsync<JsonElement>($"{ServerUrl}/_stand-in/state").GetAwaiter().GetResult();
    }

    /// <summary>Waits, pumping the UI thread, until the app has reached its running state.</summary>
    public static Task StartedAsync() => WaitUntilAsync(() =>
        System.Windows.Forms.StandInShell.VisibleIcons.Count > 0
        && Get<IHotkeyService>().IsRegisteredFor(AppHotkeyAction.VoiceRewrite));

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Exceptions count as false, so a condition may touch services or windows that are not
        // ready yet. The condition is always checked at least once before the deadline can fail
        // the test.
        while (!Try(condition))
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the app");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Finds only fields declared on the runtime type itself, not private fields of a base class.
    /// An unknown name throws NullReferenceException.
    /// </summary>
    public static T? Field<T>(object target, string name) =>
        (T?)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target);

    // The stand-in server, in its own process as the real one would be; it stops with the test run.
    private static void StartServer()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped straight away so the server
        // can bind to that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ServerUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var dll = Metadata("StandInServer");
        var server = Process.Start(new ProcessStartInfo("dotnet", ["exec", dll, "--urls", ServerUrl])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        // Output is redirected and read, with each line discarded, so the pipe is drained and the
        // server does not stall writing to it.
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        using var http = new HttpClient();
        // Any response, even an error status, means the server is listening. Connection failures
        // are retried every 100 ms for 100 attempts, about 10 s. After that the filter no longer
        // matches and the exception ends the run.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(ServerUrl).GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
        // Set only once the server answers.
        Set("QUAVIMEX_SERVER_URL", ServerUrl);
    }

    /// <summary>
    /// Single throws when the key is missing or appears twice.
    /// </summary>
    private static string Metadata(string key) => typeof(AppSession).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    private static bool Try(Func<bool> condition)
    {
        try { return condition(); }
        catch (Exception) { return false; }
    }

    // The C stand-ins read the process environment, which Environment.SetEnvironmentVariable leaves alone.
    private static void Set(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        setenv(name, value, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
