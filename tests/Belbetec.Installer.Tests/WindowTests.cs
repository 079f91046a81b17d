/*
 * Drives the real MainWindow and PromptWindow on Avalonia's headless platform, in one session
 * shared by all tests, against the services from TestService. InWindow sets the environment
 * variables the window reads and opens a window on the UI dispatcher. It then runs the test body
 * there and restores the variables afterwards. Loaded, Select and Install step through the window,
 * and Until pumps the dispatcher while waiting for asynchronous loads to show up in the controls.
 * Click first asserts that a button is enabled and visible, so a test cannot press a control a
 * user could not.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belbetec.Installer.App.Gui;

namespace Belbetec.Installer.Tests;

/// <summary>
/// The window's jobs, run through its own code on Avalonia's headless platform against the stand-in.
/// The window reads its settings from the process environment, so these run in the Testquelle collection.
/// </summary>
[Collection("Testquelle")]
public sealed class WindowTests(TestService service)
{
    /// <summary>
    /// The field is static, so every test dispatches onto the same headless UI thread, started with
    /// the GUI's App type.
    /// </summary>
    private static readonly HeadlessUnitTestSession Ui = HeadlessUnitTestSession.StartNew(typeof(App.Gui.App));
    /// <summary>
    /// Each test gets its own empty HOME, which the window reads through the environment set in
    /// InWindow.
    /// </summary>
    private readonly string home = TestService.NewHome();

    [Fact]
    public Task ListShowsStateIconOrMonogramDetailsAndVersions() => InWindow(service.Source, async window =>
    {
        var items = await Loaded(window);
        // The list must show six products.
        Assert.Equal(6, items.Count);
        var zip = Select(window, items, "beispiel-zip");
        // The versions appear after the selection, so the test waits for both of them.
        await Until(() => window.VersionBox.ItemCount == 2, "Versionen");
        Assert.Equal(["1.1.0", "1.0.0"], window.VersionBox.Items.Cast<string>());
        // The newest version is preselected and the box is enabled.
        Assert.Equal("1.1.0", window.VersionBox.SelectedItem);
        Assert.True(window.VersionBox.IsEnabled);

        // Looks inside the realized row: the zip sample shows its latest version and a visible
        // icon image, with the monogram hidden, while beispiel-binaer shows the visible text BB.
        var row = window.Products.ContainerFromItem(zip)!.GetVisualDescendants().ToList();
        Assert.Contains(row, v => v is TextBlock { Text: "neueste Version 1.1.0" });
        Assert.Contains(row, v => v is Image && v.IsEffectivelyVisible);
        Assert.DoesNotContain(row, v => v is TextBlock { Text: "BZ" } && v.IsEffectivelyVisible);
        var other = items.Single(i => i.Latest.Project == "beispiel-binaer");
        Assert.Contains(window.Products.ContainerFromItem(other)!.GetVisualDescendants(), v => v is TextBlock { Text: "BB" } && v.IsEffectivelyVisible);

        Assert.Equal("Beispiel-Werkzeug", window.ProductName.Text);
        Assert.Contains("zwei Versionen", window.ProductDescription.Text);
        Assert.StartsWith("zip, nur für diesen Benutzer", window.PackageInfo.Text);
        Assert.True(window.ProductIconBox.IsVisible);
        // Nothing is installed in this HOME, so the monogram, the state and the remove button stay
        // hidden.
        Assert.False(window.ProductMonogram.IsVisible || window.ProductState.IsVisible || window.RemoveButton.IsVisible);
        Assert.Equal("1.1.0 installieren", window.InstallButton.Content);
    });

    [Fact]
    public Task InstallUpdateAndGoBack() => InWindow(service.Source, async window =>
    {
        var target = Path.Combine(home, ".local", "opt", "beispiel-zip", "werkzeug");
        Select(window, await Loaded(window), "beispiel-zip");
        // Installing 1.0.0, updating to 1.1.0 and going back to 1.0.0 each need their own button
        // label, and each is followed by its own state text.
        await Install(window, "1.0.0", "1.0.0 installieren", "1.0.0 installiert");
        Assert.True(File.Exists(target));
        await Install(window, "1.1.0", "Update auf 1.1.0", "installiert");
        // With the newest version installed and selected, the button offers to install it again.
        Assert.Equal("Erneut installieren", window.InstallButton.Content);
        await Install(window, "1.0.0", "Zurück auf 1.0.0", "1.0.0 installiert");
    });

    [Fact]
    public Task PromptKeepsABadSecretAndHandsBackGoodValues() => InWindow(service.Source, async window =>
    {
        var dienst = Select(window, await Loaded(window), "beispiel-dienst");
        Click(window.InstallButton);
        // Clicking install opens a PromptWindow owned by the main window.
        await Until(() => window.OwnedWindows.Count == 1, "Angaben-Fenster");
        var asked = (PromptWindow)window.OwnedWindows[0];
        var status = window.StatusText.Text;
        // The first box starts with its default and the second starts empty.
        Assert.Equal(["Wien", ""], Boxes(asked).Select(b => b.Text));
        Boxes(asked)[1].Text = "a b;c";
        Click(asked.OkButton);
        // A rejected value keeps the dialog open, shows an error and leaves Result null.
        Assert.True(asked.IsVisible && asked.ErrorText.IsVisible && asked.Result is null);
        Assert.Contains("Zugangsschlüssel", asked.ErrorText.Text);
        Click(asked.CancelButton);
        await Until(() => window.OwnedWindows.Count == 0 && window.InstallButton.IsEnabled, "Abbrechen");
        // Cancelling must leave the status line as it was before the install click.
        Assert.Equal(status, window.StatusText.Text);

        // Good values close the dialog; this one is not the window's, so beispiel-dienst (system scope) is not installed.
        var prompt = new PromptWindow(dienst.Latest.Package!, dienst.Name);
        prompt.Show(window);
        Boxes(prompt)[1].Text = "test-123";
        Click(prompt.OkButton);
        Assert.False(prompt.IsVisible);
        // Result maps each prompt name to the text entered in its box.
        Assert.Equal(new Dictionary<string, string> { ["standort"] = "Wien", ["zugang"] = "test-123" }, prompt.Result);
    });

    [Fact]
    public async Task RemoveTakesTwoClicks()
    {
        var target = Path.Combine(home, ".local", "opt", "beispiel-zip", "werkzeug");
        // The install is made through the command line with the same HOME, so the window finds the
        // product already installed.
        Assert.Equal(0, service.Installer(home, "installiere", "beispiel-zip", "--still", "--ohne-einrichten").ExitCode);
        await InWindow(service.Source, async window =>
        {
            Select(window, await Loaded(window), "beispiel-zip");
            Assert.True(window.RemoveButton.IsVisible);
            Click(window.RemoveButton);
            // The first click only turns the button into a confirmation question, so the file must
            // still exist.
            Assert.Equal("Beispiel-Werkzeug wirklich entfernen?", window.RemoveButton.Content);
            Assert.True(File.Exists(target));
            Click(window.RemoveButton);
            // After the second click, the status line and the install button must return to the
            // not-installed state.
            await Until(() => window.StatusText.Text == "Beispiel-Werkzeug ist entfernt." && window.InstallButton.Content is "1.1.0 installieren", "Entfernen");
            Assert.False(File.Exists(target));
            Assert.False(window.RemoveButton.IsVisible || window.ProductState.IsVisible);
        });
    }

    [Fact]
    public Task NewerInstallerIsOfferedAndPreselectionSelects() => InWindow(service.NewerSource, async window =>
    {
        await Loaded(window);
        // With BELBETEC_INSTALLER_VORAUSWAHL set, the named product must be selected once loading
        // finishes; against NewerSource the update bar must appear and offer 1.1.0.
        Assert.Equal("beispiel-zip", ((ProductItem)window.Products.SelectedItem!).Latest.Project);
        Assert.Equal("Beispiel-Werkzeug", window.ProductName.Text);
        await Until(() => window.UpdateBar.IsVisible, "Leiste für die neue Version");
        Assert.Contains("1.1.0", window.UpdateText.Text);
        Assert.True(window.UpdateButton.IsEnabled);
    }, ("BELBETEC_INSTALLER_GEWECHSELT", "1"), ("BELBETEC_INSTALLER_VORAUSWAHL", "beispiel-zip"));

    /// <summary>Opens the window with this test's settings in the environment, runs <paramref name="body"/> and closes it.</summary>
    private async Task InWindow(string source, Func<MainWindow, Task> body, params (string Name, string? Value)[] extra)
    {
        // A null value removes a variable, so nothing left by another test or by the parent
        // environment leaks in; the extra entries override these defaults.
        var settings = new Dictionary<string, string?>
        {
            ["HOME"] = home, ["XDG_DATA_HOME"] = null, ["XDG_CONFIG_HOME"] = null,
            ["BELBETEC_INSTALLER_QUELLE"] = source, ["BELBETEC_INSTALLER_SCHLUESSEL"] = TestService.TestKey,
            ["BELBETEC_INSTALLER_GEWECHSELT"] = null, ["BELBETEC_INSTALLER_VORAUSWAHL"] = null,
        };
        foreach (var (name, value) in extra) settings[name] = value;
        // The current values are saved first, so the finally block can restore the process
        // environment even if the body fails.
        var saved = settings.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var (name, value) in settings) Environment.SetEnvironmentVariable(name, value);
            // The window is built, shown, used and closed on the session's UI thread, and 0 is
            // returned as the dispatched function's result.
            await Ui.Dispatch(async () =>
            {
                var window = new MainWindow();
                window.Show();
                // The window is closed in finally, so a failing body does not leave it open for
                // the next test.
                try { await body(window); }
                finally { window.Close(); }
                return 0;
            }, CancellationToken.None);
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }
    }

    private static async Task<List<ProductItem>> Loaded(MainWindow window)
    {
        // The list counts as loaded once ItemsSource is set and the version box holds at least one
        // entry.
        await Until(() => window.Products.ItemsSource is not null && window.VersionBox.ItemCount > 0, "Programmliste");
        return window.Products.Items.Cast<ProductItem>().ToList();
    }

    private static ProductItem Select(MainWindow window, List<ProductItem> items, string project)
    {
        var item = items.Single(i => i.Latest.Project == project);
        window.Products.SelectedItem = item;
        // Selecting a product must enable the install button.
        Assert.True(window.InstallButton.IsEnabled);
        return item;
    }

    /// <summary>Picks the version, checks the button's label, installs and waits for the status line and the new state.</summary>
    private static async Task Install(MainWindow window, string version, string label, string state)
    {
        // The test waits for both versions first, so setting SelectedItem chooses from the loaded
        // list.
        await Until(() => window.VersionBox.ItemCount == 2, "Versionen");
        window.VersionBox.SelectedItem = version;
        await Until(() => window.InstallButton.Content as string == label, label);
        Click(window.InstallButton);
        // An install is done only when the status line names the version, the state text matches
        // and the button is enabled again.
        await Until(() => window.StatusText.Text == $"Beispiel-Werkzeug {version} ist installiert." && window.ProductStateText.Text == state
            && window.InstallButton.IsEnabled, "Installation " + version);
    }

    /// <summary>
    /// Collects the text boxes nested in StackPanels under Fields, in the order they appear; any
    /// other children are skipped.
    /// </summary>
    private static List<TextBox> Boxes(PromptWindow prompt) =>
        prompt.Fields.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<TextBox>()).ToList();

    private static void Click(Button button)
    {
        // The button's name is the assertion message, so a failure shows which control was not
        // clickable.
        Assert.True(button.IsEffectivelyEnabled && button.IsEffectivelyVisible, button.Name);
        // The Click event is raised directly, so its handlers run synchronously on this thread.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static async Task Until(Func<bool> condition, string what)
    {
        // Checks the condition every 50 ms for up to a minute. RunJobs runs the queued dispatcher
        // work between checks, because the test occupies the UI thread and pending updates would
        // otherwise not run.
        for (var deadline = DateTime.UtcNow.AddMinutes(1); !condition(); await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (DateTime.UtcNow > deadline) Assert.Fail("Zeit abgelaufen: " + what);
        }
    }
}
