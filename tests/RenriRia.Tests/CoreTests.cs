/*
 * Checks core rules against a temporary database with no outside service. It covers how an SMS
 * send is decided and logged, licence status through its grace period, opt-out number checks, and
 * the Excel export with its redaction. It also covers storing inbound replies once and campaign
 * codes in the history. xUnit builds a new instance for each test, so every test gets its own
 * TempDb, disposed afterwards through Dispose.
 */
using ClosedXML.Excel;
using RenriRia.Core.Licensing;
using RenriRia.Core.Models;

namespace RenriRia.Tests;

/// <summary>The rules the jobs rest on that need no outside service.</summary>
public sealed class CoreTests : IDisposable
{
    private readonly TempDb _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task SendDecisions_FailSuppressOrDryRun_AndFillEntity()
    {
        var s = _db.Services;
        s.Settings.Set("sms_workshop_name", "Acme Tyres");
        // Stored in +61 form; the later send with spaces and a leading 0 is still matched, so
        // numbers are compared after normalising.
        s.OptOutList.Add("+61400000009", "STOP");

        // The sends go in this order: invalid number, opted-out number, no keys, keys without
        // live. The log is checked below against that order.
        var bad = await s.Sms.SendAsync("n/a", "Hi");
        Assert.Equal(SendOutcome.Failed, bad.Outcome);

        var stopped = await s.Sms.SendAsync("0400 000 009", "Hi");
        Assert.Equal(SendOutcome.Suppressed, stopped.Outcome);

        var unconfigured = await s.Sms.SendAsync("0400000001", "From {entity}");
        Assert.Equal(SendOutcome.DryRun, unconfigured.Outcome);

        // Keys saved but live off is still a dry run.
        s.Settings.Set("sms_api_key", "key");
        s.Settings.SetSecret("sms_api_secret", "secret");
        Assert.Equal("dryrun", s.Sms.Status().State);
        var notLive = await s.Sms.SendAsync("0400000001", "Hi");
        Assert.Equal(SendOutcome.DryRun, notLive.Outcome);

        var rows = s.SmsLog.Recent();
        // Recent lists newest first, so the four sends appear reversed and rows[1] is the send
        // made with no keys.
        Assert.Equal(new[] { "dry_run", "dry_run", "suppressed", "failed" }, rows.Select(r => r.Status));
        Assert.Equal("+61400000001", rows[1].ToNumber);
        // {entity} is filled from sms_workshop_name even for a dry run.
        Assert.Equal("From Acme Tyres", rows[1].Body);
    }

    [Fact]
    public async Task LicenceStatus_ReadOnlyWithoutKey_ActiveThroughGrace_LapsedAfter()
    {
        Assert.Equal(LicenseStatus.ReadOnly, _db.Services.License.Load().Status);

        var paidUntil = new DateOnly(2026, 11, 30);
        DateTimeOffset now = new(2026, 12, 7, 12, 0, 0, TimeSpan.Zero);
        // The clock is a lambda over the local now, so changing now below moves the service's
        // time.
        var license = new LicenseService(_db.Services.Settings, new FakeLicenseApi(paidUntil), () => now);
        license.SetLicenceKey("KEY-1");
        Assert.Equal(LicenseStatus.ReadOnly, license.Load().Status);   // a key but never checked

        var info = await license.RefreshAsync();
        // Paid until 30 Nov plus 7 days of grace gives 7 Dec; at noon on 7 Dec the licence is
        // Active, and on 8 Dec it is Lapsed.
        Assert.Equal(LicenseStatus.Active, info.Status);               // last day of the 7-day grace
        Assert.Equal(paidUntil.AddDays(7), info.ActiveUntil);

        now = now.AddDays(1);
        Assert.Equal(LicenseStatus.Lapsed, license.Load().Status);
        Assert.False(_db.Services.License.Load().IsActive);           // the program's own service reads the same cache
    }

    [Fact]
    public async Task AddOptOut_RejectsABadNumber()
    {
        var error = await _db.Services.OptOuts.AddAsync("", "typo");
        Assert.Equal("That doesn't look like a valid mobile number.", error);
        // Nothing was stored for the rejected number.
        Assert.Equal(0, _db.Services.OptOuts.LocalCount());
    }

    [Fact]
    public void Export_WritesEverySheet_WithSecretsRedacted()
    {
        var s = _db.Services;
        s.Settings.SetSecret("sms_api_secret", "top-secret");
        s.Settings.SetSecret("xero_refresh_token", "refresh-me");
        s.Settings.Set("sms_sender", "ACME");
        s.SmsLog.Insert("+61400000001", "Hello", "sent", null, "m-1", null, null);

        var path = System.IO.Path.ChangeExtension(_db.Path, ".xlsx");
        s.Exporter.ExportToExcel(path);

        using var wb = new XLWorkbook(path);
        Assert.Equal(new[] { "SMS Log", "Campaigns", "Opt-outs", "Settings" }, wb.Worksheets.Select(w => w.Name));
        // Row 1 is the header, so row 2 holds the single log row; the test expects the body in
        // column 5.
        Assert.Equal("Hello", wb.Worksheet("SMS Log").Cell(2, 5).GetString());
        // Skips the header row; ToDictionary would throw on a repeated key, so each setting must
        // appear once.
        var settings = wb.Worksheet("Settings").RowsUsed().Skip(1)
            .ToDictionary(r => r.Cell(1).GetString(), r => r.Cell(2).GetString());
        Assert.Equal("[redacted]", settings["sms_api_secret"]);
        Assert.Equal("[redacted]", settings["xero_refresh_token"]);
        Assert.Equal("ACME", settings["sms_sender"]);
        File.Delete(path);
    }

    [Fact]
    public void InboundReply_StoredOnce_AndConversationNamedFromContacts()
    {
        var s = _db.Services;
        var at = new DateTime(2026, 12, 1, 9, 30, 0);
        Assert.True(s.Inbound.Insert("+61400000002", "Yes please", "in-1", at));
        // The same provider id "in-1" a second time returns false and stores nothing.
        Assert.False(s.Inbound.Insert("+61400000002", "Yes please", "in-1", at));
        // A reply with a null id is still stored.
        s.Inbound.Insert("+61400000003", "Who is this?", null, at);
        s.Contacts.Upsert("+61400000002", "Jane Citizen");

        var convos = s.Inbox.Conversations();
        Assert.Equal(2, convos.Count);
        Assert.Equal("Jane Citizen", convos.Single(c => c.Number == "+61400000002").DisplayName);
        // A number with no contact is shown in its local 04 form.
        Assert.Equal("0400000003", convos.Single(c => c.Number == "+61400000003").DisplayName);
        // Two stored replies, both unread; the duplicate added none.
        Assert.Equal(2, s.Inbox.UnreadTotal());
    }

    [Fact]
    public void History_ListsRowsWithCampaignCode_FilteredByStatus()
    {
        var s = _db.Services;
        var campaign = s.Campaigns.Create(null, "WOF", "2026-11-01", "2026-11-30", "Due soon", 2);
        s.SmsLog.Insert("+61400000001", "a", "sent", null, "m-1", null, campaign);
        s.SmsLog.Insert("+61400000002", "b", "failed", null, null, "HTTP 401", campaign);
        s.SmsLog.Insert("+61400000003", "c", "dry_run", null, null, null, null);

        Assert.Equal(3, s.SmsLog.Recent().Count);
        var failed = Assert.Single(s.SmsLog.Recent(status: "failed"));
        Assert.Equal("+61400000002", failed.ToNumber);
        Assert.Equal("WOF", failed.CampaignCode);
        // A row inserted with no campaign gets a null code, not an empty one.
        Assert.Null(s.SmsLog.Recent(status: "dry_run").Single().CampaignCode);
    }
}
