/*
 * Settings dialog with SMS and Xero tabs, bound to the main window's view-model. The caller
 * chooses the starting tab. On load it clears both settings status messages. Each save, connect or
 * disconnect button awaits the matching view-model call.
 */
using System.Windows;
using System.Windows.Controls;
using RenriRia.App.ViewModels;

namespace RenriRia.App;

public partial class SettingsWindow : Window
{
    public SettingsWindow(int tabIndex = 0)
    {
        InitializeComponent();

        // An out-of-range index is ignored, so the tab selected in XAML stays selected.
        if (tabIndex >= 0 && tabIndex < SettingsTabs.Items.Count)
            SettingsTabs.SelectedIndex = tabIndex;

        // Settings status messages are transient — clear any stale text on open.
        Loaded += (_, _) =>
        {
            // This is done in Loaded rather than in the constructor because the caller sets
            // DataContext only after construction.
            if (DataContext is MainViewModel vm)
            {
                vm.SmsSettingsMessage = "";
                vm.XeroMessage = "";
            }
        };
    }

    private MainViewModel Vm => (MainViewModel)DataContext;

    // ---------- SMS & sending ----------
    private async void BtnSaveSmsKeys_Click(object sender, RoutedEventArgs e)
    {
        // The secret is read straight from the password box and passed to the view-model. The box
        // is cleared only after the save has finished.
        await Vm.SaveSmsKeysAsync(PwdSmsSecret.Password);
        PwdSmsSecret.Clear();
    }

    private async void BtnClearSmsKeys_Click(object sender, RoutedEventArgs e)
    {
        // If the user cancels, neither the stored keys nor the typed secret are touched.
        if (!Confirm("Remove the stored Mobile Message keys and disable live sending?")) return;
        await Vm.ClearSmsKeysAsync();
        PwdSmsSecret.Clear();
    }

    private async void BtnSaveBehaviour_Click(object sender, RoutedEventArgs e) => await Vm.SaveSmsBehaviourAsync();

    // ---------- Xero ----------
    private async void BtnSaveXero_Click(object sender, RoutedEventArgs e) => await Vm.SaveXeroClientIdAsync();

    private async void BtnConnectXero_Click(object sender, RoutedEventArgs e) => await Vm.ConnectXeroAsync();

    private async void BtnDisconnectXero_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation guards a disconnect that needs a fresh login to undo.
        if (!Confirm("Disconnect from Xero? You'll need to log in again to reconnect.")) return;
        await Vm.DisconnectXeroAsync();
    }

    // ---------- shared ----------
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private static bool Confirm(string message)
        => MessageBox.Show(message, "RenriRia", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
