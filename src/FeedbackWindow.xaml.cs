/*
 * Collects a feedback type, message and optional diagnostics, then submits them through the API
 * when a client and key were supplied. If no client or key was supplied, or the API call throws,
 * it opens a mailto draft instead. The window closes after either path.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace CalbeRen.App;

public partial class FeedbackWindow : Window
{
    private const string SupportEmail = "contact@feedback.example";
    private readonly CalbeRen.Core.Api.CalbeRenApi? _api;
    private readonly string _apiKey;
    private readonly string _deviceId;

    /// <summary>
    /// A null api or empty apiKey makes OnSend skip the API and go straight to email.
    /// </summary>
    public FeedbackWindow(CalbeRen.Core.Api.CalbeRenApi? api = null, string apiKey = "", string deviceId = "")
    {
        InitializeComponent();
        _api = api;
        _apiKey = apiKey;
        _deviceId = deviceId;
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        var type = (TypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Other";
        var message = MessageInput.Text.Trim();
        // An empty or whitespace-only message returns without sending or closing.
        if (message.Length == 0) return;

        var includeDiag = DiagnosticsCheck.IsChecked == true;
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
        var diag = includeDiag ? $"DicText for Windows {version} ({RuntimeInformation.OSArchitecture})" : "";
        var osInfo = includeDiag ? Environment.OSVersion.ToString() : "";
        // Any type containing "feature" in any case, e.g. "Feature request", maps to "feedback";
        // everything else maps to "issue".
        var category = type.Contains("feature", StringComparison.OrdinalIgnoreCase) ? "feedback" : "issue";

        // 1. Send to our API directly
        if (_api != null && !string.IsNullOrEmpty(_apiKey))
        {
            // The button is disabled while the await runs, to block a second submission; finally
            // re-enables it on both outcomes.
            SendButton.IsEnabled = false;
            try
            {
                await _api.SubmitFeedbackAsync(message, category, type, diag, osInfo, _apiKey, _deviceId);
                MessageBox.Show(this, "We've got your report — our team will take a look. Thanks for helping us improve DicText.",
                    "Thanks for reaching out", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
                // Success returns here; an exception falls through to the email path below.
                return;
            }
            catch { }
            finally { SendButton.IsEnabled = true; }
        }

        // 2. Fallback: open the mail client
        ComposeEmail(type, message, includeDiag, version);
        Close();
    }

    private void ComposeEmail(string type, string message, bool includeDiag, string version)
    {
        var body = message;
        if (includeDiag)
            body += $"\n\n---\nDicText for Windows {version}\n{Environment.OSVersion}\n{RuntimeInformation.OSArchitecture}";

        // Both subject and body are percent-encoded so spaces and newlines survive in the mailto
        // query.
        var subject = Uri.EscapeDataString("DicText Windows — " + type);
        var url = $"mailto:{SupportEmail}?subject={subject}&body={Uri.EscapeDataString(body)}";

        try
        {
            // UseShellExecute lets the shell hand the mailto URL to the default mail handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
