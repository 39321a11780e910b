/*
 * Runs the jobs the windows offer through MainViewModel, over the AppServices of a fresh TempDb
 * with stubs enabled, so SMS, Xero and licence calls reach the stub server. The names, counts and
 * numbers expected here, such as Jane Citizen or Demo Workshop, come from that server's data.
 * Tests that need real sending first activate a licence with FakeLicenseApi.ActivateAsync and call
 * GoLive. The others run unlicensed and show how sends are refused. Xero must be connected before
 * a campaign preview, which ConnectXeroAndPreviewAsync does in that order.
 */
using ClosedXML.Excel;
using RenriRia.App.ViewModels;
using RenriRia.Core;
using RenriRia.Core.Xero;

namespace RenriRia.Tests;

/// <summary>One test a job, through the view-model the windows call, over the program's own AppServices.</summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// New for each test, so no test sees another's settings, log or tokens.
    /// </summary>
    private readonly TempDb _db = new(stubs: true);
    private readonly AppServices _s;
    private readonly MainViewModel _vm;

    public MainViewModelTests()
    {
        _s = _db.Services;
        _vm = new MainViewModel(_s);
    }

    public void Dispose() => _db.Dispose();

    private async Task ConnectXeroAndPreviewAsync(string criteria = "WOF")
    {
        _s.Xero.SetClientId(Stubs.XeroClientId);
        // Takes the place of the system browser and receives the authorize address ConnectAsync
        // builds; the connect is asserted to succeed.
        _s.Xero.OpenBrowser = Stubs.OpenInBrowser;
        Assert.True((await _s.Xero.ConnectAsync()).Ok);
        // The date range and criteria must be set before PreviewCampaignAsync, which reads them.
        _vm.DateFrom = new DateTime(2026, 11, 1);
        _vm.DateTo = new DateTime(2026, 11, 30);
        _vm.Criteria = criteria;
        await _vm.PreviewCampaignAsync();
    }

    /// <summary>
    /// Keys, a sender and sms_live "1" make the SMS service live; a send still needs an active
    /// licence.
    /// </summary>
    private void GoLive()
    {
        Stubs.SaveSmsKeys(_s);
        _s.Settings.Set("sms_sender", "ACME");
        _s.Settings.Set("sms_live", "1");
    }

    [Fact]
    public async Task Start_LoadsSettingsStatusAndLists()
    {
        Stubs.SaveSmsKeys(_s);
        _s.Settings.Set("sms_sender", "ACME");
        _s.Settings.Set("sms_workshop_name", "Acme Tyres");
        _s.SmsLog.Insert("+61400000001", "Hi", "dry_run", null, null, null, null);
        _s.OptOutList.Add("+61400000009", null);
        _s.Inbound.Insert("+61400000001", "Thanks", null, DateTime.Now);

        await _vm.InitializeAsync();

        // sms_live was never set, so saved keys and a sender still give "dryrun".
        Assert.Equal(("ACME", "Acme Tyres", "dryrun"), (_vm.SmsSender, _vm.WorkshopNameInput, _vm.SmsState));
        Assert.False(_vm.CanSend);
        Assert.Single(_vm.History);
        Assert.Single(_vm.OptOuts);
        Assert.Equal(1, _vm.UnreadTotal);
    }

    [Fact]
    public async Task SmsSettings_SaveKeysBehaviourAndClear()
    {
        _vm.SmsApiKey = Stubs.ApiKey;
        await _vm.SaveSmsKeysAsync(Stubs.ApiSecret);
        // Keys alone leave the state at dryrun until live is turned on through
        // SaveSmsBehaviourAsync.
        Assert.Equal("dryrun", _vm.SmsState);
        Assert.Equal(Stubs.ApiSecret, _s.Settings.GetSecret("sms_api_secret"));

        _vm.SmsLive = true;
        _vm.SmsSender = "ACME";
        _vm.WorkshopNameInput = "Acme Tyres";
        await _vm.SaveSmsBehaviourAsync();
        Assert.Equal("live", _vm.SmsState);
        Assert.Equal("Acme Tyres", _s.Settings.Get("sms_workshop_name"));

        // Clearing the keys also switches live off ("0") and blanks the secret, leaving the state
        // "ready".
        await _vm.ClearSmsKeysAsync();
        Assert.Equal("ready", _vm.SmsState);
        Assert.Equal("0", _s.Settings.Get("sms_live"));
        Assert.Equal("", _s.Settings.GetSecret("sms_api_secret"));
    }

    [Fact]
    public async Task XeroSettings_SaveConnectAndDisconnect()
    {
        _vm.XeroClientId = Stubs.XeroClientId;
        await _vm.SaveXeroClientIdAsync();
        _s.Xero.OpenBrowser = Stubs.OpenInBrowser;
        await _vm.ConnectXeroAsync();
        Assert.True(_vm.XeroConnected, _vm.XeroMessage);
        // The status is built from the tenant name ConnectAsync stored.
        Assert.Equal("Connected to Demo Workshop", _vm.XeroStatus);

        await _vm.DisconnectXeroAsync();
        Assert.False(_vm.XeroConnected);
        Assert.Equal("", _s.Settings.GetSecret("xero_refresh_token"));
    }

    [Fact]
    public async Task Preview_FindsRecipientsByItemCode_AndEmptyCriteriaGetsTheFindersMessage()
    {
        await ConnectXeroAndPreviewAsync();
        Assert.Equal("Jane Citizen", Assert.Single(_vm.Recipients).Name);
        // The stub data yields four invoices, one of them skipped, and one recipient for "WOF".
        Assert.Contains("4 invoice(s) scanned; 1 skipped", _vm.CampaignStatus);

        _vm.MatchMode = InvoiceMatchMode.Phrase;
        // Whitespace counts as empty criteria: recipients are cleared and the finder's message is
        // shown instead of a search.
        _vm.Criteria = " ";
        await _vm.PreviewCampaignAsync();
        Assert.Empty(_vm.Recipients);
        Assert.Equal("Enter a word or phrase to search invoices for.", _vm.CampaignStatus);
    }

    [Fact]
    public async Task EverySend_RefusedWhileTheLicenceIsNotActive()
    {
        GoLive();
        await ConnectXeroAndPreviewAsync();
        _vm.CampaignMessage = "Hi {first_name}";
        _vm.TestNumber = "0412000001";
        await _vm.RunCampaignAsync();
        Assert.Contains("licence is not active", _vm.CampaignStatus);
        await _vm.SendTestAsync();
        Assert.Contains("licence is not active", _vm.CampaignStatus);
        _s.Inbound.Insert("+61412000001", "Hello?", null, DateTime.Now);
        _vm.OpenConversation("+61412000001");
        _vm.ReplyText = "Hi";
        await _vm.SendReplyAsync();
        Assert.Contains("licence is not active", _vm.ConversationStatus);

        Assert.False(_vm.CanSend);
        // The refusals happen before anything is written: no log row and no campaign are left.
        Assert.Empty(_s.SmsLog.Recent());
        Assert.Empty(_s.Campaigns.Recent());
    }

    [Fact]
    public async Task RunCampaign_SendsEachRecipient_TalliesAndSavesNames()
    {
        await FakeLicenseApi.ActivateAsync(_s);
        GoLive();
        await ConnectXeroAndPreviewAsync();
        _vm.CampaignMessage = "Hi {first_name}, your WOF is due. {entity}";
        // Changed after the preview, yet the campaign is saved as WOF, so running uses the
        // criteria of the last preview.
        _vm.Criteria = "edited after the preview";
        await _vm.RunCampaignAsync();

        var campaign = Assert.Single(_s.Campaigns.Recent());
        Assert.Equal(("WOF", 1, 1), (campaign.ItemCode, campaign.RecipientCount, campaign.SentCount));
        var row = Assert.Single(_s.SmsLog.Recent());
        // With no workshop name saved, the test expects "My Company" for {entity}, and "Jane", the
        // first word of Jane Citizen, for {first_name}.
        Assert.Equal(("sent", campaign.Id, "Hi Jane, your WOF is due. My Company"), (row.Status, row.CampaignId!.Value, row.Body));
        // The recipient's name is saved as a contact for the number.
        Assert.Equal("Jane Citizen", _s.Contacts.NameFor("+61412000001"));
        Assert.Equal(1, Assert.Single(_vm.Campaigns).Counts.Sent);
    }

    [Fact]
    public async Task SendTest_GoesThroughTheSmsService()
    {
        await FakeLicenseApi.ActivateAsync(_s);
        GoLive();
        _vm.TestNumber = "0412 000 001";
        _vm.CampaignMessage = "Hello {name}";
        await _vm.SendTestAsync();
        Assert.Equal("Test SMS sent.", _vm.CampaignStatus);
        // The test number has no known name, so {name} becomes "there".
        Assert.Equal("Hello there", Assert.Single(_vm.History).Body);
    }

    [Fact]
    public async Task History_FollowsTheStatusFilter()
    {
        var id = _s.Campaigns.Create(null, "WOF", "2026-11-01", "2026-11-30", "m", 2);
        _s.SmsLog.Insert("+61400000001", "a", "sent", null, "m-1", null, id);
        _s.SmsLog.Insert("+61400000002", "b", "failed", null, null, "x", id);
        await _vm.RefreshHistoryAsync();
        Assert.Equal(2, _vm.History.Count);
        var counts = Assert.Single(_vm.Campaigns).Counts;
        // Counts are per campaign: one sent and one failed make a total of two.
        Assert.Equal((1, 1, 2), (counts.Sent, counts.Failed, counts.Total));

        // RefreshHistoryAsync reads the filter, so it must be set before the refresh.
        _vm.StatusFilter = "failed";
        await _vm.RefreshHistoryAsync();
        Assert.Equal("WOF", Assert.Single(_vm.History).CampaignCode);
    }

    [Fact]
    public async Task Export_WritesTheWorkbookToTheChosenPath()
    {
        Assert.EndsWith(".xlsx", _vm.DefaultExportFileName);
        var path = Path.ChangeExtension(_db.Path, ".xlsx");
        await _vm.ExportAsync(path);
        Assert.Equal("Exported to " + path, _vm.ExportMessage);
        using (var wb = new XLWorkbook(path)) Assert.Equal(4, wb.Worksheets.Count);
        File.Delete(path);
    }

    [Fact]
    public async Task Inbox_SyncThenOpenMarksReadAndCloseDropsIt()
    {
        // With no SMS keys saved, a silent sync leaves no message.
        await _vm.SyncInboxAsync(silent: true);                  // unconfigured timer tick: no message
        Assert.Equal("", _vm.InboxMessage);
        Stubs.SaveSmsKeys(_s);
        _s.Contacts.Upsert("+61412000001", "Jane Citizen");
        await _vm.SyncInboxAsync(silent: false);
        Assert.Equal(2, _vm.UnreadTotal);
        Assert.Contains(_vm.Conversations, c => c.DisplayName == "Jane Citizen");

        _vm.OpenConversation("+61412000001");
        Assert.Equal("Jane Citizen", _vm.ConversationName);
        Assert.Equal("Yes please, book me in", Assert.Single(_vm.Thread).Body);
        // Opening the conversation marks its reply read, taking the unread count from 2 to 1.
        Assert.Equal(1, _vm.UnreadTotal);

        _vm.CloseConversation();
        Assert.Null(_vm.ConversationNumber);
        Assert.Empty(_vm.Thread);
    }

    [Fact]
    public async Task Reply_IsSentAndShowsInTheThread()
    {
        await FakeLicenseApi.ActivateAsync(_s);
        GoLive();
        await _vm.SyncInboxAsync(silent: false);
        _vm.OpenConversation("+61412000004");
        _vm.ReplyText = "9am tomorrow";
        await _vm.SendReplyAsync();
        // A sent reply clears the box and appears after the inbound message, with status sent
        // because the service is live and licensed.
        Assert.Equal("", _vm.ReplyText);
        Assert.Equal(new[] { "What time?", "9am tomorrow" }, _vm.Thread.Select(m => m.Body));
        Assert.Equal("sent", _vm.Thread[1].Status);
    }

    [Fact]
    public async Task OptOuts_AddRemoveAndSync()
    {
        _vm.OptOutNumber = "not a number";
        await _vm.AddOptOutAsync();
        Assert.Equal("That doesn't look like a valid mobile number.", _vm.OptOutMessage);

        Stubs.SaveSmsKeys(_s);
        _vm.OptOutNumber = "0400 000 066";
        _vm.OptOutReason = "Asked by phone";
        await _vm.AddOptOutAsync();
        var row = Assert.Single(_vm.OptOuts);
        Assert.Equal(("+61400000066", "Asked by phone"), (row.Number, row.Reason));
        await _vm.RemoveOptOutAsync(row);
        Assert.Empty(_vm.OptOuts);

        await _vm.SyncOptOutsAsync();
        // After the sync only the server's unsubscribe is listed; the number removed above doesn't
        // come back.
        Assert.Equal("+61400000099", Assert.Single(_vm.OptOuts).Number);
    }

    [Fact]
    public async Task Licence_CheckAndRequest_RefusedByTheServer_StayReadOnly()
    {
        await _vm.CheckLicenceNowAsync();
        Assert.Equal("Enter a licence key, or request a licence first.", _vm.LicenseMessage);

        _vm.LicenceKeyInput = "NOT-A-REAL-KEY";
        await _vm.ActivateLicenceAsync();
        // The licence stub answers every check with 404, which the test expects as this
        // unrecognised-key message.
        Assert.Equal("Couldn't check the licence: This licence key wasn't recognised.", _vm.LicenseMessage);

        _vm.BillingEmail = "billing@acme.invalid";
        await _vm.RequestLicenceAsync();
        // Register gets 403 from the licence stub, so the licence stays read-only and sending
        // stays off.
        Assert.Equal("Licence request failed: Licence server error (HTTP 403).", _vm.LicenseMessage);
        Assert.Equal("Read-only: no active licence", _vm.LicenseStatusText);
        Assert.Equal("AUD 60.00 + GST per month", _vm.LicensePriceText);
        Assert.False(_vm.CanSend);
    }
}
