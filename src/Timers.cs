using System;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK;

//================================================================================================
//  File:    Timers.cs
//  Purpose: One-shot timers that can be restarted, and the clean way to stop any of them.
//================================================================================================
// Stop() takes the field out of play first, then stops and disposes the old handle, so nothing
// else can use a timer that is being torn down.
//*************************************************************************************************
internal static class Timers
{
    // Safe on a null or already-stopped handle, and safe to call more than once.
    public static void Stop(ref CTimer timer)
    {
        CTimer stale = timer;
        // The field is cleared before stopping, so a second call, or a call made while this one
        // runs, sees null and returns.
        timer = null;
        if (stale == null)
        {
            return;
        }
        try
        {
            stale.Stop();
            stale.Dispose();
        }
        catch { }
    }
}

//*************************************************************************************************
// A one-shot that can be rescheduled in place.
//
// The timer is created once and reset on every restart rather than replaced.
//*************************************************************************************************
internal sealed class RestartableTimer
{
    private readonly int _delayMs;
    private readonly Action _action;

    private CTimer _timer;
    private bool _pending;
    private readonly object _lock = new object();

    public RestartableTimer(int delayMs, Action action)
    {
        _delayMs = delayMs;
        _action = action;
    }

    // Start it, or push the fire time out again because something just happened.
    public void Restart()
    {
        lock (_lock)
        {
            _pending = true;
            if (_timer == null)
            {
                // The first Restart creates the timer already running; later ones only reset it,
                // so one handle serves every restart until Cancel.
                _timer = new CTimer(delegate (object o) { Fire(); }, _delayMs);
                return;
            }
            _timer.Reset(_delayMs);
        }
    }

    // True when it had not fired yet and has now been stopped.
    public bool Cancel()
    {
        lock (_lock)
        {
            bool waiting = _pending;
            _pending = false;
            // Cancel disposes the timer, so the next Restart creates a new one.
            Timers.Stop(ref _timer);
            return waiting;
        }
    }

    private void Fire()
    {
        lock (_lock)
        {
            // A tick that was already queued when Cancel ran finds _pending false and does
            // nothing.
            if (!_pending)
            {
                // Cancelled between the tick and the lock.
                return;
            }
            _pending = false;
        }
        // The action runs outside the lock, so it may call Restart or Cancel without deadlocking;
        // a restart made while it runs fires again later.
        try { _action(); }
        catch (Exception e) { Log.Error("Timer action FAILED: " + e); }
    }
}
