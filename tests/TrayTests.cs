/*
 * Drives a shell against the harness's loopback service and checks the tray icon's text and image,
 * its balloon announcements and its Quit item. Each test calls Service.Reset before it builds an
 * App, so the token file and the service's answers start fresh. The shell's state is read on its
 * UI thread through app.Do.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Sweep;

public class TrayTests
{
    /// <summary>
    /// The tray is read on the UI thread, as the shell itself uses it.
    /// </summary>
    static string Text(App app) => app.Do(() => app.Tray.Text);

    [Fact]
    public void StatusFollowsTheServiceAndItsToken()
    {
        Service.Reset();
        using var app = new App(false);
        Assert.True(App.Until(() => Text(app) == "Sweep: protection is enabled"));
        // iconOn is a private field read by reflection, and Assert.Same requires that exact
        // instance rather than an equal icon.
        Assert.Same(app.Get<object>("iconOn"), app.Do(() => app.Tray.Icon));
        foreach (var state in new[] { "{\"status\": {\"protected\": false}}", "{\"status\": {}}" })
        {
            Service.State = state;
            app.Poll();
            Assert.Equal("Sweep: not protecting", Text(app));
            Assert.Same(app.Get<object>("iconOff"), app.Do(() => app.Tray.Icon));
        }
        // Only the service's token changes, so the shell's requests get 401 until the file holds
        // the new token too. State still holds the empty status from the loop, so the text then
        // reads not protecting.
        Service.Token = "rotated";
        app.Poll();
        Assert.Equal("Sweep: the service isn't running", Text(app));
        File.WriteAllText(Service.TokenFile, "rotated");
        app.Poll();
        Assert.Equal("Sweep: not protecting", Text(app));
    }

    [Fact]
    public void BlocksAfterTheFirstPollAreAnnounced()
    {
        // For example, Events(2, "true", "a") gives {"last": 2, "notify": true, "events":
        // [{"host": "a"}]}.
        static string Events(int last, string notify, params string[] hosts) =>
            $"{{\"last\": {last}, \"notify\": {notify}, \"events\": [{string.Join(", ", hosts.Select(h => $"{{\"host\": \"{h}\"}}"))}]}}";
        Service.Reset(events: Events(2, "true", "old.example", "older.example"));
        using var app = new App(false);
        var balloons = 0;
        app.Do(() => app.Tray.BalloonTipShown += (_, _) => balloons++);
        // Events already present at the first poll raise no balloon once the private first flag
        // has cleared.
        Assert.True(App.Until(() => !app.Get<bool>("first")));
        Assert.Equal(0, balloons);

        Service.Events = Events(4, "true", "other.example", "evil.example");
        app.Poll();
        Assert.Equal(1, balloons);
        // Some open form's title must name evil.example without naming other.example.
        Assert.Contains(app.Do(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToList()),
            text => text.Contains("evil.example") && !text.Contains("other.example"));

        // With notify false no balloon shows. The second poll sends since=5, which is the last
        // value of the previous answer.
        Service.Events = Events(5, "false", "quiet.example");
        app.Poll();
        app.Poll();
        Assert.Equal(1, balloons);
        Assert.Equal("5", Service.Since);
    }

    [Fact]
    public void QuitHidesTheTrayAndEndsTheLoop()
    {
        Service.Reset();
        using var app = new App(true);
        Assert.True(app.Do(() => app.Get<MainWindow>("window").Visible));
        app.Click("Quit Sweep");
        Assert.True(app.Ended());
        // The loop has ended, so the tray is read here off the UI thread.
        Assert.False(app.Tray.Visible);
    }
}
