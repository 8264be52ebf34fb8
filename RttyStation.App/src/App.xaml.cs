/*
 * Runs the startup sequence: a global handler turns unhandled UI-thread exceptions into error
 * boxes, the app optionally waits for an earlier process to exit, then it loads the configuration,
 * applies theme and language, and ensures station data is complete before the main window appears.
 * The configuration is saved only when installer data or the setup dialog changed it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using RttyStation.Core.Config;
using RttyStation.Core.Localization;

namespace RttyStation.App
{
    /// <summary>Applicazione: tema, lingua, primo avvio del tecnico e scritture,
    /// quindi la finestra principale.</summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += (_, args) =>
            {
                MessageBox.Show(args.Exception.Message, Strings.T("ErrorCaption"),
                                MessageBoxButton.OK, MessageBoxImage.Error);
                // Handled keeps the application running after the error box instead of letting the
                // exception terminate it.
                args.Handled = true;
            };

            // With "--wait-pid N" the app waits up to 15 seconds for process N to end before
            // reading the configuration; a missing or non-numeric value is ignored, and an unknown
            // pid throws inside the try and is swallowed.
            int waitIndex = Array.IndexOf(e.Args, "--wait-pid");
            if (waitIndex >= 0 && waitIndex + 1 < e.Args.Length
                               && int.TryParse(e.Args[waitIndex + 1], out int pid))
            {
                try { Process.GetProcessById(pid).WaitForExit(15000); } catch { }
            }

            AppConfig config = AppConfig.Load();
            ThemeManager.Apply(config.DarkTheme);
            LanguageManager.Apply(Strings.Resolve(config.Language));

            bool changed = StationInfo.ApplyFromInstaller(config);
            if (!StationInfo.IsComplete(config))
            {
                // With the setup dialog as the only window, the default mode would shut the
                // application down when it closes; OnExplicitShutdown keeps it alive until the
                // main window can open.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                bool ok = new StationSetupWindow(config).ShowDialog() == true;
                if (!ok)
                {
                    // Declining setup ends the application without saving and without calling
                    // base.OnStartup.
                    Shutdown();
                    return;
                }
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                changed = true;
            }

            if (changed)
            {
                try { config.Save(); }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Strings.T("ErrorCaption"),
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            base.OnStartup(e);
        }
    }
}
