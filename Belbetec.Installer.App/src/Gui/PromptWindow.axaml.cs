/*
 * Builds one labelled text box per package prompt, prefilled with its default and masked when the
 * prompt is secret. On OK the texts are collected by prompt name and passed to
 * PromptValues.Resolve. Only if that throws no InstallerException are they stored in Result and
 * the window closed; otherwise the message is shown and the window stays open.
 */
namespace Belbetec.Installer.App.Gui;

using Avalonia.Controls;
using Avalonia.Input;
using Belbetec.Installer.Install;
using Belbetec.Installer.Model;

/// <summary>
/// Fragt, was ein Programm zum Installieren braucht (siehe <see cref="Prompt"/>).
/// Drückt der Nutzer OK, liegen die Antworten in <see cref="Result"/>; Abbrechen lässt es leer.
/// </summary>
public sealed partial class PromptWindow : Window
{
    private readonly Dictionary<string, TextBox> boxes = [];
    private readonly Package package;

    /// <summary>Die eingegebenen Antworten nach OK; sonst <c>null</c>.</summary>
    public Dictionary<string, string>? Result { get; private set; }

    public PromptWindow(Package package, string productName)
    {
        InitializeComponent();
        this.package = package;
        Title = productName + " einrichten";
        Heading.Text = productName + " einrichten";
        Intro.Text = "Für die Installation braucht das Programm diese Angaben.";
        foreach (var prompt in package.Prompts ?? [])
        {
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(new TextBlock { Text = prompt.Title, FontWeight = Avalonia.Media.FontWeight.SemiBold });
            var box = new TextBox
            {
                Text = prompt.Default ?? "",
                PasswordChar = prompt.IsSecret ? '●' : '\0',
                PlaceholderText = prompt.Kind == "url" ? "https://…" : null,
            };
            // If two prompts share a name, the later box replaces the earlier one here, so only
            // its text ends up in the answers.
            boxes[prompt.Name] = box;
            panel.Children.Add(box);
            if (prompt.Hint is not null)
                panel.Children.Add(new TextBlock { Text = prompt.Hint, Classes = { "leise" }, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            Fields.Children.Add(panel);
        }

        CancelButton.Click += (_, _) => Close();
        OkButton.Click += (_, _) => Accept();

        // Focus goes to the first box left empty by its default; if every box is prefilled, no box
        // is focused.
        Opened += (_, _) => boxes.Values
            .FirstOrDefault(i => string.IsNullOrEmpty(i.Text))?
            .Focus(NavigationMethod.Unspecified);
    }

    private void Accept()
    {
        // A null box text becomes an empty string, so every prompt name has an entry.
        var answers = boxes.ToDictionary(b => b.Key, b => b.Value.Text ?? "");
        try
        {
            PromptValues.Resolve(package, answers);
        }
        catch (InstallerException ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.IsVisible = true;
            return;
        }
        // Result keeps the raw texts, not anything returned by Resolve.
        Result = answers;
        Close();
    }
}
