/*
 * Sets up and tears down the WPF application around the main window flow. The constructor routes
 * three kinds of uncaught exceptions to LogCrash, which writes a crash file and shows an error
 * dialog. OnStartup runs in a fixed order: it registers shared value converters as application
 * resources, writes a per-user file association for .dukabak files, starts the background
 * services, then opens the splash window. OnExit sets IsShuttingDown first so that late exceptions
 * are silenced. It then stops the network services, flushes cloud sync, optionally runs backups,
 * and closes the SQLite database last, each step in its own try so one failure does not block the
 * rest.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Win32;

namespace BelviTec
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Set to true at the very start of OnExit. LogCrash checks it, so exceptions raised while
        /// services and the database are closing are dropped without writing a log or showing a
        /// dialog.
        /// </summary>
        public static bool IsShuttingDown { get; set; }

        /// <summary>
        /// The handlers are attached in the constructor, before OnStartup runs, so that failures
        /// during startup itself are also caught.
        /// </summary>
        public App()
        {
            // Gérer les erreurs non capturées
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Covers exceptions thrown on the UI thread; the handler below marks them handled.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            // Covers exceptions from tasks whose faults were never observed; these surface later,
            // when the runtime finalizes the task.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// Builds each converter once and stores it in Application.Resources, so every window that
        /// looks up one of these keys shares the same instance.
        /// </summary>
        private void RegisterGlobalConverters()
        {
            try
            {
                var boolToVis = new System.Windows.Controls.BooleanToVisibilityConverter();
                var nullToVis = new Converters.NullToVisibilityConverter();
                var invertToVis = new Converters.InvertBooleanToVisibilityConverter();
                var boolToOpacity = new Converters.BoolToOpacityConverter();
                var roleToBrush = new Converters.RoleToBrushConverter();
                var stringToFirstLetter = new Converters.StringToFirstLetterConverter();
                var imagePathToThumb = new Converters.ImagePathToThumbnailConverter();
                var percentToWidth = new Converters.PercentageToWidthConverter();
                var colorConverter = new Converters.StringToBrushConverter();
                
                // This must run before any window is built, because XAML looking up these keys
                // resolves them when the window loads.
                Resources["BoolToVis"] = boolToVis;
                Resources["NullToVis"] = nullToVis;
                Resources["NullToVisibilityConverter"] = nullToVis; // Key used in some XAML
                Resources["InvertBoolToVis"] = invertToVis;
                Resources["BoolToOpacity"] = boolToOpacity;
                Resources["RoleToBrush"] = roleToBrush;
                Resources["StringToFirstLetter"] = stringToFirstLetter;
                Resources["ImageConverter"] = imagePathToThumb;
                Resources["PercentageToWidthConverter"] = percentToWidth;
                Resources["ColorConverter"] = colorConverter;
                Resources["StringToBrushConverter"] = colorConverter; // Unify both keys
            }
            catch (Exception ex) { LogCrash(ex); }
        }

        /// <summary>
        /// ExceptionObject is typed as object, so the cast can yield null, and LogCrash then
        /// returns at once. This event only records the exception; it cannot keep the process
        /// alive.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogCrash(e.ExceptionObject as Exception);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash(e.Exception);
            // Marking the exception handled keeps the dispatcher running, so the app continues
            // after the dialog instead of terminating.
            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogCrash(e.Exception);
            // Marks the task exception as observed so the runtime does not escalate it further.
            e.SetObserved();
        }

        /// <summary>
        /// Writes to AppData\BelviTec\Logs\crash_log.txt, or under the executable's directory when
        /// no AppData path is returned. WriteAllText replaces the whole file, so only the most
        /// recent crash is kept. The empty catch ensures that a failure while logging never throws
        /// out of an exception handler.
        /// </summary>
        private void LogCrash(Exception? ex)
        {
            if (ex == null || IsShuttingDown) return;
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(appData))
                {
                    appData = AppDomain.CurrentDomain.BaseDirectory;
                }
                string logDir = Path.Combine(appData, "BelviTec", "Logs");
                Directory.CreateDirectory(logDir);
                string path = Path.Combine(logDir, "crash_log.txt");
                File.WriteAllText(path, $"[{DateTime.Now}] CRASH FATAL :\n{ex}\n\n");
                // The dialog shows only ex.Message; the full exception text, including the stack
                // trace, goes to the file.
                MessageBox.Show("ERREUR CRITIQUE DE LANCEMENT :\n\n" + ex.Message + "\n\nUn fichier log détaillé a été généré ici :\n" + path, "BelviTec - Crash Fatal", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }

        /// <summary>
        /// Native shell call, used only after RegisterFileExtension has written at least one
        /// registry value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

        /// <summary>
        /// Registers .dukabak under HKCU\Software\Classes, which is per-user and needs no
        /// elevation. The extension key points to the ProgId, and the ProgId key carries the
        /// description, the icon and the open command. Any exception is swallowed, so a registry
        /// failure never blocks startup.
        /// </summary>
        private void RegisterFileExtension()
        {
            try
            {
                string extension = ".dukabak";
                string progId = "BelviTec.BackupFile";
                string description = "Sauvegarde BelviTec";
                string? exePath = Environment.ProcessPath;

                // ProcessPath can be null or empty, and without an executable path there is no
                // icon or command to register, so nothing is written.
                if (string.IsNullOrEmpty(exePath)) return;

                bool changed = false;
                using (var extKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}"))
                {
                    // Each default ("") value is compared before writing. A repeat launch from the
                    // same path therefore writes nothing and leaves changed false.
                    if ((extKey.GetValue("") as string) != progId)
                    {
                        extKey.SetValue("", progId);
                        changed = true;
                    }
                }

                using (var progIdKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
                {
                    if ((progIdKey.GetValue("") as string) != description)
                    {
                        progIdKey.SetValue("", description);
                        changed = true;
                    }

                    using (var iconKey = progIdKey.CreateSubKey("DefaultIcon"))
                    {
                        // ",0" selects the first icon resource embedded in the executable.
                        string iconVal = $"\"{exePath}\",0";
                        if ((iconKey.GetValue("") as string) != iconVal)
                        {
                            iconKey.SetValue("", iconVal);
                            changed = true;
                        }
                    }

                    using (var cmdKey = progIdKey.CreateSubKey(@"shell\open\command"))
                    {
                        // Both the executable path and %1, the opened file's path, are quoted so
                        // that paths containing spaces reach the app as a single argument.
                        string cmdVal = $"\"{exePath}\" \"%1\"";
                        if ((cmdKey.GetValue("") as string) != cmdVal)
                        {
                            cmdKey.SetValue("", cmdVal);
                            changed = true;
                        }
                    }
                }

                // The shell is notified only when some value was actually written, so unchanged
                // launches skip the call.
                if (changed)
                {
                    SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch { }
        }

        /// <summary>
        /// The outer try covers the converter and registry steps and the splash window. Any
        /// exception there is logged and the app shuts down.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);
                RegisterGlobalConverters();
                RegisterFileExtension();
                // Start background services
                try
                {
                    // Settings load before the services start. An exception anywhere in this inner
                    // block skips the remaining services but is swallowed, so the splash window
                    // still opens.
                    Helpers.SettingsService.Load();
                    Networking.BelviTecServer.Instance.Start();
                    Networking.CloudSyncService.Instance.StartSyncLoop();
                    Networking.RemoteControlService.Instance.Start();
                }
                catch { }

                // Toujours commencer par l'écran de démarrage
                new Views.SplashScreenWindow().Show();
            }
            catch (Exception ex)
            {
                LogCrash(ex);
                Shutdown();
            }
        }

        /// <summary>
        /// Teardown runs in numbered steps, each guarded separately, so a failing step never
        /// prevents the database close at the end.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Set first so that exceptions raised by the teardown below are not logged or shown.
            IsShuttingDown = true;
            // 1. Stop background network server first to release the port immediately
            try { BelviTec.Networking.RemoteControlService.Instance.Stop(); } catch { }
            try { BelviTec.Networking.BelviTecServer.Instance.Stop(); } catch { }

            // 2. Stop cloud sync loop, flush pending queue & send offline heartbeat
            try
            {
                // The loop is stopped before the pending queue is flushed and the offline
                // heartbeat is sent. If any of the three throws, the remaining ones in this block
                // are skipped.
                BelviTec.Networking.CloudSyncService.Instance.StopSyncLoop();
                BelviTec.Networking.CloudSyncService.Instance.FlushPendingOnExit();
                BelviTec.Networking.CloudSyncService.Instance.SendOfflineHeartbeat(null);
            }
            catch { }

            // 3. Optional local + cloud auto-backup on close
            try
            {
                // This step uses BelviTec.Sync.CloudSyncService, which is a different class from
                // the Networking.CloudSyncService stopped above.
                if (BelviTec.Helpers.SettingsService.Current.AutoBackupOnClose)
                {
                    // a) Local .dukabak snapshot
                    BelviTec.Sync.CloudSyncService.CreateLocalAutoBackup();

                    // b) Cloud backup if data was modified.
                    // Use a short 5-second timeout so the app closes quickly.
                    if (BelviTec.Sync.CloudSyncService.IsDataDirty &&
                        !string.IsNullOrWhiteSpace(BelviTec.Helpers.SettingsService.Current.CloudTenantId))
                    {
                        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                        // The token cancels after 5 seconds, and Wait also returns after 5 seconds
                        // even if the task is unfinished. Exit therefore waits at most about that
                        // long for the upload.
                        System.Threading.Tasks.Task.Run(() => BelviTec.Sync.CloudSyncService.BackupToCloudAsync(false, cts.Token)).Wait(TimeSpan.FromSeconds(5));
                    }
                }
            }
            catch { }

            // 4. Flush and close SQLite connection
            try { DatabaseContext.Instance.CloseAndFlush(); } catch { }

            // The database was closed just before this, after the backup steps that may still read
            // it.
            base.OnExit(e);
        }
    }
}
