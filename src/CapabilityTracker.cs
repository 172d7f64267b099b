/// <summary>
/// Tracks the capability text a device resolves against the one it was
/// registered with.
/// </summary>
internal sealed class CapabilityTracker
{
    private readonly string _registered;
    private string _latest;
    private bool _changed;
    /// <summary>
    /// Kept apart from _changed: the warning is given once per tracker, while the change flag is
    /// raised again on each new value.
    /// </summary>
    private bool _warned;
    private readonly object _lock = new object();

    public CapabilityTracker(string registered)
    {
        _registered = registered;
        _latest = registered;
    }

    public string Latest
    {
        get { lock (_lock) return _latest; }
    }

    /// <returns>
    /// True once, when the device must announce its capabilities again; false while nothing has
    /// changed. Reading the flag clears it.
    /// </returns>
    public bool TakeChanged()
    {
        lock (_lock)
        {
            bool changed = _changed;
            _changed = false;
            return changed;
        }
    }

    /// <summary>
    /// Sets the capability text for this pass and reports whether it should be warned about. The
    /// warning happens once: later passes that still resolve differently stay quiet.
    /// </summary>
    /// <returns>True the first time a capability text differing from the registered one is noted.</returns>
    public bool Note(string latest)
    {
        lock (_lock)
        {
            // Compared with the last value noted, not the registered one, so each distinct change
            // is reported to TakeChanged once.
            if (latest != _latest)
            {
                _latest = latest;
                _changed = true;
            }
            // Compared with the registered text, so flipping back to the registered value sets
            // _changed but never warns.
            if (latest != _registered && !_warned)
            {
                _warned = true;
                return true;
            }
            return false;
        }
    }
}
