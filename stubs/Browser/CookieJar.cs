// Stand-in for the browser's cookie store behind document.cookie: setting parses a Set-Cookie-style string
// (name=value; expires; max-age; path), a past expiry or max-age <= 0 deletes, and reading lists the live
// cookies whose path matches the page's path as "name=value; name2=value2".
using System.Globalization;

namespace BrinoRex.Stubs.Browser;

internal sealed class CookieJar(Func<string> pageUri)
{
    private sealed record Cookie(string Name, string Value, string Path, DateTimeOffset? Expires);

    private readonly List<Cookie> _cookies = new();

    public string Get()
    {
        var path = new Uri(pageUri()).AbsolutePath;
        lock (_cookies)
        {
            _cookies.RemoveAll(c => c.Expires <= DateTimeOffset.UtcNow);
            return string.Join("; ", _cookies
                .Where(c => PathMatches(path, c.Path))
                .OrderByDescending(c => c.Path.Length)
                .Select(c => c.Name.Length == 0 ? c.Value : $"{c.Name}={c.Value}"));
        }
    }

    public void Set(string cookieString)
    {
        var parts = cookieString.Split(';');
        var pair = parts[0];
        var eq = pair.IndexOf('=');
        var name = eq < 0 ? "" : pair[..eq].Trim();
        var value = (eq < 0 ? pair : pair[(eq + 1)..]).Trim();
        string? path = null;
        DateTimeOffset? expires = null, maxAgeExpires = null;
        // Only expires, max-age and path are read; unlike a browser, Domain is ignored and cookies
        // are not kept per host.
        foreach (var attribute in parts.Skip(1))
        {
            var i = attribute.IndexOf('=');
            var key = (i < 0 ? attribute : attribute[..i]).Trim().ToLowerInvariant();
            var arg = i < 0 ? "" : attribute[(i + 1)..].Trim();
            if (key == "expires" && DateTimeOffset.TryParse(arg, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var date))
                expires = date;
            else if (key == "max-age" && long.TryParse(arg, out var seconds))
                maxAgeExpires = seconds <= 0 ? DateTimeOffset.MinValue : DateTimeOffset.UtcNow.AddSeconds(seconds);
            else if (key == "path" && arg.StartsWith('/'))
                path = arg;
        }
        path ??= DefaultPath(new Uri(pageUri()).AbsolutePath);
        var expiry = maxAgeExpires ?? expires;
        lock (_cookies)
        {
            // Unlike a browser, which keeps a replaced cookie's creation time, a replaced cookie
            // here moves last among cookies with equal-length paths.
            _cookies.RemoveAll(c => c.Name == name && c.Path == path);
            if (!(expiry <= DateTimeOffset.UtcNow))
                _cookies.Add(new Cookie(name, value, path, expiry));
        }
    }

    // RFC 6265 5.1.4: the directory of the page's path.
    private static string DefaultPath(string pagePath)
    {
        var last = pagePath.LastIndexOf('/');
        return last <= 0 ? "/" : pagePath[..last];
    }

    private static bool PathMatches(string pagePath, string cookiePath)
        => pagePath == cookiePath
           || (pagePath.StartsWith(cookiePath, StringComparison.Ordinal)
               && (cookiePath.EndsWith('/') || pagePath[cookiePath.Length] == '/'));
}
