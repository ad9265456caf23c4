using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sweep;

/// <summary>The service as the tests own it: a loopback listener that answers what a test sets, and
/// only to the token a test names, while the shell reads its token from a file the test writes.</summary>
static class Service
{
    internal static readonly string TokenFile = Path.GetTempFileName();
    internal static string Token = "", State = "", Events = "", Page = "", Since = "";

    static Service()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("SWEEP_CONTROL", "127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("SWEEP_TOKEN_FILE", TokenFile);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () => { while (true) Answer(await listener.GetContextAsync()); });
    }

    /// <summary>Sets what the service answers, under a fresh token that the file holds too.</summary>
    internal static void Reset(string state = "{\"status\": {\"protected\": true}}",
        string events = "{\"last\": 0, \"notify\": true, \"sound\": false, \"events\": []}")
    {
        (State, Events, Token) = (state, events, Guid.NewGuid().ToString("N"));
        File.WriteAllText(TokenFile, Token);
    }

    static void Answer(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        var path = context.Request.Url.AbsolutePath;
        if (path == "/api/events") Since = query["since"];
        var body = (path == "/ui/" ? query["t"] : context.Request.Headers["Authorization"]?.Replace("Bearer ", "")) != Token ? null
            : path == "/api/state" ? State : path == "/api/events" ? Events : path == "/ui/" ? Page : null;
        context.Response.StatusCode = body == null ? 401 : 200;
        using var writer = new StreamWriter(context.Response.OutputStream);
        writer.Write(body ?? "");
    }
}

/// <summary>The shell as Program.Main runs it. Mono's Application.Exit ends only the loop of the
/// process's first UI thread, so every shell runs on that one thread, one after another.</summary>
sealed class App : IDisposable
{
    static readonly BlockingCollection<Action> Loops = new();
    internal Shell Shell = null!;
    readonly ManualResetEventSlim ended = new();

    static App()
    {
        var ui = new Thread(() => { foreach (var loop in Loops.GetConsumingEnumerable()) loop(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    internal App(bool show)
    {
        using var built = new ManualResetEventSlim();
        Loops.Add(() => { Shell = new(show); built.Set(); Application.Run(Shell); ended.Set(); });
        built.Wait();
    }

    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    internal T Get<T>(string field) => Field<T>(Shell, field);

    internal NotifyIcon Tray => Get<NotifyIcon>("tray");

    /// <summary>Runs on the UI thread, as the tray's own handlers do.</summary>
    internal T Do<T>(Func<T> work) => (T)Get<Control>("ui").Invoke(work);

    internal void Do(Action work) => Get<Control>("ui").Invoke(work);

    internal void Poll() =>
        Do(() => (Task)typeof(Shell).GetMethod("Poll", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Shell, null)).Wait();

    internal void Click(string item) =>
        Do(() => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick());

    internal bool Ended() => ended.Wait(TimeSpan.FromSeconds(10));

    /// <summary>A tray icon left visible crashes Mono at exit, so every test quits as the menu does.</summary>
    public void Dispose()
    {
        if (!ended.IsSet) Click("Quit Sweep");
        ended.Wait();
    }

    internal static bool Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
            if (done()) return true;
        return false;
    }
}
