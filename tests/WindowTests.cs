using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Sweep;

public class WindowTests
{
    static MainWindow Window(App app) => app.Get<MainWindow>("window");

    /// <summary>The page host as the renderer's stand-in fills it: the address first, then the page.</summary>
    static Control Web(App app) => App.Field<Control>(Window(app), "web");

    /// <summary>
    /// The result is empty until a navigation has filled the host.
    /// </summary>
    static string Address(App app) => app.Do(() => Web(app).Controls.Count > 0 ? Web(app).Controls[0].Text : "");

    [Fact]
    public void TrayOpensOneWindowOnEachView()
    {
        Service.Reset();
        using var app = new App(false);
        // No window exists until a tray item asks for one.
        Assert.Null(Window(app));
        MainWindow? window = null;
        // The first Navigate comes before the page host is ready; the later ones after.
        foreach (var (item, hash) in new[] { ("Statistics", "#statistics"), ("Settings", "#settings"), ("Open Sweep", "") })
        {
            app.Click(item);
            // The window from the first click is kept, so every later item must reuse it. For
            // example, Statistics must end at Program.Url("win") followed by #statistics.
            window ??= Window(app);
            Assert.True(App.Until(() => Address(app) == Program.Url("win") + hash));
            Assert.Same(window, Window(app));
        }
    }

    [Fact]
    public void ClosingOnlyHidesTheWindow()
    {
        Service.Reset();
        using var app = new App(true);
        var window = Window(app);
        app.Do(() => window.Close());
        // Close leaves the window neither visible nor disposed.
        Assert.False(app.Do(() => window.Visible || window.IsDisposed));
        // NotifyIcon's protected OnMouseClick is raised with a left click, as a click on the icon
        // would raise it, and this shows the hidden window again.
        var click = typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        app.Do(() => click.Invoke(app.Tray, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));
        Assert.True(app.Do(() => window.Visible));
        // Once the window is disposed, Open Sweep has to build a new one instead of reusing it.
        app.Do(() => window.Dispose());
        app.Click("Open Sweep");
        Assert.NotSame(window, Window(app));
    }

    [Fact]
    public void RevealSelectsOnlyAnExistingPemFile()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var explorer = Path.Combine(folder, "explorer.exe");
        // A shell script named explorer.exe, put first on PATH, appends its arguments to
        // explorer.exe.log, so the test can see what the shell asked explorer to do.
        File.WriteAllText(explorer, "#!/bin/sh\necho \"$@\" >> \"$0.log\"\n");
        Process.Start("chmod", "+x " + explorer).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        var (missing, other, pem) = (folder + "/missing.pem", folder + "/sweep.txt", folder + "/sweep.pem");
        File.WriteAllText(other, "");
        File.WriteAllText(pem, "");
        Service.Reset();
        // Each button posts {"reveal": path}: one for a missing file, one for a file that isn't
        // .pem and one for an existing .pem. A target='_blank' link follows them.
        Service.Page = string.Concat(new[] { missing, other, pem }.Select(file =>
            $"<button onclick='chrome.webview.postMessage({{\"reveal\": \"{file}\"}})'>{file}</button>"))
            + "<a href='http://example.org/' target='_blank'>News</a>";
        using var app = new App(true);
        Assert.True(App.Until(() => app.Do(() => Web(app).Controls.OfType<Button>().Count()) == 3));
        app.Do(() => { foreach (var button in Web(app).Controls.OfType<Button>().ToList()) button.PerformClick(); });
        // Only web and mail links in a new window go to the system, whose shell-execute throws here.
        var link = app.Do(() => Web(app).Controls.OfType<LinkLabel>().Single());
        app.Do(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }));
        var log = explorer + ".log";
        Assert.True(App.Until(() => File.Exists(log) && File.ReadAllText(log) != ""));
        // Only the existing .pem file reaches explorer, as a single /select, line.
        Assert.Equal($"/select,{pem}\n", File.ReadAllText(log));
    }

    [Fact]
    public void SignalOpensTheWindow()
    {
        Service.Reset();
        using var app = new App(false);
        // The shells of earlier tests wait on the same named event, and each signal wakes one of them.
        Assert.True(App.Until(() => { Shell.SignalOpen(); return app.Do(() => Window(app)?.Visible == true); }));
    }
}
