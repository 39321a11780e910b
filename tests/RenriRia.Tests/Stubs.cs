using System.Net;
using System.Net.Sockets;
using RenriRia.Core;
using RenriRia.Stubs;

namespace RenriRia.Tests;

/// <summary>
/// Starts the stand-in server once, on a free loopback port with the shipped sample data, and points
/// every AppServices built afterwards at it through RENRIRIA_SERVICES_URL.
/// </summary>
public static class Stubs
{
    public const string ApiKey = "demo-api-key";
    public const string ApiSecret = "demo-api-secret";
    public const string XeroClientId = "demo-client-id";

    /// <summary>
    /// Lazy makes the server start once per test run, however many threads ask for the Url first.
    /// </summary>
    private static readonly Lazy<string> Started = new(Start);
    private static readonly HttpClient Browser = new();

    public static string Url => Started.Value;

    private static string Start()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so that the server can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}";
        var app = StubServer.Create(new[] { "--urls", url, "--data", Path.Combine(AppContext.BaseDirectory, "sample-data.json") });
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable(AppServices.ServicesUrlVariable, url);
        return url;
    }

    /// <summary>Plays the user's browser: follows the sign-in redirect back to the program's listener.</summary>
    public static void OpenInBrowser(string url) => _ = Browser.GetAsync(url);

    /// <summary>
    /// The key goes into plain settings and the secret through SetSecret. The secret can be
    /// overridden for the wrong-credentials case.
    /// </summary>
    public static void SaveSmsKeys(AppServices services, string secret = ApiSecret)
    {
        services.Settings.Set("sms_api_key", ApiKey);
        services.Settings.SetSecret("sms_api_secret", secret);
    }
}
