/*
 * Builds and keeps current an Avalonia settings view for workspace integrations: three summary
 * counts, one card per provider with connect and disconnect actions, and up to five
 * approved-source cards. The constructor builds the control tree once and renders an empty status.
 * InitializeAsync must then attach the integrations and auth services, subscribe to change events
 * and start a first refresh. Each Render clears and rebuilds the provider and source rows from an
 * IntegrationStatus, so only the metric text blocks, hosts, footer and status line persist. A
 * _busy flag, set through SetBusy around refresh and disconnect, blocks overlapping operations and
 * disables row buttons.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Quavimex.Models;
using Quavimex.Services;

namespace Quavimex.UI;

public sealed class ConnectionsSettingsPanel
{
    /// <summary>
    /// Caps how many source rows BuildSourceRows shows; with 8 sources, 5 rows appear and the
    /// footer reads "Showing 5 of 8 approved sources".
    /// </summary>
    private const int VisibleSourceLimit = 5;
    /// <summary>
    /// The metric text blocks are created once and kept, so Render only swaps their text and colour
    /// instead of rebuilding the summary card.
    /// </summary>
    private readonly TextBlock _connectedProvidersText;
    private readonly TextBlock _approvedSourcesText;
    private readonly TextBlock _needsAttentionText;
    /// <summary>
    /// The row hosts are cleared and refilled on every render; their children are never reused.
    /// </summary>
    private readonly StackPanel _providersHost;
    private readonly StackPanel _sourcesHost;
    private readonly TextBlock _sourcesFooterText;
    /// <summary>
    /// Status line shared by refresh, connect and disconnect; the latest ShowStatus call decides
    /// what it shows.
    /// </summary>
    private readonly TextBlock _status;
    private readonly Button _refreshButton;
    /// <summary>
    /// Null until InitializeAsync runs; RefreshAsync, DisconnectAsync and SetBusy check it, so the
    /// panel stays inert before then.
    /// </summary>
    private IIntegrationsService _integrationsService;
    private IAuthenticationService _authService;
    /// <summary>
    /// Cached from the last refresh and read while rendering; it starts false, so an empty provider
    /// list shows the sign-in prompt until a refresh finds the user authenticated.
    /// </summary>
    private bool _isAuthenticated;
    /// <summary>
    /// Changed only through SetBusy, because row buttons read it when they are built and must be
    /// rebuilt when it flips.
    /// </summary>
    private bool _busy;

    public ConnectionsSettingsPanel()
    {
        _connectedProvidersText = UiPalette.TextBlock("0", 12, FontWeight.SemiBold, UiPalette.Accent);
        _approvedSourcesText = UiPalette.TextBlock("0", 12, FontWeight.SemiBold, UiPalette.Accent);
        _needsAttentionText = UiPalette.TextBlock("0", 12, FontWeight.SemiBold, UiPalette.Accent);
        _providersHost = new StackPanel { Spacing = 10 };
        _sourcesHost = new StackPanel { Spacing = 10 };
        _sourcesFooterText = UiPalette.TextBlock(string.Empty, 12, default, UiPalette.MutedText);
        _sourcesFooterText.IsVisible = false;
        _status = UiPalette.TextBlock("Connections sync with Quavimex.", 12, default, UiPalette.MutedText);
        _refreshButton = SmallButton("Refresh");
        AutomationProperties.SetName(_refreshButton, "Refresh workspace connections");
        // Repeated clicks do not stack refreshes, because RefreshAsync returns at once while busy.
        _refreshButton.Click += async (_, _) => await RefreshAsync();

        View = BuildView();
        // The first render runs before any service is attached, which gives placeholder rows and
        // zero counts from IntegrationStatus.Empty.
        Render(IntegrationStatus.Empty);
    }

    public Control View { get; }

    /// <summary>
    /// Services are stored before anything else so SetBusy and the event handler can use them. The
    /// cached Current is shown at once while the network refresh runs. Calling this twice
    /// subscribes the handler a second time.
    /// </summary>
    public async Task InitializeAsync(IIntegrationsService integrationsService, IAuthenticationService authService)
    {
        _integrationsService = integrationsService;
        _authService = authService;
        integrationsService.IntegrationsChanged += OnIntegrationsChanged;
        Render(integrationsService.Current);
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // A refresh requested while another operation is busy is dropped, not queued.
        if (_integrationsService is null || _busy)
        {
            return;
        }

        // SetBusy rebuilds the provider rows, so their buttons are disabled before the first
        // await.
        SetBusy(true);
        ShowStatus("Refreshing…", UiPalette.MutedText);
        try
        {
            // Authentication is checked first so that the failure message and the empty-provider
            // text match the current sign-in state. A missing auth service counts as signed out.
            _isAuthenticated = _authService is not null && await _authService.IsAuthenticatedAsync();
            var success = await _integrationsService.RefreshAsync();
            // Renders whatever Current holds after the attempt, whether the refresh succeeded or
            // not.
            Render(_integrationsService.Current);
            if (success)
            {
                ShowStatus("Integrations refreshed", UiPalette.Success);
            }
            else
            {
                ShowStatus(_isAuthenticated
                    ? "Could not refresh integrations. Showing the last known status."
                    : "Sign in to sync integrations.", UiPalette.Warning);
            }
        }
        finally
        {
            // Runs even if an await throws, so the panel never stays locked; the exception still
            // reaches the caller.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only removes the event subscription. The service references are kept, so a later
    /// RefreshAsync still works.
    /// </summary>
    public void Detach()
    {
        if (_integrationsService is not null)
        {
            _integrationsService.IntegrationsChanged -= OnIntegrationsChanged;
        }
    }

    private void OnIntegrationsChanged(object sender, IntegrationsChangedEventArgs e)
    {
        // Render touches controls, so it is handed to App.PostToUi rather than run inline. It uses
        // the status carried by the event rather than re-reading Current.
        App.PostToUi(() => Render(e.Status));
    }

    /// <summary>
    /// Lays out four cards in order: summary, providers, sources, and a footer whose status text
    /// fills the star column while the buttons sit in the Auto column.
    /// </summary>
    private Control BuildView()
    {
        var openButton = SmallButton("Open Integrations");
        AutomationProperties.SetName(openButton, "Open the Integrations page on quavimex.example");
        // The null-conditional call makes this button a no-op before InitializeAsync.
        openButton.Click += (_, _) => _integrationsService?.OpenIntegrations();

        var stack = new StackPanel { Spacing = 16, MaxWidth = 920 };

        var summarySection = new StackPanel { Spacing = 12 };
        summarySection.Children.Add(UiPalette.TextBlock("Workspace context", 18, FontWeight.SemiBold));
        summarySection.Children.Add(UiPalette.TextBlock(
            "Approved documents from connected providers give workspace styles their context.",
            13, default, UiPalette.MutedText));
        summarySection.Children.Add(MetricRow("Connected providers", _connectedProvidersText));
        summarySection.Children.Add(MetricRow("Approved sources", _approvedSourcesText));
        summarySection.Children.Add(MetricRow("Needs attention", _needsAttentionText));
        stack.Children.Add(UiPalette.Card(summarySection, new Thickness(22), UiPalette.Surface));

        var providersSection = new StackPanel { Spacing = 14 };
        providersSection.Children.Add(UiPalette.TextBlock("Providers", 18, FontWeight.SemiBold));
        providersSection.Children.Add(_providersHost);
        stack.Children.Add(UiPalette.Card(providersSection, new Thickness(22), UiPalette.Surface));

        var sourcesSection = new StackPanel { Spacing = 14 };
        sourcesSection.Children.Add(UiPalette.TextBlock("Approved sources", 18, FontWeight.SemiBold));
        sourcesSection.Children.Add(_sourcesHost);
        sourcesSection.Children.Add(_sourcesFooterText);
        stack.Children.Add(UiPalette.Card(sourcesSection, new Thickness(22), UiPalette.Surface));

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        footer.Children.Add(_status);
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        buttonRow.Children.Add(_refreshButton);
        buttonRow.Children.Add(openButton);
        footer.Children.Add(Place(buttonRow, 1));
        stack.Children.Add(UiPalette.Card(footer, new Thickness(18), UiPalette.SurfaceRaised));

        return stack;
    }

    /// <summary>
    /// Counts are formatted with the invariant culture. The approved-sources figure is the full
    /// list length, not the five visible rows. The attention count turns warning-coloured when
    /// above zero.
    /// </summary>
    private void Render(IntegrationStatus status)
    {
        _connectedProvidersText.Text = status.ConnectedProviderCount.ToString(CultureInfo.InvariantCulture);
        _approvedSourcesText.Text = status.Sources.Count.ToString(CultureInfo.InvariantCulture);
        _needsAttentionText.Text = status.SourceAttentionCount.ToString(CultureInfo.InvariantCulture);
        _needsAttentionText.Foreground = status.SourceAttentionCount > 0 ? UiPalette.Warning : UiPalette.Accent;
        BuildProviderRows(status.Providers);
        BuildSourceRows(status.Sources);
    }

    /// <summary>
    /// Also called from SetBusy, because each button's IsEnabled is fixed when the row is built and
    /// only a rebuild picks up a new _busy value.
    /// </summary>
    private void BuildProviderRows(IReadOnlyList<IntegrationProviderStatus> providers)
    {
        _providersHost.Children.Clear();
        if (providers.Count == 0)
        {
            _providersHost.Children.Add(UiPalette.TextBlock(_isAuthenticated
                    ? "No provider status yet. Refresh to sync integrations from Quavimex."
                    : "Sign in to sync integrations.", 13, default, UiPalette.MutedText));
            return;
        }

        foreach (var provider in providers)
        {
            _providersHost.Children.Add(BuildProviderRow(provider));
        }
    }

    private Control BuildProviderRow(IntegrationProviderStatus provider)
    {
        var info = new StackPanel { Spacing = 5 };
        info.Children.Add(UiPalette.TextBlock(provider.DisplayName, 14, FontWeight.SemiBold));
        info.Children.Add(UiPalette.TextBlock(ProviderSubtitle(provider), 13, default, UiPalette.MutedText));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        actions.Children.Add(ProviderBadge(provider));

        // Connected without reconnect gives "Reconnect" in plain style, NeedsReconnect gives
        // "Reconnect" with accent, and neither gives "Connect" with accent.
        var actionLabel = provider.Connected || provider.NeedsReconnect ? "Reconnect" : "Connect";
        var actionButton = SmallButton(actionLabel, accent: !provider.Connected || provider.NeedsReconnect);
        AutomationProperties.SetName(actionButton, actionLabel + " " + provider.DisplayName);
        // Connecting needs a configured, manageable provider. Disconnect below only needs
        // CanManage, so a connected but unconfigured provider can still be disconnected.
        actionButton.IsEnabled = !_busy && provider.CanManage && provider.Configured;
        // The handler captures this render's provider record; stale rows are thrown away on the
        // next render, along with their handlers.
        actionButton.Click += (_, _) => Connect(provider);
        actions.Children.Add(actionButton);

        if (provider.Connected || provider.NeedsReconnect)
        {
            var disconnectButton = SmallButton("Disconnect", destructive: true);
            AutomationProperties.SetName(disconnectButton, "Disconnect " + provider.DisplayName);
            disconnectButton.IsEnabled = !_busy && provider.CanManage;
            disconnectButton.Click += async (_, _) => await DisconnectAsync(provider);
            actions.Children.Add(disconnectButton);
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        grid.Children.Add(info);
        grid.Children.Add(Place(actions, 1));
        // Screen readers get one sentence per card, such as "Name. Connected. 3 approved sources",
        // built from the same helpers as the visible text.
        AutomationProperties.SetName(grid, $"{provider.DisplayName}. {ProviderStateLabel(provider)}. {ProviderSubtitle(provider)}");
        return UiPalette.Card(grid, new Thickness(14), UiPalette.SurfaceRaised);
    }

    private void BuildSourceRows(IReadOnlyList<IntegrationSourceStatus> sources)
    {
        _sourcesHost.Children.Clear();
        if (sources.Count == 0)
        {
            _sourcesFooterText.IsVisible = false;
            _sourcesHost.Children.Add(UiPalette.TextBlock("No sources approved yet. Connect a provider, then approve source documents in Quavimex.",
                13, default, UiPalette.MutedText));
            return;
        }

        // Take keeps the service's order, so the first five sources in the list are the ones
        // shown.
        var visibleSources = sources.Take(VisibleSourceLimit);
        foreach (var source in visibleSources)
        {
            _sourcesHost.Children.Add(BuildSourceRow(source));
        }

        // Negative when there are fewer sources than the limit (3 - 5 = -2) and zero at exactly
        // five; in both cases the footer is hidden and its text cleared.
        var hiddenCount = sources.Count - VisibleSourceLimit;
        _sourcesFooterText.IsVisible = hiddenCount > 0;
        _sourcesFooterText.Text = hiddenCount > 0
            ? $"Showing {VisibleSourceLimit} of {sources.Count} approved sources. Open Integrations to see them all."
            : string.Empty;
    }

    private Control BuildSourceRow(IntegrationSourceStatus source)
    {
        var info = new StackPanel { Spacing = 5 };
        // A blank title falls back to the provider name; the accessible name below repeats the
        // same fallback.
        info.Children.Add(UiPalette.TextBlock(string.IsNullOrWhiteSpace(source.Title)
            ? source.ProviderDisplayName
            : source.Title, 14, FontWeight.SemiBold));
        info.Children.Add(UiPalette.TextBlock(SourceSubtitle(source), 13, default,
            source.NeedsAttention ? UiPalette.Danger : UiPalette.MutedText));
        info.Children.Add(UiPalette.TextBlock(SourceMetaLine(source), 12, default, UiPalette.MutedText));

        // A source that needs attention swaps its provider badge for a warning "Check" badge and
        // gets a danger-coloured subtitle.
        var badge = source.NeedsAttention
            ? Badge("Check", UiPalette.Warning)
            : Badge(source.ProviderDisplayName, UiPalette.MutedText);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        grid.Children.Add(info);
        grid.Children.Add(Place(badge, 1));
        AutomationProperties.SetName(grid,
            $"{(string.IsNullOrWhiteSpace(source.Title) ? source.ProviderDisplayName : source.Title)}. {SourceSubtitle(source)}. {SourceMetaLine(source)}");
        return UiPalette.Card(grid, new Thickness(14), UiPalette.SurfaceRaised);
    }

    /// <summary>
    /// Neither sets busy nor refreshes. The connection is finished outside the app, and the panel
    /// updates on a manual refresh or an IntegrationsChanged event.
    /// </summary>
    private void Connect(IntegrationProviderStatus provider)
    {
        _integrationsService?.OpenConnect(provider.Provider);
        ShowStatus("Finish connecting " + provider.DisplayName + " in your browser, then refresh.", UiPalette.Accent);
    }

    private async Task DisconnectAsync(IntegrationProviderStatus provider)
    {
        // The busy check happens before the confirmation dialog, and the panel is not marked busy
        // while the dialog is open.
        if (_integrationsService is null || _busy)
        {
            return;
        }

        var confirmed = await MemoryLearningDialog.ShowConfirmationAsync(
            "Disconnect " + provider.DisplayName,
            "Workspace styles using approved sources from " + provider.DisplayName + " may lose context.",
            "Disconnect");
        // Cancelling leaves the status line and rows untouched.
        if (!confirmed)
        {
            return;
        }

        SetBusy(true);
        try
        {
            var success = await _integrationsService.DisconnectAsync(provider.Provider);
            // Re-renders from Current whether or not the disconnect succeeded.
            Render(_integrationsService.Current);
            ShowStatus(success ? provider.DisplayName + " disconnected" : "Could not disconnect " + provider.DisplayName,
                success ? UiPalette.Success : UiPalette.Danger);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only provider rows are rebuilt, since only they carry buttons tied to _busy. They are
    /// rebuilt from Current, not from the last rendered status.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _refreshButton.IsEnabled = !busy;
        if (_integrationsService is not null)
        {
            BuildProviderRows(_integrationsService.Current.Providers);
        }
    }

    private void ShowStatus(string message, Avalonia.Media.IBrush brush)
    {
        _status.Text = message;
        _status.Foreground = brush;
    }

    /// <summary>
    /// Checks run in a fixed order: unconfigured, then needs reconnect (showing LastError when
    /// present), then connected, then not manageable, then "Not connected.". A connected provider
    /// with workspace "Design" and 3 sources gives "Design · 3 approved sources"; without a
    /// workspace name the account name is used.
    /// </summary>
    private static string ProviderSubtitle(IntegrationProviderStatus provider)
    {
        if (!provider.Configured)
        {
            return "Provider credentials are not configured.";
        }

        if (provider.NeedsReconnect)
        {
            return string.IsNullOrWhiteSpace(provider.LastError) ? "Reconnect to restore access." : provider.LastError;
        }

        if (provider.Connected)
        {
            var sources = SourcesLabel(provider.ApprovedSourcesCount);
            if (!string.IsNullOrWhiteSpace(provider.WorkspaceName))
            {
                return provider.WorkspaceName + " · " + sources;
            }
            if (!string.IsNullOrWhiteSpace(provider.AccountName))
            {
                return provider.AccountName + " · " + sources;
            }
            return sources;
        }

        if (!provider.CanManage)
        {
            return "Ask a workspace owner to connect this provider.";
        }

        return "Not connected.";
    }

    private static string SourcesLabel(int count)
    {
        // Singular only for exactly 1; zero reads "0 approved sources".
        return count == 1 ? "1 approved source" : $"{count} approved sources";
    }

    /// <summary>
    /// NeedsReconnect is checked before Connected, so a provider flagged both reads "Reconnect";
    /// ProviderBadge uses the same order.
    /// </summary>
    private static string ProviderStateLabel(IntegrationProviderStatus provider)
    {
        if (provider.NeedsReconnect)
        {
            return "Reconnect";
        }
        if (!provider.Connected)
        {
            return "Off";
        }
        return "Connected";
    }

    private static Control ProviderBadge(IntegrationProviderStatus provider)
    {
        if (provider.NeedsReconnect)
        {
            return Badge("Reconnect", UiPalette.Warning);
        }
        if (!provider.Connected)
        {
            return Badge("Off", UiPalette.MutedText);
        }
        return Badge("Connected", UiPalette.Accent);
    }

    private static string SourceSubtitle(IntegrationSourceStatus source)
    {
        // A source error replaces the provider and URL line entirely.
        if (!string.IsNullOrWhiteSpace(source.LastError))
        {
            return source.LastError;
        }
        if (!string.IsNullOrWhiteSpace(source.Url))
        {
            return source.ProviderDisplayName + " · " + source.Url;
        }
        return source.ProviderDisplayName;
    }

    private static string SourceMetaLine(IntegrationSourceStatus source)
    {
        // Parts are joined with " · "; a source with content type "Doc" and no fetch status or
        // timestamp gives "Doc · Never fetched".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(source.ContentType))
        {
            parts.Add(source.ContentType);
        }
        parts.Add(string.IsNullOrWhiteSpace(source.LastFetchStatus) ? "Never fetched" : "Last fetch: " + source.LastFetchStatus);
        var stamp = FormatTimestamp(source.LastFetchedAt);
        if (stamp is not null)
        {
            parts.Add(stamp);
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Blank input returns null so the caller leaves out the timestamp. Strings without an offset
    /// are taken as UTC, converted to local time and formatted in the current culture. Unparseable
    /// strings are shown unchanged.
    /// </summary>
    private static string FormatTimestamp(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (!System.DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return value;
        }
        return parsed.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.CurrentCulture);
    }

    private static Control Badge(string text, Avalonia.Media.IBrush foreground)
    {
        // Every badge sits on the SurfaceAlt background; only the text colour varies.
        return UiPalette.Pill(UiPalette.TextBlock(text, 12, FontWeight.SemiBold, foreground), UiPalette.SurfaceAlt);
    }

    /// <summary>
    /// Label in the star column on the left, the shared value text block in a pill in the Auto
    /// column on the right.
    /// </summary>
    private static Control MetricRow(string label, TextBlock valueText)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        grid.Children.Add(UiPalette.TextBlock(label, 13, default, UiPalette.MutedText));
        grid.Children.Add(Place(UiPalette.Pill(valueText, null), 1));
        return grid;
    }

    private static Button SmallButton(string text, bool accent = false, bool destructive = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(12, 7),
            MinHeight = 34,
            CornerRadius = UiPalette.ControlRadius,
            BorderThickness = new Thickness(1),
            BorderBrush = UiPalette.Hairline,
            Background = UiPalette.SurfaceAlt,
            Foreground = destructive ? UiPalette.Danger : UiPalette.Text
        };
        // Accent styling overrides the destructive foreground, so a button marked both shows
        // AccentText.
        if (accent)
        {
            button.Background = UiPalette.Accent;
            button.BorderBrush = UiPalette.Accent;
            button.Foreground = UiPalette.AccentText;
        }
        return button;
    }

    /// <summary>
    /// Sets the Grid.Column attached property and returns the same control, so it can be passed
    /// straight to Children.Add; controls not placed stay in column 0.
    /// </summary>
    private static T Place<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }
}
