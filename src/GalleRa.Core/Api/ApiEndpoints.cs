using System.Text.Json;

namespace GalleRa.Core.Api;

/// <summary>
/// Failover order for the control API base addresses: prefer the last base
/// that worked, re-trying the primary once its window has elapsed.
/// </summary>
public sealed class ApiEndpoints
{
    public static readonly IReadOnlyList<string> DefaultBases =
    [
        "https://api.tunnelservice.example",
        "https://203.0.113.10:8230",
        "https://203.0.113.11:8230",
    ];

    /// <summary>How long we stay on a fallback base before re-trying the primary.</summary>
    public static readonly TimeSpan RetryPrimaryAfter = TimeSpan.FromMinutes(10);

    private readonly object _lock = new();
    private readonly Func<DateTimeOffset> _now;
    private int _active;
    private DateTimeOffset? _fellBackAt;

    public IReadOnlyList<string> Bases { get; }
    public event Action<string>? ActiveChanged;

    public ApiEndpoints(
        IReadOnlyList<string>? bases = null,
        string? lastWorking = null,
        Func<DateTimeOffset>? now = null)
    {
        Bases = bases ?? DefaultBases;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        var idx = lastWorking is null ? -1 : IndexOf(lastWorking);
        if (idx > 0) { _active = idx; _fellBackAt = _now(); }
    }

    public string Active { get { lock (_lock) return Bases[_active]; } }

    /// <summary>
    /// Order to try for one request: primary first while it's presumed healthy
    /// (or its re-try window has elapsed), otherwise the sticky active base first
    /// followed by the rest. Every base is always tried.
    /// </summary>
    public IReadOnlyList<int> Order()
    {
        lock (_lock)
        {
            var retryPrimary = _active != 0
                && _fellBackAt is { } at
                && _now() - at >= RetryPrimaryAfter;
            if (_active == 0 || retryPrimary)
                return new[] { 0 }.Concat(Enumerable.Range(1, Bases.Count - 1)).ToList();
            return new List<int> { _active }
                .Concat(Enumerable.Range(0, Bases.Count).Where(i => i != _active)).ToList();
        }
    }

    public void MarkWorking(int index)
    {
        string? changed = null;
        lock (_lock)
        {
            if (index == 0) { _fellBackAt = null; }
            else
            {
                // Stay on a fallback for the whole re-try window instead of
                // flip-flopping back to a dead primary on every request.
                var coolingDown = index == _active
                    && _fellBackAt is { } at
                    && _now() - at < RetryPrimaryAfter;
                if (!coolingDown) _fellBackAt = _now();
            }
            if (index != _active) { _active = index; changed = Bases[index]; }
        }
        if (changed is not null) ActiveChanged?.Invoke(changed);
    }

    private int IndexOf(string b)
    {
        for (var i = 0; i < Bases.Count; i++)
            if (string.Equals(Bases[i], b, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
