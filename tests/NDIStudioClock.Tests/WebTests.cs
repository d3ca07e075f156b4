/*
 * Exercises the app's HTTP API over a real loopback socket. A helper finds a free port, the server
 * is switched on through the port box and toggle, and requests go to /api with id and value query
 * parameters. Messages are pumped after each step so the form applies a change before the
 * assertions read it.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using NDIStudioClock.UI;

namespace NDIStudioClock.Tests;

public class WebTests
{
    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, which is released again before the app
        // binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static int StartWeb(App app, int port)
    {
        app.Get<ValueBox>("_port").Value = port;
        app.Get<ToggleSwitch>("_webEnable").Checked = true;
        // Pumping for 500 ms gives the server time to start and the status label time to update.
        App.Pump(500);
        return port;
    }

    private static string Get(int port, string query)
    {
        using var client = new WebClient();
        var body = client.DownloadString($"http://127.0.0.1:{port}/api{query}");
        App.Pump(100);
        return body;
    }

    /// <summary>
    /// A bare /api request returns groups, each with a buttons array. The button with the given id
    /// must occur exactly once, and its state is read as a bool.
    /// </summary>
    private static bool ButtonState(int port, string id) =>
        JArray.Parse(Get(port, "")).SelectMany(g => g["buttons"]!).Single(b => (string)b["id"]! == id)["state"]!.Value<bool>();

    [Fact]
    public void ApiSwitchesTheAppAndShowsItsChanges()
    {
        using var app = new App();
        int port = StartWeb(app, FreePort());
        Assert.Equal("Reachable from the network", app.Get<Control>("_webStatus").Text);

        Get(port, "?id=onair&value=true");
        Assert.True(app.Get<bool>("_onAirState"));
        Assert.Equal(Theme.OnAir, app.Get<Button>("_onAir").BackColor);
        Assert.True(ButtonState(port, "onair"));

        // After F2 is pressed in the window, the API must report the enablecountdown button as on.
        app.Key(Keys.F2);
        Assert.True(ButtonState(port, "enablecountdown"));
    }

    [Fact]
    public void ApiRules()
    {
        using var app = new App();
        int port = StartWeb(app, FreePort());
        Get(port, "?id=countdowntime&value=10:30");
        Assert.Equal(new TimeSpan(10, 30, 0), app.Get<TimeField>("_countdownTime").Value);
        Get(port, "?id=countdowntime&value=10:30:15");
        Assert.Equal(new TimeSpan(10, 30, 15), app.Get<TimeField>("_countdownTime").Value);
        // The value carries a literal backslash followed by n, which the app turns into a CRLF
        // line break.
        Get(port, "?id=infotext&value=" + Uri.EscapeDataString("Wi-Fi\\nPassword"));
        Assert.Equal("Wi-Fi\r\nPassword", app.Get<FieldBox>("_infoText").Text);

        // An unknown id answers 404, which WebClient raises as a WebException.
        var unknown = Assert.Throws<WebException>(() => Get(port, "?id=nothing&value=true"));
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)unknown.Response).StatusCode);

        // Holding a port on all interfaces makes the app's bind fail, and the status label must
        // report that.
        var taken = new TcpListener(IPAddress.Any, FreePort());
        taken.Start();
        try
        {
            int busy = ((IPEndPoint)taken.LocalEndpoint).Port;
            StartWeb(app, busy);
            Assert.Equal($"Port {busy} is in use or blocked", app.Get<Control>("_webStatus").Text);
        }
        finally
        {
            taken.Stop();
        }
    }
}
