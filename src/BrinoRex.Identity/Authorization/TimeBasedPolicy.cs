/*
 * Allows access only within a daily time window and, optionally, on listed days of the week. The
 * check uses the current moment in a configured time zone, which is UTC by default. It reads
 * neither the user nor the resource, so its result depends only on when it is called.
 */
using BrinoRex.Core.Identity;
using System.Collections.Generic;

namespace BrinoRex.Identity.Authorization;

/// <summary>
/// Policy based on time of day or day of week
/// </summary>
public class TimeBasedPolicy : AbacPolicyBase
{
    private readonly TimeOnly _startTime;
    private readonly TimeOnly _endTime;
    private readonly DayOfWeek[]? _allowedDays;
    private readonly TimeZoneInfo _timeZone;

    public TimeBasedPolicy(
        TimeOnly startTime,
        TimeOnly endTime,
        DayOfWeek[]? allowedDays = null,
        TimeZoneInfo? timeZone = null)
    {
        _startTime = startTime;
        _endTime = endTime;
        _allowedDays = allowedDays;
        // Without a time zone, both the window and the day names are read in UTC.
        _timeZone = timeZone ?? TimeZoneInfo.Utc;
    }

    public override string Name => "TimeBased";
    public override string Description => $"Access allowed {_startTime}-{_endTime}" 
        + (_allowedDays != null ? $" on {string.Join(", ", _allowedDays)}" : "");

    public override bool Evaluate<TResource>(ICurrentUser user, TResource? resource, IDictionary<string, object?>? context)
        where TResource : default
    {
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone);
        var currentTime = TimeOnly.FromDateTime(now);
        // The day is taken from the converted local date and checked before the time. So with a
        // 22:00–06:00 window allowed only on Friday, Saturday 02:00 is denied.
        var currentDay = now.DayOfWeek;

        // Check day of week
        if (_allowedDays != null && !_allowedDays.Contains(currentDay))
        {
            SetDenialReason($"Access not allowed on {currentDay}");
            return false;
        }

        // Check time range
        bool timePassed;
        // Both ends of the window are inclusive. When start is later than end, the window wraps
        // past midnight: for 22:00–06:00, 23:30 and 05:00 pass and 12:00 fails. When start equals
        // end, only that exact instant passes.
        if (_startTime <= _endTime)
        {
            // Normal range (e.g., 09:00 - 17:00)
            timePassed = currentTime >= _startTime && currentTime <= _endTime;
        }
        else
        {
            // Overnight range (e.g., 22:00 - 06:00)
            timePassed = currentTime >= _startTime || currentTime <= _endTime;
        }

        if (!timePassed)
        {
            // The reason reports the time that was checked, in the configured zone, next to the
            // allowed window.
            SetDenialReason($"Access not allowed at {currentTime}. Allowed: {_startTime}-{_endTime}");
            return false;
        }

        return true;
    }
}
