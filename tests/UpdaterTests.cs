using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Sweep;

public class UpdaterTests
{
    /// <summary>Updater loads WinSparkle beside the running program, under `dotnet test` the test host,
    /// so the check runs in a process of this assembly, beside the stand-in.</summary>
    [Fact]
    public void NewerVersionQuitsTheShell()
    {
        var feed = Path.GetTempFileName();
        File.WriteAllText(feed, "<rss><channel><item><enclosure sparkle:version=\"99\" /></item></channel></rss>");
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sweep.Tests.exe")}\"")
            { UseShellExecute = false, RedirectStandardError = true };
        start.EnvironmentVariables["SWEEP_UPDATE_FEED"] = feed;
        using var check = Process.Start(start)!;
        var printed = check.StandardError.ReadToEnd();
        check.WaitForExit();
        Assert.True(check.ExitCode == 0, printed);
        Assert.Contains("version 99 is newer than build 1;", printed);
    }

    static int Main()
    {
        Service.Reset();
        Updater.Start();
        using var app = new App(false);
        // Without Updater.On the shell has no such item, and the click throws.
        app.Click("Check for App Updates…");
        return app.Ended() && !app.Tray.Visible ? 0 : 1;
    }
}
