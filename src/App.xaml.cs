using System.Windows;
using System.Windows.Threading;
using ObviRo.Helpers;
using ObviRo.Models;

namespace ObviRo;

public partial class App : Application
{
    /// <summary>Set by a `--minimized` or `/minimized` command-line flag.</summary>
    public static bool StartMinimized { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Without handlers a crash anywhere just kills the app silently — catch and
        // surface it so the user can report, instead of the window vanishing without a trace.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        // Handlers are attached before the base call, so failures raised while the startup window
        // is created are also reported.
        base.OnStartup(e);

        foreach (var arg in e.Args)
        {
            if (arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase)
             || arg.Equals("/minimized", StringComparison.OrdinalIgnoreCase))
                StartMinimized = true;
        }

        // Auto-host mode: with fixed credentials, don't shut down when the main window closes.
        // Only an explicit shutdown ends the app.
        var s = AppSettings.Load();
        // Both settings must be on; auto-hosting without fixed credentials still closes with the
        // main window.
        if (s.AutoStartHosting && s.UseFixedCredentials)
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Report("UI-thread", e.Exception);
        e.Handled = true; // keep the app running
    }

    private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // A domain-level exception cannot be marked handled, so the process may still end after
        // this report.
        Report("achtergrond", e.ExceptionObject as Exception);
    }

    private static void Report(string where, Exception? ex)
    {
        var text = ex?.ToString() ?? "onbekende fout";
        DebugLog.Error("Crash", $"Onafgevangen fout ({where})", ex);
        // The message box may itself throw, for example off the UI thread or during teardown.
        try
        {
            // The text is capped at 2000 characters so a deep stack trace still fits in a readable
            // message box; the full text has already gone to the log above.
            MessageBox.Show(text.Length > 2000 ? text[..2000] : text,
                $"ObviRo — onverwachte fout ({where})", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { /* nothing more we can do */ }
    }
}
