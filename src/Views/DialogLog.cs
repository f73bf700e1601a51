using System.Diagnostics;
using System.Text;
using DeskProfiles.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DeskProfiles.Views;

/// <summary>
/// Logs the dialog boxes, so that a diagnosis shows what the user actually
/// read. Every dialog box goes through <see cref="ShowLoggedAsync"/>, which
/// logs its title and its contents when it opens and how it closed: which
/// button, or that it could not be shown.
/// </summary>
internal static class DialogLog
{
    /// <summary>
    /// Cap on the logged length of both title and contents; longer text is cut and marked with an
    /// ellipsis.
    /// </summary>
    private const int MaxTextChars = 220;

    /// <summary>
    /// Shows a dialog box and logs its title, its contents, the answer and
    /// how long it stayed on screen. A dialog box that cannot be shown is
    /// logged and the exception passed on.
    /// </summary>
    public static async Task<ContentDialogResult> ShowLoggedAsync(this ContentDialog dialog)
    {
        string title = Describe(dialog.Title);
        DiagLog.Write("dialogue ouvert « " + title + " » : " + Describe(dialog.Content));
        var stopwatch = Stopwatch.StartNew();
        try
        {
            ContentDialogResult result = await dialog.ShowAsync();
            // Logged before returning, so the answer is in the log before the caller acts on it.
            LogClosed(dialog, title, result, stopwatch.Elapsed);
            return result;
        }
        catch (Exception ex)
        {
            DiagLog.Write($"dialogue non affiché « {title} » : {ex.GetType().Name}: {ex.Message}");
            // Rethrown so the caller decides what a dialog that could not be shown means;
            // ShowDialogAsync turns it into None.
            throw;
        }
    }

    /// <summary>Records that a dialog box is on screen.</summary>
    public static void LogOpened(ContentDialog dialog)
        => DiagLog.Write("dialogue ouvert « " + Describe(dialog.Title) + " » : " + Describe(dialog.Content));

    /// <summary>Logs how a dialog box closed, for one shown without <see cref="ShowLoggedAsync"/>.</summary>
    public static void LogClosed(ContentDialog dialog, ContentDialogResult result, TimeSpan elapsed)
        => LogClosed(dialog, Describe(dialog.Title), result, elapsed);

    private static void LogClosed(ContentDialog dialog, string title, ContentDialogResult result, TimeSpan elapsed)
    {
        // Escape, the close button and Hide all give None, so the log names all three instead of
        // guessing which one it was.
        string how = result switch
        {
            ContentDialogResult.Primary => "Primary '" + dialog.PrimaryButtonText + "'",
            ContentDialogResult.Secondary => "Secondary '" + dialog.SecondaryButtonText + "'",
            _ => String.IsNullOrEmpty(dialog.CloseButtonText)
                ? "None (fermé / Échap / par programme)"
                : "None ('" + dialog.CloseButtonText + "', Échap ou par programme)",
        };
        DiagLog.Write($"dialogue fermé « {title} » → {how} après {elapsed.TotalSeconds:0.0} s");
    }

    /// <summary>
    /// The contents of a dialog box, as shown: text blocks, message buttons,
    /// text boxes. What is typed into text boxes never appears and licence
    /// keys are scrubbed: this is read for the logs.
    /// </summary>
    internal static string Describe(object? content)
    {
        var buffer = new StringBuilder();
        Collect(content, buffer, 0);
        // Keys are scrubbed after collecting everything, so one split across several text blocks
        // can still be matched once joined.
        string text = ContactService.ScrubLicenseKeys(buffer.ToString()).Replace("\r", " ").Replace("\n", " ").Trim();
        while (text.Contains("  "))
        {
            text = text.Replace("  ", " ");
        }
        if (text.Length == 0)
        {
            return "-";
        }
        // Text up to MaxTextChars is kept whole; a 300-character text keeps its first 220
        // characters and gets an ellipsis.
        return text.Length <= MaxTextChars ? text : text.Substring(0, MaxTextChars) + "…";
    }

    private static void Collect(object? o, StringBuilder sb, int depth)
    {
        // The depth cap and the early stop once the buffer is past the length cap keep the walk of
        // a large or deep tree short; the excess is cut later anyway.
        if (o == null || depth > 6 || sb.Length > MaxTextChars)
        {
            return;
        }
        switch (o)
        {
            case string s:
                sb.Append(s).Append(' ');
                break;
            case TextBlock t:
                sb.Append(t.Text).Append(' ');
                break;
            // Only a placeholder is written, so typed text never reaches the log.
            case TextBox:
                sb.Append("[saisie] ");
                break;
            // Buttons are left out because their captions are already logged through the button
            // texts of the result; the symptom buttons of the guide are not logged.
            case ContentControl c when c is not Microsoft.UI.Xaml.Controls.Primitives.ButtonBase:
                Collect(c.Content, sb, depth + 1);
                break;
            case Border b:
                Collect(b.Child, sb, depth + 1);
                break;
            case Panel p:
                foreach (UIElement child in p.Children)
                {
                    Collect(child, sb, depth + 1);
                }
                break;
            // Other visual elements, such as images and progress rings, add no text.
            case FrameworkElement:
                break;
            default:
                // Any other object, such as a non-visual title, is logged through its ToString.
                sb.Append(o).Append(' ');
                break;
        }
    }
}
