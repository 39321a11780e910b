// Stand-in server: loads the JSON data file named by --data and maps the three services' stand-ins on one address.
using System.Text.Json.Nodes;

namespace RenriRia.Stubs;

public static class StubServer
{
    /// <summary>Builds the server from command-line style arguments (<c>--urls</c>, <c>--data</c>).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var dataPath = builder.Configuration["data"]
            ?? throw new ArgumentException("Give the data file with --data <path>.");
        var data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();

        var app = builder.Build();
        MobileMessageStub.Map(app, data["mobileMessage"]!.AsObject());
        XeroStub.Map(app, data["xero"]!.AsObject());
        LicenceStub.Map(app);
        return app;
    }
}
