/*
 * Application startup first wires up logging, handlers for unhandled exceptions, shutdown flushing
 * and the allowed TLS versions, then starts a background clean-up of temp setup files. In service
 * mode it builds a hidden MainWindow that runs the integration core, polling until it can take
 * core ownership. Otherwise it prepares the ConfigVault, makes sure the admin credential exists
 * and requires a successful admin login. After that it shows the main window, or first a setup
 * window when the license or database configuration is missing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using alvatix.Config;

namespace alvatix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Logging comes first so that the handlers registered below can write to it.
            SecurityHelper.InitializeLogging();

            DispatcherUnhandledException += (s, args) =>
            {
                Serilog.Log.Fatal(args.Exception, "Yakalanmamış arayüz hatası");
                if (!Program.IsServiceMode)
                    MessageBox.Show("Kritik Arayüz Hatası: " + args.Exception.Message + "\n\nDetay: " + args.Exception.InnerException?.Message,
                                    "Uygulama Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the dispatcher and the app running instead
                // of crashing.
                args.Handled = true;
            };

            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject is not always an Exception, so ex may be null. This handler only
                // logs and cannot stop termination.
                var ex = args.ExceptionObject as Exception;
                Serilog.Log.Fatal(ex, "Yakalanmamış sistem hatası (IsTerminating={IsTerminating})", args.IsTerminating);
                if (!Program.IsServiceMode)
                    MessageBox.Show("Kritik Sistem Hatası: " + ex?.Message + "\n\nUygulama Kapanacak.",
                                    "Kritik Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            Exit += (s, args) =>
            {
                // Stop the audit log before the logger is flushed.
                Serilog.Log.Information("Uygulama kapanıyor (ExitCode={ExitCode})", args.ApplicationExitCode);
                alvatix.Audit.AuditLog.Stop();
                // Once the logger is closed, later log calls are not written, so it is closed
                // last.
                Serilog.Log.CloseAndFlush();
            };

            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // Service mode runs without a window.
            base.OnStartup(e);
            // Fire-and-forget: the task catches its own exceptions, so nothing is observed here.
            _ = CleanupDownloadedSetupsAsync();
            if (Program.IsServiceMode)
            {
                StartAsService();
                return;
            }

            StartAsDesktop();
        }

        /// <summary>
        /// Deletes leftover downloaded setup files (alvatix_setup_*.exe in %TEMP%) after a short delay.
        /// </summary>
        private static async Task CleanupDownloadedSetupsAsync()
        {
            try
            {
                // The 15-second delay keeps the clean-up off the startup path.
                await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                var tempDir = System.IO.Path.GetTempPath();
                foreach (var file in Directory.GetFiles(tempDir, "alvatix_setup_*.exe"))
                {
                    // Each file is deleted separately, so one locked file does not stop the others
                    // from being removed.
                    try { File.Delete(file); }
                    catch { /* in use; retried on the next start */ }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[Güncelleme] Artık setup temizliği atlandı");
            }
        }

        /// <summary>
        /// In service mode this process runs the integration core without a UI. If it cannot take
        /// core ownership yet, it retries every 3 seconds until it can.
        /// </summary>
        private void StartAsService()
        {
            // No window is ever shown in service mode, so the process runs until Shutdown is
            // called explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new MainWindow();
            if (window.OwnsCore)
            {
                Serilog.Log.Information("[Servis] Entegrasyon çekirdeği çalışıyor (arayüz yok)");
                return;
            }

            Serilog.Log.Warning("[Servis] Çekirdek beklemede — yapılandırma ya da kurulumun bitmesi bekleniyor");
            // DispatcherTimer ticks on the UI thread, where the window lives. It retries without
            // limit until TryBecomeCoreOwner returns true.
            var poll = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            poll.Tick += (_, __) =>
            {
                if (window.TryBecomeCoreOwner())
                    poll.Stop();
            };
            poll.Start();
        }

        private void StartAsDesktop()
        {
            // Explicit shutdown keeps the app alive when the login dialog closes before any main
            // window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            AppPaths.MigrateLegacyConfigIfNeeded();

            // Initialize the ConfigVault before the admin check.
            ConfigVault.Initialize();

            // On first run this stores a credential with an empty password, so the login below
            // always has one to check.
            AdminAuth.EnsureDefaultAdmin();

            var login = new AdminLoginWindow();
            // ShowDialog returns bool?, and only true counts. Closing the dialog any other way
            // shuts the app down.
            bool ok = login.ShowDialog() == true;
            if (!ok)
            {
                Shutdown();
                return;
            }

            var main = new MainWindow();
            MainWindow = main;
            // In explicit shutdown mode, closing the main window has to end the app here.
            main.Closed += (_, __) => Shutdown();

            if (IsConfigured())
            {
                main.Visibility = Visibility.Visible;
                main.Show();
                main.Activate();
                main.WindowState = WindowState.Normal;
            }
            else
            {
                // The main window waits hidden and is shown when setup closes, whether or not
                // setup finished.
                main.Visibility = Visibility.Hidden;

                var setup = new SetupWindow();
                setup.Closed += (s, args) =>
                {
                    if (main != null)
                    {
                        main.Show();
                        main.Visibility = Visibility.Visible;
                        main.Activate();
                        main.WindowState = WindowState.Normal;
                    }
                };
                setup.Show();
            }
        }

        /// <summary>
        /// Both vault files must exist. If either is missing, setup runs.
        /// </summary>
        private static bool IsConfigured() =>
            ConfigVault.Exists("license.key") && ConfigVault.Exists("db_config.json");
    }
}
