using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Belbetec.Installer.App.Gui;

/// <summary>
/// Anwendungsobjekt der GUI (Avalonia mit dem Fluent-Thema). Es lädt die Theme
/// aus App.axaml und öffnet beim Start das Hauptfenster.
/// </summary>
public sealed class App : Application
{
    /// <summary>Initialisiert das Anwendungsobjekt und seine Ressourcen.</summary>
    public override void Initialize()
    {
        // Loads App.axaml, so the theme, brushes and styles exist before any window is built.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Wird nach dem Aufbau der Avalonia-Basis aufgerufen und öffnet das
    /// Hauptfenster der GUI.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime has a MainWindow; under any other lifetime no window
        // is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        // Called last so the base runs after MainWindow is set.
        base.OnFrameworkInitializationCompleted();
    }
}
