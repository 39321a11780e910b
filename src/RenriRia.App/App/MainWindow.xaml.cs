/*
 * Main window code-behind that passes button and menu clicks to the shared MainViewModel and opens
 * the dialogs. On load it first initializes the view-model and only then starts a 60-second inbox
 * poll. Every dialog gets this window's DataContext and is owned by this window, so all windows
 * edit one shared state. Actions with side effects, such as running a campaign, removing an
 * opt-out or requesting a licence, first ask for Yes/No confirmation.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using RenriRia.App.ViewModels;

namespace RenriRia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until InitializeAsync has finished in Window_Loaded.
    /// </summary>
    private DispatcherTimer? _inboxTimer;

    public MainWindow()
    {
        InitializeComponent();
    }

    private MainViewModel Vm => (MainViewModel)DataContext;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // If initialization throws, the code below never runs, so no polling timer is created.
        await Vm.InitializeAsync();

        _inboxTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // The timed poll passes true, while the Check replies button passes false.
        _inboxTimer.Tick += async (_, _) => await Vm.SyncInboxAsync(true);
        _inboxTimer.Start();
    }

    private async void BtnCheckReplies_Click(object sender, RoutedEventArgs e) => await Vm.SyncInboxAsync(false);

    private void BtnOpenConversation_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button sits in a conversation row, so its DataContext is that row. A click
        // from anything else is ignored.
        if (sender is FrameworkElement { DataContext: Core.Models.ConversationSummary row })
        {
            // The conversation is loaded into the view-model before the dialog binds to it.
            // ShowDialog blocks until the dialog closes, and the dialog's Closed handler calls
            // CloseConversation.
            Vm.OpenConversation(row.Number);
            var window = new ConversationWindow { DataContext = DataContext, Owner = this };
            window.ShowDialog();
        }
    }

    /// <summary>
    /// Index 0 is the SMS tab and 1 is the Xero tab. SettingsWindow ignores an index outside its
    /// tab range.
    /// </summary>
    private void MenuSmsSettings_Click(object sender, RoutedEventArgs e) => OpenSettings(tabIndex: 0);

    private void MenuXeroSettings_Click(object sender, RoutedEventArgs e) => OpenSettings(tabIndex: 1);

    private void OpenSettings(int tabIndex)
    {
        var window = new SettingsWindow(tabIndex) { DataContext = DataContext, Owner = this };
        window.ShowDialog();
    }

    private void MenuHowItWorks_Click(object sender, RoutedEventArgs e) => OpenAbout(showGuide: true);

    private void MenuAbout_Click(object sender, RoutedEventArgs e) => OpenAbout(showGuide: false);

    private void OpenAbout(bool showGuide)
    {
        var window = new AboutWindow(showGuide) { DataContext = DataContext, Owner = this };
        window.ShowDialog();
    }

    private void MenuVisitSite_Click(object sender, RoutedEventArgs e) => OpenUrl("https://dravonor.example");

    private async void BtnSendTest_Click(object sender, RoutedEventArgs e) => await Vm.SendTestAsync();

    private async void BtnPreview_Click(object sender, RoutedEventArgs e) => await Vm.PreviewCampaignAsync();

    private async void BtnRunCampaign_Click(object sender, RoutedEventArgs e)
    {
        // Only the exact string "live" gets the real-send warning. Every other state, such as
        // "dryrun", gets the dry-run wording.
        var message = Vm.SmsState == "live"
            ? "Send this SMS to every matched customer?"
            : "Run this campaign? SMS is in dry-run mode, so nothing will actually be delivered.";

        if (!Confirm(message)) return;
        await Vm.RunCampaignAsync();
    }

    private async void BtnRefreshHistory_Click(object sender, RoutedEventArgs e) => await Vm.RefreshHistoryAsync();

    private async void StatusFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The type check skips the refresh while DataContext is not yet a MainViewModel, because
        // the Vm cast would throw then.
        if (DataContext is MainViewModel) await Vm.RefreshHistoryAsync();
    }

    private async void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export all data",
            FileName = Vm.DefaultExportFileName,
            DefaultExt = ".xlsx",
            Filter = "Excel workbook (*.xlsx)|*.xlsx"
        };

        // ShowDialog returns bool?, so only an explicit true, meaning Save was chosen, starts the
        // export.
        if (dialog.ShowDialog(this) == true)
            await Vm.ExportAsync(dialog.FileName);
    }

    private async void BtnSyncOptOuts_Click(object sender, RoutedEventArgs e) => await Vm.SyncOptOutsAsync();

    private async void BtnAddOptOut_Click(object sender, RoutedEventArgs e) => await Vm.AddOptOutAsync();

    private async void BtnRemoveOptOut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Core.Models.OptOut row })
        {
            // The prompt names the number because removing it lets that number be messaged again.
            if (!Confirm($"Remove {row.Number} from the opt-out list? They may receive messages again.")) return;
            await Vm.RemoveOptOutAsync(row);
        }
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    // Licensing actions.
    private async void BtnCheckLicence_Click(object sender, RoutedEventArgs e) => await Vm.CheckLicenceNowAsync();

    private async void BtnActivateLicence_Click(object sender, RoutedEventArgs e) => await Vm.ActivateLicenceAsync();

    private async void BtnRequestLicence_Click(object sender, RoutedEventArgs e)
    {
        // A null input becomes empty, and trimming makes whitespace-only input count as empty too.
        var workshop = (Vm.WorkshopNameInput ?? "").Trim();
        var email = (Vm.BillingEmail ?? "").Trim();

        // The email is checked before any confirmation, so with no email nothing is asked or sent.
        if (email.Length == 0)
        {
            MessageBox.Show("Enter a billing email first — that's where the Xero invoice is sent.",
                "RenriRia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // An empty name falls back to the same default literal that the warning below checks. The
        // prompt then shows the name that would be billed, for example "My Company".
        var billTo = workshop.Length == 0 ? "My Company" : workshop;

        // The bill-to name defaults to the app's factory value. Warn before invoicing
        // under that name.
        var defaultNameWarning = workshop.Length == 0 || workshop.Equals("My Company", StringComparison.OrdinalIgnoreCase)
            ? "\n\n⚠  Your Entity Name is still \"" + billTo + "\" — that becomes the invoice's billing name. " +
              "Consider setting your real business name in Settings ▸ SMS & sending first."
            : "";

        // The 37-day term appears only in this prompt text. Nothing here enforces it.
        if (!Confirm($"Request a licence now?\n\n" +
                     $"This creates a Xero invoice ({Vm.LicensePriceText}), billed to \"{billTo}\", " +
                     $"and emails it to {email}.\n\n" +
                     $"Your licence activates immediately and stays active for 37 days " +
                     $"(a 30-day period plus a 7-day grace). " +
                     $"If the invoice isn't paid by then, the app switches to read-only — " +
                     $"you keep view, export and settings access.{defaultNameWarning}" +
                     "\n\nContinue?")) return;

        // RequestLicenceAsync gets nothing passed in; the trimmed locals above only feed the
        // prompt.
        await Vm.RequestLicenceAsync();
    }

    private void BtnOpenInvoice_Click(object sender, RoutedEventArgs e)
    {
        var url = Vm.LicenseInvoiceUrl;
        // A null, empty or whitespace invoice URL makes the click do nothing.
        if (string.IsNullOrWhiteSpace(url)) return;
        OpenUrl(url);
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the OS open the URL with its registered handler instead of treating
        // it as a program to run.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser available */ }
    }

    private static bool Confirm(string message)
        => MessageBox.Show(message, "RenriRia", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
