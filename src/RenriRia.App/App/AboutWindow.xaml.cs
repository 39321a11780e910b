/*
 * Shows the about and guide window. When it is opened with showGuide, it scrolls the guide section
 * into view after loading. Its hyperlinks open through the shell in the default handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using RenriRia.App.ViewModels;

namespace RenriRia.App;

public partial class AboutWindow : Window
{
    private readonly bool _showGuide;

    public AboutWindow(bool showGuide = false)
    {
        InitializeComponent();
        _showGuide = showGuide;
        // This runs in Loaded rather than in the constructor so the guide element is laid out
        // before BringIntoView is asked to scroll to it.
        Loaded += (_, _) => { if (_showGuide) GuideStart.BringIntoView(); };
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { /* no browser available */ }
        e.Handled = true;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
