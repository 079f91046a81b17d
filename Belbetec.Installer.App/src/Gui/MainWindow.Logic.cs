/*
 * Drives the main window's workflow: it loads the offer catalogue with each offer's installed
 * state and icon, shows the selected offer and its versions, installs or removes it (retrying
 * through an elevated copy when asked), and looks for a newer installer to switch to or offer.
 * Slow work runs through Task.Run and its results are written back to the controls. The flags
 * _busy, _prompting, _switching, _opening and _rechecking are shared state: they decide whether a
 * newer installer is switched to at once or only offered, and SetBusy uses them to gate the
 * controls. Each wait is cancelled by _closing, and the self-update steps are further bounded by
 * time limits linked to it.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Belbetec.Installer.Install;
using Belbetec.Installer.Model;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.App.Gui;

/// <summary>
/// Ablauf des Fensters: Catalog laden, Auswahl, Versionswahl, Installieren, Entfernen und
/// der Wechsel auf eine neue Version des Installers. Nichts davon blockiert die Oberfläche.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Bounds the self-update check only; it is linked to _closing, so closing the window or the
    /// limit, whichever comes first, cancels the check.
    /// </summary>
    private static readonly TimeSpan CheckLimit = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Bounds each download of a newer installer, both the immediate switch and the background
    /// offer, through DownloadNewerAsync.
    /// </summary>
    private static readonly TimeSpan DownloadLimit = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A newer version found within this time after the window was created is switched to at once;
    /// a newer version found later is only offered in the bar.
    /// </summary>
    private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A copy started by a switch (marked by the environment variable NewerEnvironment sets) only
    /// offers, and does not switch again, while it is younger than this.
    /// </summary>
    private static readonly TimeSpan SwitchGuard = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Lists offers, logs per-project problems, detects the installed state of each offer, loads
    /// icons, fills the list and selects an item. Cancellation ends the method silently; an
    /// InstallerException goes to the status line; other exception types are not caught here and
    /// reach the caller.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        StatusText.Text = $"Lade Programme von {_session.Service.BaseUri.Host} …";
        try
        {
            // Catalogue problems are only logged, so the offers that did load are still shown.
            CatalogResult result = await Task.Run(() => _session.Catalog.ListAsync(_closing.Token));
            foreach (CatalogProblem problem in result.Problems)
                _session.Log.Warning($"{problem.Project}: {problem.Message}");

            var items = new List<ProductItem>();
            foreach (ProductOffer offer in result.Offers)
            {
                // Detection is awaited for one offer at a time, so the load time grows with the
                // number of offers.
                InstalledState state = await Task.Run(() => _session.Installer.DetectAsync(offer, _closing.Token));
                items.Add(new ProductItem(offer, state));
            }

            // Icons are loaded before ItemsSource is set so that every item already carries its
            // icon; GetValueOrDefault leaves Icon null for projects without a cached bitmap.
            await LoadIconsAsync(result.Offers);
            foreach (ProductItem item in items)
                item.Icon = _icons.GetValueOrDefault(item.Latest.Project);

            Products.ItemsSource = items;
            // For example, three items give "3 Programme für …", and zero items give the message
            // that nothing is available.
            StatusText.Text = items.Count switch
            {
                0 => $"Für {_session.Platform} sind keine Programme verfügbar.",
                1 => $"1 Programm für {_session.Platform}.",
                _ => $"{items.Count} Programme für {_session.Platform}.",
            };

            // Read once into a local, because every access of Wanted re-reads the process path and
            // the environment.
            string? wanted = Wanted;
            // A match by project is selected; otherwise the first item is. Either assignment
            // raises SelectionChanged, which runs OnProductSelectedAsync.
            ProductItem? preselected = wanted is null ? null : items.FirstOrDefault(i => i.Latest.Project == wanted);
            if (preselected is not null)
                Products.SelectedItem = preselected;
            else if (items.Count > 0)
                Products.SelectedIndex = 0;

            // The note about the missing program is put in front of the count message, so both
            // stay visible.
            if (wanted is not null && preselected is null)
                StatusText.Text = $"{wanted} gibt es für {_session.Platform} nicht über den belbetec Installer. {StatusText.Text}";
        }
        catch (InstallerException e)
        {
            StatusText.Text = "Programme konnten nicht geladen werden: " + e.Message;
            _session.Log.Error(e.Message);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Fetches the icons of all offers that declare one and are not yet cached. The fetches run
    /// concurrently, and the loop decodes only after all of them have finished. An exception thrown
    /// by a fetch itself is not caught here.
    /// </summary>
    private async Task LoadIconsAsync(IEnumerable<ProductOffer> offers)
    {
        foreach ((string project, byte[]? bytes) in await Task.WhenAll(offers
            .Where(o => o.Icon is not null && !_icons.ContainsKey(o.Project))
            .Select(async o => (o.Project, await _session.Service.IconAsync(o.Project, o.Icon, _closing.Token)))))
        {
            // A null result means there is no icon; the project keeps the monogram.
            if (bytes is null)
                continue;
            try
            {
                // A decoded bitmap is cached in _icons, so later loads skip that project. A
                // decoding failure is only logged and does not stop the remaining icons.
                _icons[project] = new Bitmap(new MemoryStream(bytes));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _session.Log.Detail($"Icon von {project} nicht lesbar: {e.Message}");
            }
        }
    }

    /// <summary>Das Programm, das die Internetseite als das gemeinte aufgerufen hat.</summary>
    private static string? Wanted =>
        Preselection.Resolve(
            Environment.ProcessPath,
            Environment.GetEnvironmentVariable("BELBETEC_INSTALLER_VORAUSWAHL"));

    /// <summary>
    /// Arguments passed to the newer installer copy when it is started.
    /// </summary>
    private static IReadOnlyList<string> NewerArgs => ["--intern-oberflaeche"];

    /// <summary>
    /// Builds the environment for the started copy. The GEWECHSELT marker makes SwitchGuard apply
    /// there, and the forwarded preselection lets the copy select the same program.
    /// </summary>
    private static Dictionary<string, string> NewerEnvironment()
    {
        var env = new Dictionary<string, string> { ["BELBETEC_INSTALLER_GEWECHSELT"] = "1" };
        string? wanted = Wanted;
        // Das Programm, das die Internetseite gemeint hat.
        if (wanted is not null)
            env["BELBETEC_INSTALLER_VORAUSWAHL"] = wanted;
        return env;
    }

    /// <summary>
    /// Runs when a second start brings the window forward. It does nothing while opening is still
    /// in progress, while another recheck runs, or once closing has begun. With later set, it can
    /// only offer the new version, never switch to it.
    /// </summary>
    private async Task RecheckNewerAsync()
    {
        if (_opening || _rechecking || _closing.IsCancellationRequested)
            return;
        _rechecking = true;
        try
        {
            await SwitchToNewerAsync(later: true);
        }
        catch (Exception e)
        {
            // Das offene Programm hat mit einem Fehler schon nichts zu tun. Er kommt trotzdem
            // ins Protokoll, schweigend verschluckt, fehlt er bei der Suche später; der Start
            // wiederholt ihn ja nicht.
            if (!_closing.IsCancellationRequested)
                _session.Log.Warning("Prüfung auf eine neue Version im offenen Fenster: " + e.Message);
        }
        finally
        {
            // Reset in finally, so a failed check does not block later rechecks.
            _rechecking = false;
        }
    }

    /// <summary>
    /// Looks for a newer installer (within CheckLimit) and fetches it (within DownloadLimit). Known
    /// right after the start, it is switched to at once: started, this window closed, true returned.
    /// Otherwise (later, while the prompt dialog is open, or in a copy that a switch started less than
    /// SwitchGuard ago) it is fetched beside the open window and the bar offers it. At opening no
    /// failure keeps the window from opening.
    /// </summary>
    private async Task<bool> SwitchToNewerAsync(bool later = false)
    {
        try
        {
            SelfUpdateInfo? info;
            using (var check = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token))
            {
                check.CancelAfter(CheckLimit);
                // The linked source is disposed right after the check, so the time limit covers
                // only the check, not the download.
                info = await Task.Run(() => _session.SelfUpdate.CheckAsync(check.Token));
            }
            // No update, or the same version the bar already offers, ends here. For example, with
            // _newer at 2.1 and a check that reports 2.1, nothing happens.
            if (info is null || _newer?.Version == info.Version)
                return false;

            // TickCount64 counts milliseconds, so a window created 1500 ms ago has run 1.5 s,
            // which is still inside StartGrace.
            var running = TimeSpan.FromMilliseconds(Environment.TickCount64 - _startedAt);
            bool switched = Environment.GetEnvironmentVariable("BELBETEC_INSTALLER_GEWECHSELT") is not null;
            // The update is only offered when the call is a later recheck, a prompt dialog is
            // open, an install is running, the grace time has passed, or this copy was itself
            // started by a switch less than five minutes ago. For example, a switched copy that is
            // 30 s old offers the update.
            if (later || _prompting || _busy || running > StartGrace || (switched && running < SwitchGuard))
            {
                // At opening the window loads its catalogue meanwhile.
                Task offering = OfferNewerAsync(info);
                // At opening the offer task is not awaited, so the opening continues meanwhile. On
                // a recheck it is awaited, so _rechecking stays set until the download ends.
                if (later)
                    await offering;
                return false;
            }

            // _switching changes the Closing handler's refusal message; the busy state makes that
            // handler refuse to close.
            _switching = true;
            SetBusy(true);
            StatusText.Text = $"Lade die neue Version {info.Version} des belbetec Installers …";
            try
            {
                await DownloadNewerAsync(info, new Progress<double>(v => Progress.Value = v));
                using Process? process = await _session.StartNewerAsync(NewerArgs, false, _closing.Token, info, NewerEnvironment());
                // A null process means the copy was not started; the window then opens normally.
                if (process is null)
                    return false;
            }
            finally
            {
                // Busy is cleared before Close, because the Closing handler cancels the close
                // while _busy is set.
                _switching = false;
                SetBusy(false);
            }
            Close();
            return true;
        }
        catch (Exception e) when (!later)
        {
            // Nothing here may keep the window from opening; the failure goes to the log only.
            if (!_closing.IsCancellationRequested)
                _session.Log.Warning("Prüfung auf eine neue Version des belbetec Installers: "
                    + (e is OperationCanceledException ? "keine Antwort in der vorgesehenen Zeit" : e.Message));
            return false;
        }
    }

    /// <summary>Fetches the newer installer beside the open window, then shows the bar for it.</summary>
    private async Task OfferNewerAsync(SelfUpdateInfo info)
    {
        try
        {
            await DownloadNewerAsync(info, null);
            // _newer is set only after the download has succeeded, so UpdateButton always starts a
            // copy that was fetched, and later checks for the same version stop early.
            _newer = info;
            UpdateText.Text = $"Version {info.Version} des belbetec Installers ist da.";
            UpdateButton.IsEnabled = true;
            UpdateBar.IsVisible = true;
        }
        catch (Exception e)
        {
            if (!_closing.IsCancellationRequested)
                _session.Log.Warning($"Neue Version {info.Version} des belbetec Installers ließ sich nicht laden: "
                    + (e is OperationCanceledException ? "keine Antwort in der vorgesehenen Zeit" : e.Message));
        }
    }

    /// <summary>
    /// Logs the message DownloadAsync returns. Failures and timeouts propagate to the caller.
    /// </summary>
    private async Task DownloadNewerAsync(SelfUpdateInfo info, IProgress<double>? progress)
    {
        using var download = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        download.CancelAfter(DownloadLimit);
        _session.Log.Info(await Task.Run(() => _session.SelfUpdate.DownloadAsync(info, progress, download.Token)));
    }

    /// <summary>
    /// Handles the update bar's button: it starts the fetched copy described by _newer and closes
    /// this window once the copy is running.
    /// </summary>
    private async Task OnSelfUpdateAsync()
    {
        if (_busy)
            return;
        SetBusy(true);
        Progress.IsIndeterminate = true;
        UpdateButton.IsEnabled = false;
        try
        {
            using Process? process = await Task.Run(() =>
                _session.StartNewerAsync(NewerArgs, false, _closing.Token, _newer, NewerEnvironment()));
            if (process is not null)
            {
                // Busy is cleared before Close, because the Closing handler refuses to close while
                // busy.
                SetBusy(false);
                Close();
                return;
            }

            // The copy was not started, so the bar is hidden; busy is cleared at the end of the
            // method.
            UpdateBar.IsVisible = false;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception e)
        {
            StatusText.Text = "Neue Version ließ sich nicht verwenden: " + e.Message;
            _session.Log.Error(e.Message);
            // The button is enabled again so the user can retry.
            UpdateButton.IsEnabled = true;
        }
        SetBusy(false);
    }

    /// <summary>
    /// Shows the latest offer at once, then loads the project's version list in the background.
    /// </summary>
    private async Task OnProductSelectedAsync()
    {
        if (Products.SelectedItem is not ProductItem item)
            return;
        ShowOffer(item.Latest, item.State, item.Latest.Version);

        VersionBox.ItemsSource = null;
        VersionBox.IsEnabled = false;
        try
        {
            ProjectDetail detail = await Task.Run(() => _session.Service.ProjectAsync(item.Latest.Project, _closing.Token));
            // The user may have picked another product while the list loaded; a result for an item
            // that is no longer selected is dropped.
            if (Products.SelectedItem != item)
                return;
            var versions = detail.Versions.Select(v => v.Version).ToList();
            // The latest version is put first when the project detail does not list it. For
            // example, [1.0, 0.9] with latest 1.1 becomes [1.1, 1.0, 0.9].
            if (!versions.Contains(item.Latest.Version))
                versions.Insert(0, item.Latest.Version);
            VersionBox.ItemsSource = versions;
            VersionBox.SelectedItem = item.Latest.Version;
            // A single version leaves nothing to choose, so the box stays disabled.
            VersionBox.IsEnabled = !_busy && versions.Count > 1;
        }
        catch (InstallerException e)
        {
            _session.Log.Warning($"Versionen von {item.Latest.Project}: {e.Message}");
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task OnVersionSelectedAsync()
    {
        if (Products.SelectedItem is not ProductItem item || VersionBox.SelectedItem is not string version)
            return;
        // The latest offer is already on the item, so it is shown without being loaded again.
        if (version == item.Latest.Version)
        {
            ShowOffer(item.Latest, item.State, item.Latest.Version);
            return;
        }

        InstallButton.IsEnabled = false;
        PackageInfo.Text = $"Prüfe {version} …";
        try
        {
            ProductOffer offer = await Task.Run(() => _session.Catalog.LoadAsync(item.Latest.Project, version, _closing.Token));
            // The loaded offer is shown only if this version is still the selected one.
            if (VersionBox.SelectedItem is string current && current == version)
                ShowOffer(offer, item.State, item.Latest.Version);
        }
        catch (InstallerException e)
        {
            // Clearing the offer keeps Install disabled, both here and when SetBusy runs later.
            _selectedOffer = null;
            PackageInfo.Text = e.Message;
            InstallButton.IsEnabled = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Fills the detail pane and decides the state badge, the remove button and the install button.
    /// The remove confirmation and _installOffered are reset for every shown offer. latestVersion
    /// is the newest catalogue version, used to judge whether the installed version is ahead.
    /// </summary>
    private void ShowOffer(ProductOffer offer, InstalledState state, string latestVersion)
    {
        _selectedOffer = offer;
        _installOffered = false;
        ProductName.Text = offer.Name;
        ProductInitial.Text = ProductItem.InitialOf(offer.Project);
        Bitmap? icon = _icons.GetValueOrDefault(offer.Project);
        ProductIcon.Source = icon;
        ProductIconBox.IsVisible = icon is not null;
        ProductMonogram.IsVisible = icon is null;
        ProductDescription.Text = offer.Manifest.Description ?? "";
        // Only absolute https addresses become a link. The label is the host plus the path without
        // a trailing slash.
        if (Uri.TryCreate(offer.Manifest.Website, UriKind.Absolute, out Uri? site) && site.Scheme == Uri.UriSchemeHttps)
        {
            ProductWebsite.Content = site.Host + site.AbsolutePath.TrimEnd('/');
            ProductWebsite.NavigateUri = site;
            ProductWebsite.IsVisible = true;
        }
        else
        {
            ProductWebsite.IsVisible = false;
        }

        // Outdated means an installed, readable version that compares lower than the shown offer.
        bool outdated = state.Installed && state.Version is not null
            && Versions.Compare(state.Version, offer.Version) < 0;
        _removeArmed = false;
        RemoveButton.Content = "Entfernen";
        // Removal is offered only for copies the installer manages and for packages that do not
        // update themselves; a null Package hides the button.
        RemoveButton.IsVisible = state.Installed && !state.OutsideInstaller && offer.Package is { SelfUpdating: false };
        RemoveButton.IsEnabled = !_busy;
        ProductState.IsVisible = state.Installed;
        bool ahead = Channel.IsAhead(state, latestVersion, offer.Package?.SelfUpdating ?? false);
        // The badge is green only for an installed copy that is neither outdated nor ahead.
        ProductState.Classes.Set("gruen", state.Installed && !outdated && !ahead);
        ProductStateText.Text = !state.Installed ? ""
            : state.OutsideInstaller && state.Version is null ? "eigene Kopie"
            : outdated ? state.Version + " installiert"
            : ahead ? state.Version + " installiert, Vorabversion"
            : "installiert";

        // A non-installable offer shows its reason and leaves _installOffered false.
        if (!offer.Installable)
        {
            PackageInfo.Text = offer.Reason;
            InstallButton.Content = "Installieren";
            InstallButton.IsEnabled = false;
            return;
        }

        Package package = offer.Package!;
        string scope = package.IsSystemScope ? "für alle Benutzer, braucht Adminrechte" : "nur für diesen Benutzer";
        // For example, 5242880 bytes show as ", 5.0 MB"; an unknown size adds nothing.
        string size = package.Size is { } bytes ? $", {bytes / 1024.0 / 1024:0.0} MB" : "";
        PackageInfo.Text = $"{package.Type}, {scope}{size}";

        // A managed copy that updates itself is never installed over.
        if (state.Installed && !state.OutsideInstaller && package.SelfUpdating)
        {
            PackageInfo.Text += "\nInstalliert. Das Programm aktualisiert sich selbst über seine Plattform; der belbetec Installer fasst es nicht an.";
            InstallButton.Content = "Aktualisiert sich selbst";
            InstallButton.IsEnabled = false;
            return;
        }

        if (state.OutsideInstaller)
        {
            // True when InPathUpdate has at least one element.
            bool ownUpdate = package.Detection?.InPathUpdate is [_, ..];
            PackageInfo.Text += $"\nInstalliert unter {state.Location} (nicht über den belbetec Installer).";
            string? version = state.Version;
            if (version is null)
            {
                PackageInfo.Text += " Die Version ließ sich nicht lesen; der Installer fasst diese Kopie nicht an.";
                InstallButton.Content = "Eigene Kopie";
                InstallButton.IsEnabled = false;
            }
            else if (Versions.Compare(version, offer.Version) >= 0)
            {
                // With the installed version at or above the offer: a non-latest release gives
                // "Neuer als diese Version", a newer installed version than the latest release
                // gives "Neuer als veröffentlicht", and an equal one gives "Aktuell".
                InstallButton.Content = !offer.Release.Latest ? "Neuer als diese Version"
                    : Versions.Compare(version, offer.Version) > 0 ? "Neuer als veröffentlicht"
                    : "Aktuell";
                InstallButton.IsEnabled = false;
            }
            else if (ownUpdate && offer.Release.Latest)
            {
                PackageInfo.Text += " „Update“ startet das eigene Update des Programms.";
                InstallButton.Content = $"Update auf {offer.Version}";
                _installOffered = true;
                InstallButton.IsEnabled = !_busy;
            }
            else
            {
                PackageInfo.Text += ownUpdate
                    ? " Diese Kopie aktualisiert sich nur auf die neueste Version."
                    : " Der Installer aktualisiert diese Kopie nicht; das Programm bringt sein eigenes Update mit.";
                InstallButton.Content = "Eigene Kopie";
                InstallButton.IsEnabled = false;
            }
            return;
        }

        // Null when no version is known. For example, 2.0 installed and 1.5 offered gives a
        // positive value, so the label reads "Zurück auf 1.5".
        int? direction = state.Version is { } current ? Versions.Compare(current, offer.Version) : null;
        InstallButton.Content = state.Installed ? direction switch
        {
            null => $"{offer.Version} installieren",
            < 0 => $"Update auf {offer.Version}",
            0 => "Erneut installieren",
            _ => $"Zurück auf {offer.Version}",
        } : $"{offer.Version} installieren";
        // SetBusy re-enables Install later only when this flag is set.
        _installOffered = true;
        InstallButton.IsEnabled = !_busy;
    }

    /// <summary>
    /// Asks the package's prompts if it has any, installs (through an elevated copy if needed),
    /// runs the first-time setup, reports the result, then detects the state again and refreshes
    /// the list.
    /// </summary>
    private async Task OnInstallAsync(RoutedEventArgs e)
    {
        if (_selectedOffer is not { Installable: true } offer || _busy
            || Products.SelectedItem is not ProductItem item)
            return;

        Dictionary<string, string>? answers = null;
        if (offer.Package!.Prompts is { Count: > 0 })
        {
            var dialog = new PromptWindow(offer.Package!, offer.Name);
            // While the dialog is open, SwitchToNewerAsync only offers a newer version instead of
            // switching.
            _prompting = true;
            try
            {
                await dialog.ShowDialog(this);
            }
            finally
            {
                _prompting = false;
            }
            // Auch ein fertig beantworteter Fenster wird damit nicht als Absicht genutzt, wenn
            // einem das Programm mitten in der Frage weggelaufen ist.
            if (dialog.Result is null || _busy)
                return;
            answers = dialog.Result;
        }

        SetBusy(true);
        var progress = new Progress<double>(v => Progress.Value = v);
        try
        {
            InstallOutcome outcome = await Task.Run(() =>
                _session.Installer.InstallAsync(offer, false, progress, _closing.Token, false, answers, true, true));
            if (outcome.Status == InstallStatus.NeedsElevatedRestart)
            {
                Progress.IsIndeterminate = true;
                // The elevated copy receives the same answers. Exit codes 0 and 3010 count as
                // success; 3010 also marks that a reboot is required.
                int code = await _session.RunElevatedCopyAsync(offer.Project, offer.Version, answers, _closing.Token);
                if (code is not (0 or 3010))
                    throw new InstallerException(
                        $"Installation mit Adminrechten meldet Fehler {code}. "
                        + $"Protokoll im Ordner {Path.GetDirectoryName(_session.Log.FilePath)}", code);
                outcome = outcome with { RebootRequired = code == 3010 };
            }

            // Über das Einrichten wird hier entschieden, nach dem Installieren.
            bool firstSetup = !_session.Setup.IsSetUp;
            await Task.Run(() => _session.SetupIfMissingAsync(_closing.Token));

            // The order decides the message: a warning first, then the specific statuses, then a
            // reboot request, then plain success.
            StatusText.Text = outcome.Warning is { } warning ? offer.Name + ": " + warning + (outcome.RebootRequired ? " Bitte den Rechner neu starten." : "")
                : outcome.Status == InstallStatus.AlreadyCurrent ? offer.Name + " " + outcome.Version + " ist aktuell."
                : outcome.Status == InstallStatus.OutsideInstaller ? offer.Name + " liegt als eigene Kopie vor; der belbetec Installer hat nichts geändert."
                : outcome.Status == InstallStatus.UpdatedOwnCopy ? offer.Name + " ist auf " + outcome.Version + " aktualisiert."
                : outcome.Status == InstallStatus.SelfUpdating ? offer.Name + " aktualisiert sich selbst; der belbetec Installer hat nichts geändert."
                : outcome.RebootRequired ? offer.Name + " " + offer.Version + " ist installiert. Bitte den Rechner neu starten."
                : offer.Name + " " + offer.Version + " ist installiert.";
            if (firstSetup && _session.Setup.IsSetUp)
                StatusText.Text += " Der belbetec Installer ist jetzt im Startmenü und in der Suche und hält die Programme täglich aktuell.";
        }
        catch (InstallerException ex)
        {
            StatusText.Text = "Fehler: " + ex.Message;
            _session.Log.Error(ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation skips the re-detection below; finally still clears busy.
            return;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Unerwarteter Fehler: " + ex.Message;
            _session.Log.Error(ex.ToString());
        }
        finally
        {
            SetBusy(false);
        }

        // The state is read again after a success or an error. Resetting ItemsSource makes the
        // rows redraw, and reselecting the item runs OnProductSelectedAsync with the new state.
        item.State = await Task.Run(() => _session.Installer.DetectAsync(item.Latest, _closing.Token));
        var snapshot = Products.ItemsSource;
        Products.ItemsSource = null;
        Products.ItemsSource = snapshot;
        Products.SelectedItem = item;
    }

    /// <summary>
    /// Needs two clicks: the first arms and relabels the button, the second removes. ShowOffer
    /// disarms it whenever another offer is shown.
    /// </summary>
    private async Task OnRemoveAsync()
    {
        if (_busy || Products.SelectedItem is not ProductItem item)
            return;
        if (!_removeArmed)
        {
            _removeArmed = true;
            RemoveButton.Content = $"{item.Name} wirklich entfernen?";
            return;
        }
        _removeArmed = false;

        SetBusy(true);
        Progress.IsIndeterminate = true;
        try
        {
            UninstallOutcome outcome = await Task.Run(() => _session.Uninstaller.UninstallAsync(item.Latest.Project, item.Latest, _closing.Token));
            if (outcome.Status == UninstallStatus.NeedsElevatedRestart)
            {
                // An uninstall passes an empty version and no answers; only exit code 0 counts as
                // success here.
                int code = await _session.RunElevatedCopyAsync(item.Latest.Project, "", null, _closing.Token, uninstall: true);
                if (code != 0)
                    throw new InstallerException(
                        $"Entfernen mit Adminrechten meldet Fehler {code}. "
                        + $"Protokoll im Ordner {Path.GetDirectoryName(_session.Log.FilePath)}", code);
            }
            // A warning from the uninstall replaces the plain success message.
            StatusText.Text = outcome.Status == UninstallStatus.NotInstalled ? item.Name + " war nicht installiert."
                : outcome.Warning ?? item.Name + " ist entfernt.";
        }
        catch (InstallerException e)
        {
            StatusText.Text = "Fehler: " + e.Message;
            _session.Log.Error(e.Message);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception e)
        {
            StatusText.Text = "Unerwarteter Fehler: " + e.Message;
            _session.Log.Error(e.ToString());
        }
        finally
        {
            SetBusy(false);
        }

        // Same refresh as after an install, so the badge and buttons show the new state.
        item.State = await Task.Run(() => _session.Installer.DetectAsync(item.Latest, _closing.Token));
        var snapshot = Products.ItemsSource;
        Products.ItemsSource = null;
        Products.ItemsSource = snapshot;
        Products.SelectedItem = item;
    }

    /// <summary>
    /// Single gate for the controls during work. Install is re-enabled only for an installable
    /// offer that ShowOffer actually offered. The progress bar always returns to determinate at
    /// zero.
    /// </summary>
    private void SetBusy(bool value)
    {
        _busy = value;
        RemoveButton.IsEnabled = !value;
        Products.IsEnabled = !value;
        VersionBox.IsEnabled = !value && VersionBox.ItemCount > 1;
        InstallButton.IsEnabled = !value && _selectedOffer is { Installable: true } && _installOffered;
        Progress.IsVisible = value;
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
    }

    /// <summary>
    /// Receives log messages, which the constructor posts to the UI thread.
    /// </summary>
    private void AppendLog(LogLevel level, string text)
    {
        string prefix = level switch { LogLevel.Warning => "Warnung: ", LogLevel.Error => "Fehler: ", _ => "" };
        LogBox.Text += $"{DateTime.Now:HH:mm:ss} {prefix}{text}\n";
        // Moving the caret to the end keeps the newest line in view; an error also opens the log.
        LogBox.CaretIndex = LogBox.Text.Length;
        if (level == LogLevel.Error)
            LogExpander.IsExpanded = true;
    }
}
