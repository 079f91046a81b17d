using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Belbetec.Installer.Install;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.App.Gui;

/// <summary>
/// Fenster des Installers: links die Programme, rechts Details und Aktion. Der Ablauf im
/// Logic-Teil über <see cref="Session"/>; hier nur Oberfläche.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly Session _session;
    private readonly CancellationTokenSource _closing = new();
    private readonly Dictionary<string, Bitmap> _icons = [];
    private ProductOffer? _selectedOffer;
    /// <summary>Whether ShowOffer offered the Install button for the shown offer; SetBusy keeps to it.</summary>
    private bool _installOffered;
    private bool _busy;
    /// <summary>
    /// Start time in milliseconds since system start, independent of changes to the clock.
    /// </summary>
    private readonly long _startedAt = Environment.TickCount64;
    private SelfUpdateInfo? _newer;
    private bool _rechecking;
    private bool _switching;
    private bool _prompting;
    private bool _opening = true;
    private bool _removeArmed;

    public MainWindow()
    {
        InitializeComponent();
        _session = new Session();
        // Log messages can come from worker threads, so they are posted to the UI thread.
        _session.Log.Message += (level, text) => Dispatcher.UIThread.Post(() => AppendLog(level, text));

        Products.SelectionChanged += async (_, _) => await OnProductSelectedAsync();
        VersionBox.SelectionChanged += async (_, _) => await OnVersionSelectedAsync();
        InstallButton.Click += async (_, e) => await OnInstallAsync(e);
        RemoveButton.Click += async (_, _) => await OnRemoveAsync();
        UpdateButton.Click += async (_, _) => await OnSelfUpdateAsync();
        // The caret moves no view while the log is closed: opened, it shows the newest line.
        LogExpander.Expanded += (_, _) => Dispatcher.UIThread.Post(() => LogBox.ScrollToLine(LogBox.GetLineCount() - 1), DispatcherPriority.Loaded);
        VersionText.Text = "Version " + Versions.Current;
        // Der zweite Aufruf holt dieses Fenster nach vorn; ein Installer, der im Hintergrund
        // wartet, ist einer, bei dem nichts passiert.
        Program.ShowWindow = () => Dispatcher.UIThread.Post(() =>
        {
            BringToFront();
            _ = RecheckNewerAsync();
        });
        AppendLog(LogLevel.Info, "Protokolldatei: " + _session.Log.FilePath);

        Opened += async (_, _) =>
        {
            try
            {
                // Eine neuere Version zuerst: der lädt sich den eigenen Katalog selbst.
                if (await SwitchToNewerAsync())
                    return;
                // Order: refresh the setup state, record whether setup existed, set it up if
                // missing, then renew the task.
                await Task.Run(() => _session.RefreshSetupAsync(_closing.Token));
                bool firstSetup = !_session.Setup.IsSetUp;
                await Task.Run(() => _session.SetupIfMissingAsync(_closing.Token));
                await Task.Run(() => _session.Setup.RefreshWindowsTaskAsync(_closing.Token));
                await LoadCatalogAsync();
                if (firstSetup && _session.Setup.IsSetUp)
                    StatusText.Text = "Der belbetec Installer ist jetzt im Startmenü und in der Suche und hält die Programme täglich aktuell."
                        + " " + StatusText.Text;
            }
            finally
            {
                // Even after a failure or a switch, later rechecks are allowed again.
                _opening = false;
            }
        };
        Closing += (_, e) =>
        {
            // While busy, closing is refused so an installation or switch is not cut off midway.
            if (_busy)
            {
                e.Cancel = true;
                StatusText.Text = _switching
                    ? "Bitte warten, die neue Version des belbetec Installers wird geladen."
                    : "Bitte warten, bis die Installation fertig ist.";
                return;
            }
            Program.ShowWindow = null;
            // Cancel before Dispose, so running tasks are told to stop before the session is
            // released.
            _closing.Cancel();
            _session.Dispose();
        };
    }

    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        // Hilft, wo Windows das Aktivieren verweigert; ein fester Topmost-Zustand würde nerven.
        Topmost = true;
        Topmost = false;
    }
}
