/*
 * Keeps a tray icon in step with the local service and announces new blocks. A five-second UI
 * timer calls Poll, which reads /api/state for the icon and then /api/events from a cursor, and
 * keeps the returned last id as the next cursor. The hidden ui control lets other threads post
 * work to the UI thread: the named-event listener for second launches and the updater's quit
 * request. Open reuses the one MainWindow, or replaces it after disposal, and navigates it to a
 * hash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Sweep;

/// <summary>The tray: the service's status at a glance, the window, the updater, the app's own quit,
/// and blocks announced.</summary>
sealed class Shell : ApplicationContext
{
    static readonly JavaScriptSerializer Json = new();
    readonly NotifyIcon tray = new();
    readonly Icon iconOn = LoadIcon("sweep.ico"), iconOff = LoadIcon("sweep-off.ico");
    /// <summary>
    /// CreateControl at 239 gives it a handle on the UI thread, which BeginInvoke needs before
    /// other threads can post to it.
    /// </summary>
    readonly Control ui = new();
    MainWindow? window;
    /// <summary>
    /// Event cursor. It starts at 0 and takes the service's "last" value after each successful
    /// poll.
    /// </summary>
    long lastEvent;
    /// <summary>
    /// Stays true until one poll succeeds, so blocks that happened before the shell started move
    /// the cursor without showing a balloon.
    /// </summary>
    bool first = true;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };
    /// <summary>A tick skips while a poll runs, so two polls never read one cursor.</summary>
    Task poll = Task.CompletedTask;

    static Icon LoadIcon(string name) =>
        new(typeof(Shell).Assembly.GetManifestResourceStream(name)!);

    /// <summary>
    /// A second launch sets this event through SignalOpen, and the listener at 242 waits on it.
    /// </summary>
    const string OpenEvent = @"BRIRILIXSweepOpen";

    public Shell(bool show)
    {
        tray.Icon = iconOn;
        tray.Text = "Sweep";
        tray.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Sweep", null, (_, _) => Open(""));
        menu.Items.Add("Statistics", null, (_, _) => Open("#statistics"));
        menu.Items.Add("Settings", null, (_, _) => Open("#settings"));
        if (Updater.On)
            menu.Items.Add("Check for App Updates…", null,
                (_, _) => Updater.win_sparkle_check_update_with_ui());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Sweep", null, (_, _) => { tray.Visible = false; Application.Exit(); });
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (_, e) =>
        { if (e.Button == MouseButtons.Left) Open(""); };
        timer.Tick += (_, _) => { if (poll.IsCompleted) poll = Poll(); };
        timer.Start();
        ui.CreateControl();
        // WinSparkle calls this on its own thread, so the exit is posted to ui to run on the UI
        // thread.
        Updater.Quit = () => ui.BeginInvoke(new Action(() => { tray.Visible = false; Application.Exit(); }));
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, OpenEvent);
        // The event is auto-reset, so each Set wakes the listener once and opens the window once.
        Task.Run(() => { while (true) { signal.WaitOne(); ui.BeginInvoke(new Action(() => Open(""))); } });
        if (show) Open("");
        // Polls straight away instead of waiting five seconds for the first tick.
        poll = Poll();
    }

    internal static void SignalOpen()
    {
        try { EventWaitHandle.OpenExisting(OpenEvent).Set(); } catch { }
    }

    void Open(string hash)
    {
        // A user close only hides the window, so it is usually reused here.
        if (window == null || window.IsDisposed) window = new MainWindow();
        window.Navigate(hash);
        window.Show();
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
        window.Activate();
    }

    async Task<Dictionary<string, object?>> Get(string path)
    {
        using var wc = new WebClient();
        wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + Program.Token();
        var json = await wc.DownloadStringTaskAsync("http://" + Program.Control + path);
        return Json.Deserialize<Dictionary<string, object?>>(json)!;
    }

    async Task Poll()
    {
        try
        {
            var state = await Get("/api/state");
            var status = (state.TryGetValue("status", out var st) ? st : null) as Dictionary<string, object?>;
            var protect = status != null && status.TryGetValue("protected", out var p) && p is bool b && b;
            tray.Icon = protect ? iconOn : iconOff;
            tray.Text = protect ? "Sweep: protection is enabled" : "Sweep: not protecting";
            var ev = await Get("/api/events?since=" + lastEvent);
            // Convert accepts whichever numeric type the serializer produced.
            var last = Convert.ToInt64(ev["last"]);
            if (!first && ev["notify"] is true)
            {
                if (ev["events"] is System.Collections.IList fresh && fresh.Count > 0)
                {
                    // Shows only the newest event's host, one balloon per poll however many events
                    // arrived.
                    var host = (fresh[fresh.Count - 1] as Dictionary<string, object?>)?["host"] as string;
                    tray.ShowBalloonTip(5000, "Sweep blocked a dangerous site",
                        $"{host} is on the list of known phishing and scam sites.",
                        ToolTipIcon.Warning);
                    // A sound is the other half of the preference.
                    if (ev.TryGetValue("sound", out var s) && s is true) SystemSounds.Exclamation.Play();
                }
            }
            // The cursor moves on even when notify is off, so muted blocks are not announced
            // later.
            lastEvent = last;
            first = false;
        }
        catch
        {
            // Any failure counts as the service being down. The cursor and first stay as they
            // were, so the next good poll picks up from the same point.
            tray.Icon = iconOff;
            tray.Text = "Sweep: the service isn't running";
        }
    }
}
