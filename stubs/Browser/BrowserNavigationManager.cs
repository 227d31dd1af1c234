// Stand-in for the browser's address bar and history behind Blazor's NavigationManager: it starts at a base
// URI and URI, and NavigateTo records the absolute target, moves Uri there (with the entry's history state) and
// raises LocationChanged.
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Stubs.Browser;

/// <summary>
/// A <see cref="NavigationManager"/> for a page that is not hosted by a browser.
/// </summary>
public sealed class BrowserNavigationManager : NavigationManager
{
    private readonly List<string> _history = new();

    /// <summary>
    /// Opens <paramref name="uri"/> (default: the base URI) under <paramref name="baseUri"/>.
    /// </summary>
    public BrowserNavigationManager(string baseUri = "https://localhost/", string? uri = null)
    {
        Initialize(baseUri, uri ?? baseUri);
        _history.Add(Uri);
    }

    /// <summary>
    /// The absolute URIs visited, oldest first.
    /// </summary>
    public IReadOnlyList<string> History => _history;

    /// <inheritdoc />
    protected override void NavigateToCore(string uri, NavigationOptions options)
    {
        var absolute = ToAbsoluteUri(uri).AbsoluteUri;
        if (options.ReplaceHistoryEntry)
            _history[^1] = absolute;
        else
            _history.Add(absolute);
        Uri = absolute;
        HistoryEntryState = options.HistoryEntryState;
        NotifyLocationChanged(isInterceptedLink: false);
    }
}
