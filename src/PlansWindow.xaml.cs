/*
 * Shows the pricing plans page. Each time it loads, it fetches the config for this device, sorts
 * the plans by display order and projects them into PlanVm items bound to PlansList. A
 * monthly/yearly toggle re-renders the same plan list, using yearly prices and checkout links
 * where a plan has them. Choosing a plan opens its checkout link with the signed-in user's id and
 * email appended, and the manage link asks AuthService for a billing portal URL. If plans fail to
 * load, or a plan has no checkout link, the pricing page opens in the browser instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;

namespace CalbeRen.App;

public partial class PlansWindow : UserControl
{
    private readonly CalbeRenApi _api;
    private readonly AuthService _auth;
    /// <summary>
    /// Render rebuilds _plans, the bound collection, from _raw, so the billing toggle can redraw
    /// without fetching again.
    /// </summary>
    private readonly ObservableCollection<PlanVm> _plans = [];
    private List<PlanDefinition> _raw = [];
    /// <summary>
    /// Selected billing period; a plan shows yearly values only if this is set and the plan has
    /// yearly pricing.
    /// </summary>
    private bool _yearly;

    public PlansWindow(CalbeRenApi api, AuthService auth)
    {
        InitializeComponent();
        _api = api;
        _auth = auth;
        PlansList.ItemsSource = _plans;
        // Loaded fires again each time the control is put back into the visual tree, so every
        // visit to the Plans page reloads the plans and shows the manage link only when signed in.
        Loaded += async (_, _) =>
        {
            ManageSubLink.Visibility = _auth.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            await LoadAsync();
        };
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Loading plans...";
        try
        {
            var config = await _api.GetConfigAsync(_auth.DeviceId);
            // Plans without DisplayOrder sort as 0, and OrderBy is stable, so ties keep the order
            // the config listed them in.
            _raw = config.Plans.OrderBy(p => p.DisplayOrder ?? 0).ToList();
            var anyYearly = _raw.Any(p => p.HasYearly);
            BillingToggle.Visibility = anyYearly ? Visibility.Visible : Visibility.Collapsed;
            // Find max savings
            var saving = _raw.Where(p => p.HasYearly).Select(p => p.YearlySavingsPercent).DefaultIfEmpty(0).Max();
            SavingsHint.Text = saving > 0 ? $"Save up to {saving}% with yearly" : "";
            Render();
            StatusText.Text = _plans.Count == 0 ? "No plans available right now." : "";
        }
        catch
        {
            // Any exception from fetching or rendering lands here.
            StatusText.Text = "Couldn't load plans. Opening the website instead.";
            OpenUrl("https://product-site.example/#pricing");
        }
    }

    private void Render()
    {
        // The items are rebuilt rather than updated, because PlanVm values are init-only;
        // rebuilding also resets each card's IsExpanded to collapsed.
        _plans.Clear();
        foreach (var p in _raw)
        {
            var showYearly = _yearly && p.HasYearly;
            // Price is empty only when there is no monthly amount and no yearly option. With
            // yearly selected, a monthly-only plan still shows its "/mo" price.
            var price = string.IsNullOrEmpty(p.PricingMonthlyAmount) && !p.HasYearly
                ? ""
                : showYearly ? p.YearlyPriceDisplay + "/yr" : p.MonthlyPriceDisplay + "/mo";
            _plans.Add(new PlanVm
            {
                Title = p.Title ?? p.Label ?? p.Id,
                Price = price,
                Description = p.Description ?? "",
                FeaturesText = p.Features is { Count: > 0 } ? "• " + string.Join("\n• ", p.Features) : "",
                CtaText = p.CtaText ?? "Choose",
                Tag = p.TagText ?? "",
                SavingsText = showYearly && p.YearlySavingsPercent > 0 ? $"Save {p.YearlySavingsPercent}% vs paying monthly" : "",
                CheckoutUrl = showYearly ? p.CheckoutYearly ?? p.CheckoutMonthly : p.CheckoutMonthly,
                RequiresAuth = p.RequiresAuth ?? false,
                Collapsible = string.Equals(p.Id, "free", StringComparison.OrdinalIgnoreCase),
            });
        }
    }

    private void OnHeaderClick(object sender, MouseButtonEventArgs e)
    {
        // Only collapsible cards toggle; the IsExpanded setter notifies every property that
        // depends on it.
        if ((sender as FrameworkElement)?.DataContext is PlanVm vm && vm.Collapsible)
            vm.IsExpanded = !vm.IsExpanded;
    }

    private void OnBillingChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return; // initial toggle fires during XAML init
        // IsChecked is bool?, so null counts as monthly.
        _yearly = YearlyRadio.IsChecked == true;
        Render();
    }

    private void OnChoose(object sender, RoutedEventArgs e)
    {
        // Each Choose button carries its PlanVm in Tag.
        if ((sender as Button)?.Tag is not PlanVm vm) return;
        if (vm.RequiresAuth && !_auth.IsLoggedIn)
        {
            StatusText.Text = "Sign in first to upgrade.";
            return;
        }
        if (string.IsNullOrEmpty(vm.CheckoutUrl))
        {
            OpenUrl("https://product-site.example/#pricing");
            return;
        }
        OpenUrl(AppendCheckoutIdentity(vm.CheckoutUrl));
    }

    /// <summary>Pre-tag the Stripe checkout with this signed-in user's id and email.</summary>
    private string AppendCheckoutIdentity(string url)
    {
        // Adds whichever of user id and email is present; with neither, the url is returned
        // unchanged. For a url ending "pay?p=1" with id "u1" and no email, the result ends
        // "pay?p=1&client_reference_id=u1".
        var query = "";
        var userId = _auth.UserId;
        if (!string.IsNullOrEmpty(userId))
            query += "client_reference_id=" + Uri.EscapeDataString(userId);
        var email = _auth.UserEmail;
        if (!string.IsNullOrEmpty(email))
        {
            if (query.Length > 0) query += "&";
            query += "prefilled_email=" + Uri.EscapeDataString(email);
        }
        if (query.Length == 0) return url;
        var separator = url.Contains('?') ? "&" : "?";
        return url + separator + query;
    }

    /// <summary>
    /// Handles three outcomes: a portal URL is opened; a NoStripeCustomer result explains where the
    /// subscription is managed, based on Provider; anything else shows a retry message.
    /// </summary>
    private async void OnManageSubscription(object sender, RoutedEventArgs e)
    {
        if (!_auth.IsLoggedIn)
        {
            StatusText.Text = "Sign in first to manage your subscription.";
            return;
        }
        StatusText.Text = "Opening…";
        var result = await _auth.RequestBillingPortalAsync();
        if (!string.IsNullOrEmpty(result.Url))
        {
            OpenUrl(result.Url);
            StatusText.Text = "Manage your subscription in the browser.";
            return;
        }
        if (result.NoStripeCustomer)
        {
            StatusText.Text = result.Provider switch
            {
                "apple" => "You subscribed on the App Store — manage it there.",
                "google" => "You subscribed on Google Play — manage it there.",
                _ => "No subscription to manage here.",
            };
            return;
        }
        StatusText.Text = "Couldn't open the billing portal. Please try again.";
    }

    private static void OpenUrl(string url)
    {
        // Shell execution hands the URL to the default handler; failures are swallowed so UI
        // handlers don't throw.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Card view model: display values are init-only, and IsExpanded is the only mutable state. The
    /// layout properties are computed from Collapsible and IsExpanded.
    /// </summary>
    public sealed class PlanVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to false, so a collapsible card starts collapsed after each Render.
        /// </summary>
        private bool _isExpanded;

        public string Title { get; init; } = "";
        public string Price { get; init; } = "";
        public string Description { get; init; } = "";
        public string FeaturesText { get; init; } = "";
        public string CtaText { get; init; } = "Choose";
        public string Tag { get; init; } = "";
        public string SavingsText { get; init; } = "";
        /// <summary>
        /// Computed only from init-only values, so it never needs a change notification.
        /// </summary>
        public Visibility TagVisibility => string.IsNullOrWhiteSpace(Tag) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility SavingsVisibility => string.IsNullOrWhiteSpace(SavingsText) ? Visibility.Collapsed : Visibility.Visible;
        public string? CheckoutUrl { get; init; }
        public bool RequiresAuth { get; init; }

        // Only the free plan is collapsible; paid plans stay always expanded.
        public bool Collapsible { get; init; }
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Returning early on the same value avoids redundant notifications. The properties
                // raised below are exactly those that read IsExpanded; without them, bindings
                // would keep stale values.
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnChanged(nameof(IsExpanded));
                OnChanged(nameof(DetailsVisibility));
                OnChanged(nameof(CompactPriceVisibility));
                OnChanged(nameof(CardMinHeight));
                OnChanged(nameof(ChevronGlyph));
            }
        }

        /// <summary>
        /// A non-collapsible card always shows its details and never shows the compact price. A
        /// collapsible card shows the compact price only while collapsed.
        /// </summary>
        public Visibility DetailsVisibility => Collapsible && !IsExpanded ? Visibility.Collapsed : Visibility.Visible;
        public Visibility CompactPriceVisibility => Collapsible && !IsExpanded ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ChevronVisibility => Collapsible ? Visibility.Visible : Visibility.Collapsed;
        public System.Windows.Input.Cursor HeaderCursor => Collapsible ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;

        public string? HeaderToolTip => Collapsible ? "Click to show or hide plan details" : null;

        /// <summary>No minimum height for a collapsed card, so it can shrink to its header.</summary>
        public double CardMinHeight => (!Collapsible || IsExpanded) ? 300 : 0;

        // Segoe MDL2 chevron: up when expanded, down when collapsed.
        public string ChevronGlyph => IsExpanded ? "\uE70E" : "\uE70D";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
