/*
 * Readies the SQLitePCLRaw native provider once per process before SQLite storage is used, and
 * refuses outright in browser WebAssembly. A volatile flag checked before and inside a lock keeps
 * repeated calls cheap and lets only one thread initialize.
 */
#nullable enable

using System;
using System.Threading;

namespace BrinoRex.Identity.Storage;

internal static class SQLitePclRuntime
{
    private const string MissingProviderMessage = "You need to call SQLitePCL.raw.SetProvider";

    private static int _initialized;

    public static void EnsureInitialized()
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("SQLite storage is not available in browser-hosted WebAssembly. Use browser storage instead.");
        }

        if (Volatile.Read(ref _initialized) == 1)
        {
            return;
        }

        lock (typeof(SQLitePCL.raw))
        {
            // A thread that waited on the lock finds the flag already set here and returns.
            if (Volatile.Read(ref _initialized) == 1)
            {
                return;
            }

            // Batteries.Init runs only when no provider is set, so a provider configured earlier
            // is kept.
            if (!HasProvider())
            {
                SQLitePCL.Batteries.Init();
            }

            // Force SQLitePCLRaw to bind the configured native provider explicitly.
            _ = SQLitePCL.raw.sqlite3_libversion_number();
            Volatile.Write(ref _initialized, 1);
        }
    }

    private static bool HasProvider()
    {
        try
        {
            // Any other exception propagates out of EnsureInitialized and leaves the flag unset.
            _ = SQLitePCL.raw.sqlite3_libversion_number();
            return true;
        }
        catch (Exception ex) when (IsMissingProvider(ex))
        {
            return false;
        }
    }

    private static bool IsMissingProvider(Exception ex)
    {
        return ex.Message.Contains(MissingProviderMessage, StringComparison.Ordinal);
    }
}
