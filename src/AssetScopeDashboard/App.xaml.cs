/*
 * Installs handlers for unhandled exceptions on the UI dispatcher and on the AppDomain, and sends
 * both to one routine that writes the exception to crash.log under local application data and
 * shows an error box. At startup, ProManager.LoadFromDisk runs before the base startup logic.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;

namespace AssetScopeDashboard
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Called before base.OnStartup, which raises the Startup event, so whatever it loads
            // is in place before any Startup handler runs.
            ProManager.LoadFromDisk();
            base.OnStartup(e);
        }
        public App()
        {
            // Catch UI-thread exceptions
            DispatcherUnhandledException += (s, e) =>
            {
                HandleFatal(e.Exception);
                // Marking the exception handled keeps the dispatcher loop running, so the app
                // continues after the crash dialog instead of shutting down.
                e.Handled = true;
            };

            // Catch non-UI thread exceptions
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject is typed as object; a thrown value that is not an Exception gets
                // a placeholder exception so the log and dialog still have something to show.
                var ex = e.ExceptionObject as Exception;
                if (ex != null) HandleFatal(ex);
                else HandleFatal(new Exception("Unknown fatal exception"));
            };
        }

        private static void HandleFatal(Exception ex)
        {
            // If creating the folder or writing the log throws, the catch still shows the full
            // exception text, just without a log file.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AssetScope");
                Directory.CreateDirectory(dir);

                var logPath = Path.Combine(dir, "crash.log");
                // WriteAllText overwrites, so crash.log only ever holds the most recent exception.
                File.WriteAllText(logPath, ex.ToString());

                MessageBox.Show(
                    $"AssetScope crashed:\n\n{ex.Message}\n\nA full log was written to:\n{logPath}",
                    "AssetScope Crash",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            catch
            {
                MessageBox.Show(ex.ToString(), "AssetScope Crash", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
