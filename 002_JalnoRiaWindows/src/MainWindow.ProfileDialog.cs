/*
 * Builds and runs a modal dialog for adding or editing a profile made of a name and an HTTPS URL.
 * It returns the entered values, or null when the dialog closes without a valid save.
 * ShowProfileDialog assembles the controls and wires Save, Cancel and Enter. Save and Enter go to
 * a local validator, which sets a captured result and closes the window. ShowModal then blocks in
 * a nested dispatcher frame until the window closes, so the result is read only after the dialog
 * is gone. The remaining helpers supply brushes, buttons and a centring wrapper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only Url is validated before this is built; Name may be an empty string.
    /// </summary>
    private readonly record struct ProfileDialogResult(string Name, string Url);

    /// <summary>
    /// When existing is null the dialog opens empty with the add-profile title; otherwise both
    /// fields are prefilled and the title reads Edit followed by the name. Returns null on Cancel
    /// or when the window is closed any other way.
    /// </summary>
    private ProfileDialogResult? ShowProfileDialog(ProfileEntry? existing)
    {
        var dialog = new Window
        {
            Width = 520,
            Height = 300,
            MinWidth = 480,
            MinHeight = 280,
            Background = FloatingPageBackground,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.Manual,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = existing is null
                ? Text(TextKey.AddProfile)
                : $"{Text(TextKey.Edit)} {existing.Name}"
        };

        var nameBox = new TextBox
        {
            Height = 36,
            MaxLength = 80,
            Margin = new Thickness(0),
            Padding = new Thickness(6, 4)
        };
        var urlBox = new TextBox
        {
            Height = 36,
            MaxLength = 2048,
            Margin = new Thickness(0),
            Padding = new Thickness(6, 4)
        };
        var errorText = new TextBlock
        {
            Foreground = Brush("#FCA5A5"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            MinHeight = 20
        };

        // The label sits in a fixed 82-wide box docked left, and LastChildFill makes the field
        // take the rest of the row.
        DockPanel fieldRow(string label, Control field)
        {
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
            var labelBox = new Border { Width = 82, Margin = new Thickness(0, 0, 10, 0), Child = new TextBlock { Text = label, Foreground = Brush("#94A3B8") } };
            DockPanel.SetDock(labelBox, Dock.Left);
            row.Children.Add(labelBox);
            row.Children.Add(field);
            return row;
        }

        if (existing is not null)
        {
            nameBox.Text = existing.Name;
            urlBox.Text = existing.Url;
        }

        var stack = new StackPanel { Margin = new Thickness(24), Spacing = 0 };
        // The heading reuses dialog.Title, so it always matches the window caption for add or
        // edit.
        stack.Children.Add(new TextBlock { Text = dialog.Title, Foreground = Brush("#F8FAFC"), FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
        stack.Children.Add(fieldRow(Text(TextKey.Name), nameBox));
        stack.Children.Add(fieldRow("URL", urlBox));
        stack.Children.Add(errorText);

        var cancel = SecondaryButton(Text(TextKey.Cancel));
        cancel.Width = 104;
        var save = PrimaryButton(Text(TextKey.Save));
        save.Width = 154;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        stack.Children.Add(buttons);

        // Captured by trySave and set only when validation passes, which is how a save is told
        // apart from a cancel.
        ProfileDialogResult? result = null;

        void trySave()
        {
            var name = nameBox.Text?.Trim() ?? "";
            var url = urlBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                errorText.Text = Text(TextKey.InvalidHttpsProfileUrl);
                return;
            }

            result = new ProfileDialogResult(name, url);
            dialog.Close();
        }

        // Closes without touching result, so the caller gets null.
        cancel.Click += (_, _) => dialog.Close();
        save.Click += (_, _) => trySave();
        // Enter runs the same validation as Save; marking it handled stops further handling of
        // that key, and other keys pass through untouched.
        nameBox.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
            {
                return;
            }

            trySave();
            args.Handled = true;
        };
        urlBox.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
            {
                return;
            }

            trySave();
            args.Handled = true;
        };

        dialog.Content = ModalShield(stack, 560);
        // Execution does not continue past here until the dialog has closed, so the return below
        // sees whatever trySave stored.
        ShowModal(dialog);
        return result;
    }

    private static IBrush FloatingPageBackground { get; } = Brush("#0F172A");

    /// <summary>
    /// Each call allocates a new brush from a "#RRGGBB" string.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));

    private static Button PrimaryButton(string text)
    {
        var button = new Button { Content = text, Height = 36, Background = Brush("#2563EB") };
        // The class name lets styles target primary buttons separately from secondary ones.
        button.Classes.Add("primaryAction");
        return button;
    }

    private static Button SecondaryButton(string text)
        => new() { Content = text, Height = 36, Background = Brush("#334155"), Foreground = Brush("#F8FAFC") };

    /// <summary>
    /// Centres the dialog content and keeps it no wider than maxWidth.
    /// </summary>
    private static Control ModalShield(Control content, double maxWidth)
        => new Border
        {
            Background = FloatingPageBackground,
            Child = new Border { MaxWidth = maxWidth, HorizontalAlignment = HorizontalAlignment.Center, Child = content }
        };

    /// <summary>
    /// Shows the dialog modally over this window and returns once it has closed.
    /// </summary>
    private void ShowModal(Window dialog)
    {
        // ShowDialog's task is discarded. Instead a nested frame pumps UI messages until the
        // Closed handler clears Continue, which makes this call synchronous. The handler is
        // attached before showing so the close cannot be missed.
        var frame = new DispatcherFrame();
        dialog.Closed += (_, _) => frame.Continue = false;
        _ = dialog.ShowDialog(this);
        Dispatcher.UIThread.PushFrame(frame);
    }

    /// <summary>
    /// Same acceptance rule as trySave: an absolute URI with the https scheme; when it returns
    /// false, uri may be null.
    /// </summary>
    private static bool TryParseRemoteProfileUrl(string url, out Uri uri)
        => Uri.TryCreate(url, UriKind.Absolute, out uri!) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Enter in a dialog box acts like the dialog's accept button, the last button it holds.
    /// </summary>
    private static void DialogTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ignores keys other than Enter, senders that are not controls, and controls whose top
        // level is not a Window.
        if (e.Key != Key.Enter || sender is not Control box || TopLevel.GetTopLevel(box) is not Window dialog)
        {
            return;
        }

        // Takes the last Button in logical-tree order and raises its Click event, running its
        // handlers; with no button nothing is clicked, but Enter is still marked handled.
        dialog.GetLogicalDescendants().OfType<Button>().LastOrDefault()?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        e.Handled = true;
    }
}
