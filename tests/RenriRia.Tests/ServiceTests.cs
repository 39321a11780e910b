/*
 * Tests that drive the SMS sending, opt-out, inbox, Xero and licence services through a real
 * AppServices against the local server that Stubs starts, and compare what comes back with that
 * server's sample data. xUnit builds a new instance for each test, so each test gets its own
 * database through the _db field, and Dispose removes it afterwards. Each test first writes
 * credentials or a client id into Settings, because the services report errors until these are
 * present. The phone numbers, counts, names and error texts in the assertions all come from the
 * sample data.
 */
using RenriRia.Core.Licensing;
using RenriRia.Core.Models;
using RenriRia.Core.Sms;
using RenriRia.Core.Xero;

namespace RenriRia.Tests;

/// <summary>The jobs that reach an outside service, through the program's own clients against the stand-ins.</summary>
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// Passing stubs: true starts the server before AppServices is built, so the services pick up
    /// its URL from the environment variable.
    /// </summary>
    private readonly TempDb _db = new(stubs: true);

    /// <summary>
    /// Clears the SQLite pools, then deletes the database file and its -wal and -shm companions.
    /// </summary>
    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task LiveSend_LogsProviderId_OrProviderError()
    {
        var s = _db.Services;
        Stubs.SaveSmsKeys(s);
        s.Settings.Set("sms_sender", "ACME");
        // Status reports "live" only after the keys, the sender and this flag are all set.
        s.Settings.Set("sms_live", "1");
        Assert.Equal("live", s.Sms.Status().State);

        var sent = await s.Sms.SendAsync("0412 000 001", "Hello");
        Assert.Equal(SendOutcome.Sent, sent.Outcome);
        var row = s.SmsLog.Recent().Single();
        Assert.Equal("sent", row.Status);
        Assert.False(string.IsNullOrEmpty(row.ProviderMessageId));

        // Saving a different secret makes the server reject the send with 401, and the log keeps
        // that row as "failed" with the provider's message.
        Stubs.SaveSmsKeys(s, "wrong-secret");
        var refused = await s.Sms.SendAsync("0412 000 001", "Hello");
        Assert.Equal(SendOutcome.Failed, refused.Outcome);
        Assert.Equal("HTTP 401: Invalid API credentials.", s.SmsLog.Recent(status: "failed").Single().Error);
    }

    [Fact]
    public async Task OptOuts_SyncAddAndRemove_ReachTheProvider()
    {
        var s = _db.Services;
        Stubs.SaveSmsKeys(s);
        // A separate client reads the provider's list directly, which shows that AddAsync and
        // RemoveAsync reach the provider and not only the local store.
        var provider = new MobileMessageClient(new HttpClient(), Stubs.Url);
        async Task<List<string>> ProviderList() => (await provider.GetUnsubscribesAsync(Stubs.ApiKey, Stubs.ApiSecret, 100, 0)).Numbers;

        var sync = await s.OptOuts.SyncFromProviderAsync();
        Assert.True(sync.Ok, sync.Error);
        Assert.True(s.OptOuts.IsOptedOut("+61400000099"));

        // AddAsync and RemoveAsync return null on success. The provider lists 0400000077 while the
        // local check takes +61400000077, so one number is stored in both forms.
        Assert.Null(await s.OptOuts.AddAsync("0400 000 077", "Replied STOP"));
        Assert.Contains("0400000077", await ProviderList());
        Assert.True(s.OptOuts.IsOptedOut("+61400000077"));

        Assert.Null(await s.OptOuts.RemoveAsync("+61400000077"));
        Assert.DoesNotContain("0400000077", await ProviderList());
        Assert.False(s.OptOuts.IsOptedOut("+61400000077"));
    }

    [Fact]
    public async Task InboxSync_StoresNewRepliesOnce()
    {
        var s = _db.Services;
        // With no SMS keys saved, the sync returns an error rather than throwing.
        Assert.NotNull((await s.Inbox.SyncFromProviderAsync()).Error);   // no keys yet
        Stubs.SaveSmsKeys(s);

        Assert.Equal(2, (await s.Inbox.SyncFromProviderAsync()).NewMessages);
        // The second sync finds the same two replies but stores none of them again, so the unread
        // total stays at 2.
        var again = await s.Inbox.SyncFromProviderAsync();
        Assert.True(again.Ok);
        Assert.Equal(0, again.NewMessages);
        Assert.Equal(2, s.Inbox.UnreadTotal());
    }

    [Fact]
    public async Task Xero_RefusesUntilConnected()
    {
        var xero = _db.Services.Xero;
        Assert.Equal("Save your Xero client id first.", (await xero.ConnectAsync()).Error);
        var notConnected = await _db.Services.RecipientFinder.FindAsync(new DateOnly(2026, 11, 1), new DateOnly(2026, 11, 30), InvoiceMatchMode.UnitCode, "WOF");
        Assert.False(notConnected.Ok);
        Assert.StartsWith("Not connected to Xero", notConnected.Error);
    }

    [Fact]
    public async Task Xero_ConnectThenFindRecipients_ByItemCodeAndPhrase()
    {
        var s = _db.Services;
        s.Xero.SetClientId(Stubs.XeroClientId);
        s.Xero.OpenBrowser = Stubs.OpenInBrowser;
        var connect = await s.Xero.ConnectAsync();
        Assert.True(connect.Ok, connect.Error);
        Assert.Equal("Demo Workshop", s.Xero.TenantName);

        var from = new DateOnly(2026, 11, 1);
        var to = new DateOnly(2026, 11, 30);
        // The padding and lower case in " wof " still match the WOF item code.
        var byCode = await s.RecipientFinder.FindAsync(from, to, InvoiceMatchMode.UnitCode, " wof ");
        Assert.True(byCode.Ok, byCode.Error);
        Assert.Equal(4, byCode.InvoicesScanned);                   // sales invoices in range only
        Assert.Equal(1, byCode.SkippedNoMobile);                   // Bob has only a landline
        var jane = Assert.Single(byCode.Recipients);               // Jane's partner shares her mobile
        Assert.Equal("+61412000001", jane.Mobile);

        var byPhrase = await s.RecipientFinder.FindAsync(from, to, InvoiceMatchMode.Phrase, "brake");
        Assert.Equal("Sam Driver", Assert.Single(byPhrase.Recipients).Name);

        // An expired access token is refreshed before the call.
        var oldToken = s.Settings.GetSecret("xero_access_token");
        // Setting the expiry five minutes in the past makes the next call refresh the token first.
        s.Settings.Set("xero_token_expires_utc", DateTime.UtcNow.AddMinutes(-5).ToString("o"));
        Assert.True((await s.RecipientFinder.FindAsync(from, to, InvoiceMatchMode.Phrase, "brake")).Ok);
        Assert.NotEqual(oldToken, s.Settings.GetSecret("xero_access_token"));

        s.Xero.Disconnect();
        Assert.False(s.Xero.IsConnected);
    }

    [Fact]
    public async Task Licence_CheckAndRegister_RefusedByTheServer()
    {
        var license = _db.Services.License;
        license.SetLicenceKey("NOT-A-REAL-KEY");
        // The server does not recognise the key, so the check fails and the licence falls to
        // ReadOnly.
        var checkedNow = await license.RefreshAsync();
        Assert.True(checkedNow.LastCheckFailed);
        Assert.Equal("This licence key wasn't recognised.", checkedNow.LastError);
        Assert.Equal(LicenseStatus.ReadOnly, checkedNow.Status);

        // Registration is refused with HTTP 403, and the result carries that as an error message.
        var (ok, error) = await license.RegisterAsync("Acme Tyres", "billing@acme.invalid", null);
        Assert.False(ok);
        Assert.Equal("Licence server error (HTTP 403).", error);
    }
}
