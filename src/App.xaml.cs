/*
 * Runs the client as a single tray instance per Windows user. The first process takes a named
 * mutex lease and creates a named auto-reset event. A later launch sets that event so the first
 * process shows its window, and then the later launch exits. A thread-pool wait on the event hands
 * each signal to the UI dispatcher. Exiting from the tray awaits the window's preparation before
 * shutdown, and OnExit releases the wait, event, lease and tray icon.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace QuareVex.Windows;

public partial class App : System.Windows.Application
{
    private NotifyIcon? _tray;
    private MainWindow? _window;
    private InstanceLease? _instance;
    private EventWaitHandle? _showSignal;
    private RegisteredWaitHandle? _showWait;
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Appending the user's SID gives each Windows user their own instance, and the Local\
        // prefix scopes the names to the current session.
        var instanceName = "Local\\QuareVex.Windows." + System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
        try
        {
            _instance = InstanceLease.TryAcquire(instanceName);
        }
        catch (UnauthorizedAccessException)
        {
            ShowAlreadyRunning();
            Shutdown();
            return;
        }
        if (_instance == null)
        {
            try
            {
                // Wakes the first instance. If the event cannot be opened, for instance because
                // that instance has not created it yet, the user gets the message instead.
                using var existing = EventWaitHandle.OpenExisting(instanceName + ".Show");
                existing.Set();
            }
            catch
            {
                ShowAlreadyRunning();
            }
            Shutdown();
            return;
        }
        // Auto-reset means each Set releases the registered wait exactly once.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + ".Show");
        // Passing false for execute-once keeps the wait registered for repeated launches. The
        // callback runs on a pool thread, hence the dispatcher hop.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) =>
        {
            Dispatcher.BeginInvoke(new Action(ShowWindow));
        }, null, Timeout.Infinite, false);
        _window = new MainWindow();
        _window.Show();
        _tray = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Text = "QuareVex",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        _tray.ContextMenuStrip.Items.Add("Открыть QuareVex", null, (_, _) => ShowWindow());
        _tray.ContextMenuStrip.Items.Add("Выход", null, (_, _) => ExitApplication());
        _tray.DoubleClick += (_, _) => ShowWindow();

        // The second argument must be a GUID in 32-hex-digit "N" form, so it can only name a
        // single folder under updates. The ready marker is written only when that folder already
        // exists.
        if (e.Args.Length == 2
            && e.Args[0] == "--update-ready"
            && Guid.TryParseExact(e.Args[1], "N", out _))
        {
            var updateDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuareVex",
                "updates",
                e.Args[1]);
            if (System.IO.Directory.Exists(updateDirectory))
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(updateDirectory, "ready"), "ready");
            }
        }
    }

    private static void ShowAlreadyRunning()
    {
        System.Windows.MessageBox.Show(
            "QuareVex уже запущен. Откройте его значком в трее рядом с часами.",
            "QuareVex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShowWindow()
    {
        if (_window == null) return;
        _window.Show();
        // Restores the window if it was minimized before bringing it to the front.
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private async void ExitApplication()
    {
        // The flag stops a second tray click from starting another exit while the first is
        // awaiting. The finally block clears it so a failed preparation can be retried.
        if (_exiting) return;
        _exiting = true;
        try
        {
            if (_window != null) await _window.PrepareForUpdateAsync();
            Shutdown();
        }
        catch (Exception error)
        {
            // A failure in the window's preparation is shown to the user and the application keeps
            // running.
            System.Windows.MessageBox.Show(error.Message, "QuareVex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _exiting = false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is unregistered before its event handle is disposed. The lease's ReleaseMutex
        // needs the thread that acquired it, which is the UI thread from OnStartup.
        _showWait?.Unregister(null);
        _showSignal?.Dispose();
        _instance?.Dispose();
        _tray?.Dispose();
        base.OnExit(e);
    }
}
