/*
 * Reports the outcome of a connection test and is built through the two factory methods below.
 */
namespace BrinoRex.Identity.Admin.Models;

public class ConnectionTestResult
{
    #region Public Properties

    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ServerVersion { get; set; }
    public Dictionary<string, object>? Info { get; set; }
    public long ResponseTimeMs { get; set; }

    #endregion

    #region Factory Methods

    /// <summary>
    /// A success leaves ErrorMessage and Info null, and ServerVersion is null unless a version is
    /// passed.
    /// </summary>
    public static ConnectionTestResult Successful(long responseTimeMs, string? version = null)
    {
        return new ConnectionTestResult
        {
            Success = true,
            ResponseTimeMs = responseTimeMs,
            ServerVersion = version
        };
    }

    /// <summary>
    /// A failure carries only the message, so ResponseTimeMs stays 0 and ServerVersion and Info
    /// stay null.
    /// </summary>
    public static ConnectionTestResult Failed(string errorMessage)
    {
        return new ConnectionTestResult
        {
            Success = false,
            ErrorMessage = errorMessage
        };
    }

    #endregion
}
