/*
 * Signs the user in through the AuthService passed in, and keeps every failure inside the window
 * as a message, so the dialog closes only on success. A 401 reads as a wrong e-mail or password,
 * other API errors show their own message, and any other exception is logged and shown as a
 * connection problem.
 */
using System.Windows;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;

namespace CalbeRen.App;

/// <summary>Modal sign-in. DialogResult is true once AuthService has a session.</summary>
public partial class LoginWindow : Window
{
    private readonly AuthService _auth;

    public LoginWindow(AuthService auth, string? reason)
    {
        InitializeComponent();
        _auth = auth;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            ReasonText.Text = reason;
            ReasonBanner.Visibility = Visibility.Visible;
        }
        // Focus waits for Loaded, when the input is on screen and can take it.
        Loaded += (_, _) => EmailInput.Focus();
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        var email = EmailInput.Text.Trim();
        if (email.Length == 0 || PasswordInput.Password.Length == 0)
        {
            ShowError("Enter your e-mail and password.");
            return;
        }
        ShowError(null);
        // Off while the request runs, so a second click cannot start another sign-in; the finally
        // turns it back on whatever the outcome.
        SignInButton.IsEnabled = false;
        try
        {
            await _auth.SignInAsync(email, PasswordInput.Password);
            // Cancel may have closed the window while the request ran; a closed dialog takes no result.
            if (IsVisible) DialogResult = true;
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            ShowError("That e-mail or password is wrong.");
        }
        catch (ApiException ex)
        {
            ShowError("Sign-in failed: " + ex.Message);
        }
        catch (Exception ex)
        {
            App.Log("sign-in failed: " + ex.Message);
            ShowError("Couldn't reach the DicText service. Check your connection and try again.");
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// null hides the error line; any other string, even an empty one, shows it.
    /// </summary>
    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
