using System.Windows;
using System.Windows.Controls;
using CalbeRen.Core;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;

namespace CalbeRen.App;

/// <summary>
/// The signed-in account: e-mail and plan, read from the service on every visit. The plan is
/// stored in the settings, which the sidebar and tray read.
/// </summary>
public partial class AccountWindow : UserControl
{
    private readonly AuthService _auth;
    private readonly CalbeRenApi _api;
    private readonly DicTextSettings _settings;
    private readonly Action _showPlans;

    public AccountWindow(AuthService auth, CalbeRenApi api, DicTextSettings settings, Action showPlans)
    {
        InitializeComponent();
        _auth = auth;
        _api = api;
        _settings = settings;
        _showPlans = showPlans;
        // AuthStateChanged may be raised off the UI thread.
        _auth.AuthStateChanged += _ => Dispatcher.Invoke(Refresh);
        Loaded += (_, _) => Refresh();
    }

    private async void Refresh()
    {
        if (!_auth.IsLoggedIn)
        {
            Details.Visibility = Visibility.Collapsed;
            StatusText.Text = "You're not signed in. Use Sign in at the bottom left to see your account.";
            return;
        }
        Details.Visibility = Visibility.Visible;
        EmailText.Text = _auth.UserEmail ?? "";
        PlanText.Text = MainWindow.PlanDisplayName(_settings.Plan);
        StatusText.Text = "Loading your account…";
        try
        {
            // A refused refresh signs out, and AuthStateChanged brings this page back here.
            if (!await _auth.EnsureValidAccessTokenAsync(false)) return;
            var account = await _api.GetAccountAsync(_auth.EffectiveApiKey, _auth.DeviceId);
            EmailText.Text = account.Email;
            PlanText.Text = MainWindow.PlanDisplayName(account.Plan);
            StatusText.Text = "";
            if (_settings.Plan == account.Plan) return;
            _settings.Plan = account.Plan;
            (Application.Current as App)?.PersistSettings();
        }
        catch (Exception ex)
        {
            App.Log("account load failed: " + ex.Message);
            StatusText.Text = "Couldn't load your account right now. The plan shown may be out of date.";
        }
    }

    private void OnPlans(object sender, RoutedEventArgs e) => _showPlans();

    private void OnSignOut(object sender, RoutedEventArgs e) => _auth.SignOut();
}
