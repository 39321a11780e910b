/*
 * Dialog for the open conversation, working on the main window's view-model: Send calls
 * SendReplyAsync, and closing the window tells the view-model to drop the conversation.
 */
using System.Windows;
using RenriRia.App.ViewModels;

namespace RenriRia.App;

public partial class ConversationWindow : Window
{
    public ConversationWindow()
    {
        InitializeComponent();

        // Drop the open conversation from memory once the window closes.
        Closed += (_, _) => (DataContext as MainViewModel)?.CloseConversation();
    }

    private MainViewModel Vm => (MainViewModel)DataContext;

    private async void BtnSendReply_Click(object sender, RoutedEventArgs e) => await Vm.SendReplyAsync();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
