namespace Pelbevio.Browser.Core;

/// <summary>
/// Durable information about one recoverable tab.
/// </summary>
public sealed record TabRestorationState(
    Guid Id,
    Uri? LastCommittedUri,
    string Title);

/// <summary>
/// Platform-neutral hibernation policy for a browser tab.
/// </summary>
public sealed class TabLifecycle
{
    public Guid Id { get; }
    public long LastActiveTicks { get; private set; }
    public string Title { get; private set; } = "New tab";
    public bool IsActive { get; private set; }
    public bool IsHibernated { get; private set; }
    public Uri? LastCommittedUri { get; private set; }

    /// <summary>
    /// Default idle time before an inactive tab may hibernate; callers can
    /// pass a different value.
    /// </summary>
    public static readonly TimeSpan DefaultSleepAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A new tab starts active, with its creation time as its last activity.
    /// </summary>
    public TabLifecycle(Guid id, long createdAtTicks)
    {
        Id = id;
        LastActiveTicks = createdAtTicks;
        IsActive = true;
    }

    public void UpdatePage(Uri? uri, string? title)
    {
        LastCommittedUri = uri;
        // A blank title falls back to the host, or to "New tab" when there is no address.
        Title = string.IsNullOrWhiteSpace(title) ? (uri?.Host ?? "New tab") : title.Trim();
    }

    /// <summary>Marks the tab as foreground work and live again.</summary>
    public void Activate(long nowTicks)
    {
        LastActiveTicks = nowTicks;
        IsActive = true;
        // Only Activate clears hibernation.
        IsHibernated = false;
    }

    /// <summary>Marks the tab as inactive but not necessarily hibernated.</summary>
    public void Deactivate(long nowTicks)
    {
        LastActiveTicks = nowTicks;
        IsActive = false;
    }

    /// <summary>
    /// Idle time is measured in caller ticks. At 1000 ticks per second, 900000 idle ticks is 900
    /// seconds and meets the 15-minute default.
    /// </summary>
    public bool ShouldHibernate(
        long nowTicks,
        long ticksPerSecond,
        TimeSpan? sleepAfter = null)
    {
        // Active or already hibernated tabs, a clock earlier than the last activity, and a
        // non-positive tick rate all report false.
        if (IsActive || IsHibernated || nowTicks < LastActiveTicks || ticksPerSecond <= 0)
        {
            return false;
        }

        // Division as double keeps fractional seconds, so an idle time just short of the limit
        // does not round up.
        var idleSeconds = (nowTicks - LastActiveTicks) / (double)ticksPerSecond;
        return idleSeconds >= (sleepAfter ?? DefaultSleepAfter).TotalSeconds;
    }

    public TabRestorationState Hibernate()
    {
        // Idle time is not rechecked here. Only active tabs are refused.
        if (IsActive)
        {
            throw new InvalidOperationException("An active tab cannot be hibernated.");
        }

        IsHibernated = true;
        return new TabRestorationState(Id, LastCommittedUri, Title);
    }
}
