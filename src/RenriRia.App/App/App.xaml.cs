using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using RenriRia.App.ViewModels;
using RenriRia.Core;

namespace RenriRia.App;

public partial class App : Application
{
    private bool _selfCheck;
    private SelfCheckBindingListener? _bindingListener;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Any stray error after this point becomes a friendly message instead of a silent crash.
        DispatcherUnhandledException += OnUnhandledException;
        // Exceptions from other threads cannot be marked handled here, so they are only logged
        // before the process ends.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash(args.ExceptionObject as Exception);

        _selfCheck = e.Args.Contains("--selfcheck");

        AppServices services;
        try
        {
            // Self-checks never touch the real database.
            var dbPath = _selfCheck
                ? Path.Combine(Path.GetTempPath(), "dravonor-selfcheck", Guid.NewGuid().ToString("N") + ".db")
                : AppServices.DefaultDbPath();
            services = new AppServices(dbPath);
        }
        catch (Exception ex)
        {
            Fail("Could not open the local database:\n\n" + ex.Message);
            // Fail has already begun shutdown, so no window is built.
            return;
        }

        var window = new MainWindow { DataContext = new MainViewModel(services) };

        if (_selfCheck)
        {
            // Catch data-binding errors while the window builds, then let it run.
            _bindingListener = new SelfCheckBindingListener();
            // Refresh makes WPF trace binding errors even when no debugger is attached.
            PresentationTraceSources.Refresh();
            PresentationTraceSources.DataBindingSource.Listeners.Add(_bindingListener);
            // Warning level also passes the Error-level messages that binding failures produce.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;

            // Park the window off-screen so a self-check run never flashes on the desktop.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -4000;
            window.Top = -4000;
            window.ShowInTaskbar = false;

            window.Loaded += (_, _) =>
            {
                // Also open the secondary windows against the same view-model, so their
                // bindings are part of what the self-check verifies.
                OpenSelfCheckDialogs(window);

                // ApplicationIdle runs after pending layout and binding work, so late binding
                // errors are counted before the verdict.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(FinishSelfCheck));
            };
        }

        window.Show();
    }

    // Opens the settings / about / conversation dialogs off-screen, owned by the main window
    // and sharing its view-model.
    private static void OpenSelfCheckDialogs(Window owner)
    {
        // The about window opens scrolled to the guide, so those bindings are realised too.
        foreach (var dialog in new Window[] { new SettingsWindow(0), new AboutWindow(showGuide: true), new ConversationWindow() })
        {
            dialog.DataContext = owner.DataContext;
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;
            dialog.Left = -4000;
            dialog.Top = -4000;
            dialog.ShowInTaskbar = false;
            dialog.Show();
        }
    }

    /// <summary>
    /// Exit codes: 0 passed, 1 interactive startup failure, 2 self-check startup failure or
    /// exception, 3 binding errors.
    /// </summary>
    private void FinishSelfCheck()
    {
        if (_bindingListener is { Errors.Count: > 0 })
        {
            Console.Error.WriteLine("SELF-CHECK FAILED — WPF binding errors:");
            foreach (var error in _bindingListener.Errors) Console.Error.WriteLine("  " + error);
            Shutdown(3);
            return;
        }

        Console.Out.WriteLine("SELF-CHECK OK — window loaded, no binding errors.");
        Shutdown(0);
    }

    private void Fail(string message)
    {
        if (_selfCheck)
        {
            Console.Error.WriteLine("SELF-CHECK FAILED: " + message);
            Shutdown(2);
            return;
        }

        MessageBox.Show(message, "RenriRia", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(1);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogCrash(e.Exception);
        if (_selfCheck)
        {
            Console.Error.WriteLine("SELF-CHECK FAILED (exception): " + e.Exception);
            // Marked handled so the run ends with exit code 2 instead of a crash.
            e.Handled = true;
            Shutdown(2);
            return;
        }

        MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message, "RenriRia",
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Handled keeps the app running after the user dismisses the message.
        e.Handled = true;
    }

    // Last-resort crash log so failures can be diagnosed after the fact.
    private static void LogCrash(Exception? ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriRia");
            Directory.CreateDirectory(dir);
            // ex is null when the thrown object was not an Exception; each entry ends with a blank
            // line.
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex?.ToString() ?? "Unknown error (non-Exception)."}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { /* logging must never crash the app */ }
    }
}

// Captures WPF data-binding errors during a self-check so a binding regression fails the run.
internal sealed class SelfCheckBindingListener : TraceListener
{
    public List<string> Errors { get; } = new();
    private readonly System.Text.StringBuilder _buffer = new();

    /// <summary>
    /// WPF may emit one message across several Write calls, so text is buffered until WriteLine
    /// completes the line.
    /// </summary>
    public override void Write(string? message) => _buffer.Append(message);

    public override void WriteLine(string? message)
    {
        _buffer.Append(message);
        var line = _buffer.ToString();
        _buffer.Clear();
        // Only lines with this exact, case-sensitive marker count as failures.
        if (line.Contains("System.Windows.Data Error", StringComparison.Ordinal))
            Errors.Add(line.Trim());
    }
}
