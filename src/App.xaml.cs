/*
 * Runs the WPF application's startup and shutdown. A named mutex allows one running copy; a second
 * copy restores and focuses the first copy's window, then exits. Startup installs error logging,
 * opens the database and initializes the services. It then shows the splash, license check,
 * optional first-run window and login as modal steps, and only then the main window; a refused
 * step shuts the application down. On exit, the backup and daily report run only if the database
 * opened, and the mutex is released.
 */
using System.Windows;
using System.Windows.Threading;

namespace QuaneZa;

public partial class App : Application
{
    /// <summary>
    /// Held in a static field for the whole process lifetime, so the named mutex exists for as long
    /// as this copy runs.
    /// </summary>
    private static System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// Only the copy that created the mutex owns it, so only that copy may call ReleaseMutex in
    /// OnExit.
    /// </summary>
    private static bool _ownsMutex;
    /// <summary>
    /// Set only after database initialization succeeds; OnExit checks it before running the backup
    /// and the report.
    /// </summary>
    private static bool _databaseReady;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    protected override void OnStartup(StartupEventArgs e)
    {
        // ── Одиночная копия приложения ──
        _singleInstanceMutex = new System.Threading.Mutex(
            true, @"CYRAREL.PRO.SingleInstance.{A3F2B1C0-4D5E-6F78-90AB-CDEF01234567}", out bool isNew);
        _ownsMutex = isNew;
        if (!isNew)
        {
            // Вторая копия — активируем существующее окно и выходим
            var current = System.Diagnostics.Process.GetCurrentProcess();
            // Looks for other processes with the same process name. It skips this process and any
            // process without a main window handle, and activates the first match.
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                if (proc.Id != current.Id && proc.MainWindowHandle != IntPtr.Zero)
                {
                    // The value 9 is SW_RESTORE, which un-minimizes the window before it is
                    // brought to the front.
                    ShowWindow(proc.MainWindowHandle, 9);
                    SetForegroundWindow(proc.MainWindowHandle);
                    break;
                }
            }
            Shutdown();
            return;
        }

        // Explicit shutdown keeps the application alive while the splash, license, first-run and
        // login dialogs open and close before the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
        DispatcherUnhandledException += (_, args) =>
        {
            Services.AppLog.Write("UI.Unhandled", args.Exception);
            // Marking the exception handled lets the program keep running after a UI-thread error.
            args.Handled = true;
            MessageBox.Show("Произошла непредвиденная ошибка. Работа программы продолжается.\n\n" + args.Exception.Message + "\n\nЛог: " + Services.AppLog.LogDirectory, "QUANEZA", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Services.AppLog.Write("Domain.Unhandled", args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) => Services.AppLog.Write("Task.Unobserved", args.Exception);
        try { Data.DatabaseService.Instance.Initialize(); _databaseReady = true; }
        catch (Exception ex)
        {
            Services.AppLog.Write("Database.Initialize", ex);
            MessageBox.Show(
                "QUANEZA could not open the database. Your data was not changed.\n\n" + ex.Message + "\n\nLog: " + Services.AppLog.LogDirectory,
                "QUANEZA",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // _databaseReady stays false here, so OnExit skips the backup and the report.
            Shutdown();
            return;
        }

        Services.LocalizationService.Initialize();
        Services.CurrencyService.Initialize();
        Services.ThemeService.Initialize();
        Services.SoundService.Initialize();
        Services.UserSessionService.Initialize();
        Services.LicenseGate.Initialize();

        base.OnStartup(e);

        // Глобальный звук клика для любой кнопки
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.ButtonBase),
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
            new System.Windows.RoutedEventHandler((_, _) => Services.SoundService.PlayClick()));

        new Views.SplashWindow().ShowDialog();

        if (!Services.LicenseGate.EnsureAtStartup())
        {
            Shutdown();
            return;
        }

        if (!Services.FirstRunService.Instance.IsCompleted)
        {
            var first = new Views.FirstRunWindow();
            if (!(first.ShowDialog() ?? false))
            {
                Shutdown();
                return;
            }
        }
        var login = new Views.LoginWindow();
        if (!(login.ShowDialog() ?? false)) { Shutdown(); return; }
        var window = new MainWindow();
        MainWindow = window;
        // Closing the main window now ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A second copy, or a start whose database did not open, leaves backup and report alone.
        if (_databaseReady)
        {
            try { Services.BackupService.Instance.CreateAutomaticBackupIfEnabled(); }
            catch (Exception ex) { Services.AppLog.Write("Backup.OnExit", ex); }
            // Blocks the exiting thread until the report send finishes; a failure is logged and
            // exit continues.
            try { Services.TelegramReportService.Instance.SendDailyReportAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { Services.AppLog.Write("Telegram.OnExit", ex); }
        }
        if (_ownsMutex) _singleInstanceMutex?.ReleaseMutex();
        // Dispose runs even when this copy never owned the mutex.
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
