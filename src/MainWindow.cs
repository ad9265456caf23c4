using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Sweep;

/// <summary>The window onto the service's own web UI. Links leave it for the system's browser and mail
/// client.</summary>
sealed class MainWindow : Form
{
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    bool ready;

    /// <summary>
    /// This holds the requested hash until WebView2 is ready to navigate.
    /// </summary>
    string pending = "";

    public MainWindow()
    {
        Text = "Sweep";
        Icon = new Icon(typeof(MainWindow).Assembly.GetManifestResourceStream("sweep.ico")!);
        ClientSize = new Size(900, 640);
        // ClientSize is what the page gets - the window's own size is that plus its frame.
        MinimumSize = SizeFromClientSize(ClientSize);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
        Load += async (_, _) => await Init();
        FormClosing += (_, e) =>
        {
            // Closing by the user only hides the window. The shell stays.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
    }

    async Task Init()
    {
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRIRILIX Sweep", "WebView2");
        // The browser profile lives in a per-user folder under LocalApplicationData.
        var env = await CoreWebView2Environment.CreateAsync(null, data);
        await web.EnsureCoreWebView2Async(env);
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.CoreWebView2.Settings.IsStatusBarEnabled = false;
        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        web.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            try
            {
                // Only web and mail links the page asks for are handed to the system.
                var msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object?>>(e.WebMessageAsJson);
                if (msg.TryGetValue("open", out var url) && url is string u) OpenInSystem(u);
                // The page's update check goes to WinSparkle.
                if (msg.ContainsKey("update") && Updater.On)
                    Updater.win_sparkle_check_update_with_ui();
                // The page may only point at a .pem file that already exists; Explorer selects it.
                if (msg.TryGetValue("reveal", out var at) && at is string file
                    && File.Exists(file) && file.EndsWith(".pem"))
                    Process.Start("explorer.exe", "/select,\"" + file + "\"");
            }
            catch { }
        };
        web.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            // Setting Handled stops WebView2 from opening its own popup window.
            e.Handled = true;
            OpenInSystem(e.Uri);
        };
        // Navigate calls made before this point only stored their hash. Go shows the latest one.
        ready = true;
        Go();
    }

    /// <summary>The page's links and its new windows share one rule for what may leave it.</summary>
    static void OpenInSystem(string url)
    {
        if (url.StartsWith("https://") || url.StartsWith("mailto:"))
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public void Navigate(string hash)
    {
        pending = hash;
        if (ready) Go();
    }

    /// <summary>
    /// The token is read again here. For example, "#settings" is appended after view=win.
    /// </summary>
    void Go() => web.CoreWebView2.Navigate(Program.Url("win") + pending);
}
