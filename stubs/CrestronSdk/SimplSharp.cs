// Stand-in for the host SDK: Crestron.SimplSharp (timers, worker threads, console log, Ethernet) and its CrestronIO file classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp
{
    // A timer that starts at once: one-shot (period <= 0) or periodic. Reset re-arms it, even after it fired.
    public class CTimer : IDisposable
    {
        // Started timers are kept referenced here so that an abandoned handle still fires.
        private static readonly HashSet<CTimer> Running = new HashSet<CTimer>();

        private readonly Action<object> _callback;
        private readonly object _userSpecific;
        private readonly long _period;
        private readonly System.Threading.Timer _timer;
        private bool _disposed;

        public CTimer(Action<object> callback, long dueTime) : this(callback, null, dueTime, -1) { }

        public CTimer(Action<object> callback, object userSpecific, long dueTime) : this(callback, userSpecific, dueTime, -1) { }

        public CTimer(Action<object> callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _callback = callback;
            _userSpecific = userSpecific;
            _period = repeatPeriod > 0 ? repeatPeriod : Timeout.Infinite;
            _timer = new System.Threading.Timer(Fire, null, Timeout.Infinite, Timeout.Infinite);
            Reset(dueTime);
        }

        public void Reset(long dueTime)
        {
            lock (Running)
            {
                if (_disposed) throw new ObjectDisposedException("CTimer");
                Running.Add(this);
            }
            _timer.Change(Math.Max(0, dueTime), _period);
        }

        public void Stop()
        {
            lock (Running) { Running.Remove(this); }
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            lock (Running) { _disposed = true; Running.Remove(this); }
            _timer.Dispose();
        }

        private void Fire(object unused)
        {
            if (_period == Timeout.Infinite)
            {
                lock (Running) { Running.Remove(this); }
            }
            try { _callback(_userSpecific); }
            catch (Exception e) { ErrorLog.Error("CTimer callback failed: " + e); }
        }
    }

    public static class CrestronInvoke
    {
        // Runs the callback on a thread of its own (it may block for a long time) and returns at once.
        public static void BeginInvoke(Action<object> callback, object obj = null)
        {
            Task.Factory.StartNew(() =>
            {
                try { callback(obj); }
                catch (Exception e) { ErrorLog.Error("CrestronInvoke callback failed: " + e); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }

    public static class ErrorLog
    {
        public static void Notice(string message)
        {
            Console.WriteLine("Notice: " + message);
        }

        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        // GET_MAC_ADDRESS: this machine's own address ("aa:bb:cc:dd:ee:ff") of the first up, non-loopback
        // interface with a 6-byte address; empty when there is none (or it is all zeros).
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, int adapterId)
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                byte[] bytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length != 6)
                    continue;
                if (bytes.All(b => b == 0))
                    return "";
                return string.Join(":", bytes.Select(b => b.ToString("x2")));
            }
            return "";
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    // Plain file access on the local file system.
    public static class File
    {
        public static bool Exists(string path) { return System.IO.File.Exists(path); }
    }

    public static class Directory
    {
        public static bool Exists(string path) { return System.IO.Directory.Exists(path); }

        public static void CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); }
    }

    public static class Path
    {
        public static string Combine(string path1, string path2) { return System.IO.Path.Combine(path1, path2); }
    }

    public sealed class FileInfo
    {
        private readonly string _path;

        public FileInfo(string path) { _path = path; }

        public long Length { get { return new System.IO.FileInfo(_path).Length; } }
    }

    // Derived from the System.IO classes so that they are accepted wherever those are (e.g. by JsonTextReader).
    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(string path) : base(path) { }

        public StreamReader(System.IO.Stream stream, System.Text.Encoding encoding) : base(stream, encoding) { }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append) : base(path, append) { }
    }

    public class MemoryStream : System.IO.MemoryStream
    {
        public MemoryStream(byte[] buffer, int index, int count, bool writable) : base(buffer, index, count, writable) { }
    }
}
