using RenriRia.Core.Data;
using RenriRia.Core.Export;
using RenriRia.Core.Licensing;
using RenriRia.Core.Sms;
using RenriRia.Core.Xero;

namespace RenriRia.Core;

/// <summary>
/// Composition root: one database, one settings store and one HttpClient, and every repository and
/// service the windows use, built over them.
/// </summary>
public sealed class AppServices
{
    /// <summary>When set (e.g. <c>http://127.0.0.1:5080</c>), every outside service is reached at this one address.</summary>
    public const string ServicesUrlVariable = "RENRIRIA_SERVICES_URL";

    public Database Database { get; }
    public SettingsStore Settings { get; }
    public SmsLogRepository SmsLog { get; }
    public CampaignRepository Campaigns { get; }
    public ContactRepository Contacts { get; }
    public OptOutRepository OptOutList { get; }
    public InboundRepository Inbound { get; }
    public SmsService Sms { get; }
    public OptOutService OptOuts { get; }
    public InboxService Inbox { get; }
    public LicenseService License { get; }
    public DataExporter Exporter { get; }
    public XeroClient Xero { get; }
    public XeroRecipientFinder RecipientFinder { get; }

    public AppServices(string dbPath)
    {
        Database = new Database(dbPath);
        Database.Initialise();
        ISecretProtector protector = OperatingSystem.IsWindows() ? new DpapiSecretProtector() : new PassthroughSecretProtector();
        Settings = new SettingsStore(Database, protector);

        var servicesUrl = Environment.GetEnvironmentVariable(ServicesUrlVariable);
        if (string.IsNullOrWhiteSpace(servicesUrl)) servicesUrl = null;
        var http = new HttpClient();
        var mobileMessage = new MobileMessageClient(http, servicesUrl);

        SmsLog = new SmsLogRepository(Database);
        Campaigns = new CampaignRepository(Database);
        Contacts = new ContactRepository(Database);
        OptOutList = new OptOutRepository(Database);
        Inbound = new InboundRepository(Database);
        Sms = new SmsService(Settings, SmsLog, mobileMessage, OptOutList);
        OptOuts = new OptOutService(Settings, OptOutList, mobileMessage);
        Inbox = new InboxService(Settings, Inbound, Contacts, mobileMessage);
        // No public key is known, so the verifier has none.
        License = new LicenseService(Settings, new LicenseApiClient(http, new EcdsaLicenseVerifier(null), servicesUrl));
        Exporter = new DataExporter(Database);
        Xero = new XeroClient(Settings, http, servicesUrl)
        {
            OpenBrowser = url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }),
        };
        RecipientFinder = new XeroRecipientFinder(Xero);
    }

    /// <summary>%LOCALAPPDATA%\RenriRia\renriria.db</summary>
    public static string DefaultDbPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriRia", "renriria.db");
}
