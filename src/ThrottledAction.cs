/*
 * Rate-limits an action so that runs start at least the interval apart. A request inside the
 * interval schedules one trailing run on a CTimer, and later requests are dropped until that run
 * fires. Request, Fire and Run share _scheduled and _lastRun under _lock, and the action itself
 * runs outside the lock. The first request always runs at once, because _lastRun starts at
 * DateTime.MinValue.
 */
using System;
using Crestron.SimplSharp;

internal sealed class ThrottledAction
{
    private readonly int _intervalMs;
    private readonly Action _action;
    private readonly object _lock = new object();
    private CTimer _timer;
    private bool _scheduled;
    private DateTime _lastRun = DateTime.MinValue;

    public ThrottledAction(int intervalMs, Action action)
    {
        _intervalMs = intervalMs;
        _action = action;
    }

    public void Request()
    {
        lock (_lock)
        {
            if (_scheduled) return; // already trailing-scheduled; latest state is read at fire time

            var elapsed = (DateTime.UtcNow - _lastRun).TotalMilliseconds;
            if (elapsed < _intervalMs)
            {
                _scheduled = true;
                // Example: with a 500 ms interval and 120 ms since the last run, the wait is 380
                // ms. The floor of 1 keeps the wait positive.
                var wait = Math.Max(1, _intervalMs - (int)elapsed);
                if (_timer == null)
                    _timer = new CTimer(o => Fire(), wait);
                else
                    _timer.Reset(wait);
                return;
            }
            _lastRun = DateTime.UtcNow;
        }
        Run();
    }

    private void Fire()
    {
        lock (_lock)
        {
            if (!_scheduled) return;
            _scheduled = false;
            _lastRun = DateTime.UtcNow;
        }
        Run();
    }

    // Every action funnels through here so that an exception is reported
    // instead of escaping the timer callback.
    private void Run()
    {
        try { _action(); }
        catch (Exception ex) { Log.Error("Timer action FAILED: " + ex); }
    }
}
