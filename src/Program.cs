using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Sweep;

/// <summary>Everything in here is the platform: a tray icon, a window onto the service's own web UI,
/// and the updater. It holds no state - the service's API does - so closing it costs nothing.</summary>
static class Program
{
    internal static readonly string Control = Environment.GetEnvironmentVariable("SWEEP_CONTROL") ?? "127.0.0.1:47853";
    static readonly string TokenFile = Environment.GetEnvironmentVariable("SWEEP_TOKEN_FILE")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BRIRILIX Sweep", "ui-token");

    /// <summary>
    /// The file is read again on every call, so a rewritten token is used by the next request. A
    /// missing or unreadable file gives an empty token rather than an exception.
    /// </summary>
    internal static string Token()
    {
        try { return File.ReadAllText(TokenFile).Trim(); } catch { return ""; }
    }

    internal static string Url(string view) =>
        $"http://{Control}/ui/?t={Token()}&view={view}";

    [STAThread]
    static void Main(string[] args)
    {
        // Single instance: a second launch only asks the running one to open its window.
        using var once = new Mutex(true, @"BRIRILIXSweepShell", out var first);
        // The mutex is already held by another process. This launch only signals that process,
        // then exits without starting the updater.
        if (!first) { Shell.SignalOpen(); return; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // This must run before the Shell is built, because its constructor reads Updater.On to
        // decide whether to offer the update menu item.
        Updater.Start();
        // Without "--tray" the window opens at once. With it, the app starts in the tray only.
        Application.Run(new Shell(Array.IndexOf(args, "--tray") < 0));
        // This runs after the message loop has ended.
        Updater.Stop();
    }
}

/// <summary>WinSparkle checks the feed the website publishes while the app runs. The service has no
/// business with a download.</summary>
static class Updater
{
    internal const string Feed = "https://bririlix.io/downloads/sweep-desktop/windows/appcast.xml";
    const string PublicKey = "qe6mbK84dF/zFI3bTnqQBYeiT/jVJlR3S51Omx8sdmc=";
    const CallingConvention C = CallingConvention.Cdecl;

    /// <summary>WinSparkle raises these on its own threads and trusts them to come straight back. A
    /// window has one thread, and the shutdown asks must be answered on it - so the shell is asked to
    /// quit there rather than left to act.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CanShutdown();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ShutdownRequest();
    /// <summary>
    /// These delegates live in static fields so the garbage collector cannot reclaim them while
    /// WinSparkle still holds their pointers.
    /// </summary>
    static readonly CanShutdown canShutdown = () => 1;
    /// <summary>
    /// Quit stays null until the Shell sets it. A request that arrives before then is dropped.
    /// </summary>
    static readonly ShutdownRequest shutdownRequest = () => Quit?.Invoke();
    internal static Action Quit;
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
    [DllImport("WinSparkle.dll", CallingConvention = C, CharSet = CharSet.Ansi)] static extern void win_sparkle_set_appcast_url(string url);
    [DllImport("WinSparkle.dll", CallingConvention = C, CharSet = CharSet.Ansi)] static extern int win_sparkle_set_eddsa_public_key(string key);
    [DllImport("WinSparkle.dll", CallingConvention = C, CharSet = CharSet.Unicode)] static extern void win_sparkle_set_app_details(string company, string app, string version);
    [DllImport("WinSparkle.dll", CallingConvention = C, CharSet = CharSet.Unicode)] static extern void win_sparkle_set_app_build_version(string build);
    [DllImport("WinSparkle.dll", CallingConvention = C)] static extern void win_sparkle_set_automatic_check_for_updates(int on);
    [DllImport("WinSparkle.dll", CallingConvention = C)] static extern void win_sparkle_init();
    [DllImport("WinSparkle.dll", CallingConvention = C)] static extern void win_sparkle_cleanup();
    [DllImport("WinSparkle.dll", CallingConvention = C)] internal static extern void win_sparkle_check_update_with_ui();
    [DllImport("WinSparkle.dll", CallingConvention = C)] static extern void win_sparkle_set_can_shutdown_callback(CanShutdown cb);
    [DllImport("WinSparkle.dll", CallingConvention = C)] static extern void win_sparkle_set_shutdown_request_callback(ShutdownRequest cb);
    internal static bool On;

    internal static void Start()
    {
        // WinSparkle lives next to the binary, not in it. Loading it dynamically keeps the shell
        // launchable on a machine - or at an architecture - without it.
        var directory = Path.GetDirectoryName(Application.ExecutablePath)!;
        // Each architecture has its own subfolder, for example x64\WinSparkle.dll.
        var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64"
            : Environment.Is64BitProcess ? "x64" : "x86";
        // If the load fails, On stays false. The menu item is then never added and update requests
        // from the page are ignored.
        if (LoadLibrary(Path.Combine(directory, arch, "WinSparkle.dll")) == IntPtr.Zero) return;
        win_sparkle_set_appcast_url(Environment.GetEnvironmentVariable("SWEEP_UPDATE_FEED") ?? Feed);
        // A refused key also leaves On false, and init is never called.
        if (win_sparkle_set_eddsa_public_key(PublicKey) != 1)
        { Trace.TraceError("WinSparkle refused the EdDSA key"); return; }
        // WinSparkle compares versions numerically, so the build number must be all digits and
        // climb with every release.
        var version = Application.ProductVersion;
        win_sparkle_set_app_details("BRIRILIX LLC", "Sweep", version);
        win_sparkle_set_app_build_version(version.Substring(version.LastIndexOf('.') + 1));
        win_sparkle_set_automatic_check_for_updates(1);
        win_sparkle_set_can_shutdown_callback(canShutdown);
        win_sparkle_set_shutdown_request_callback(shutdownRequest);
        // Init comes last, once the feed, key, details and callbacks are all set.
        win_sparkle_init();
        // This is set only after init, so Stop calls cleanup only when init actually ran.
        On = true;
    }

    internal static void Stop()
    { if (On) win_sparkle_cleanup(); }
}
