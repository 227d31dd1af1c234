namespace BrinoRex.Core.Services;

/// <summary>
/// Reads and writes the system clipboard as text.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Gets the clipboard text, or null when it can't be read.
    /// </summary>
    ValueTask<string?> GetTextAsync();

    /// <summary>
    /// Puts text on the clipboard.
    /// </summary>
    ValueTask SetTextAsync(string text);
}
