using System;
using System.Runtime.ExceptionServices;
using System.Threading;

/// <summary>
/// A job's named mutex, taken and held by a thread of its own. A mutex belongs to the thread that
/// took it, and an async job ends on another thread than the one it began on, so the job itself
/// could never let it go; Dispose lets it go from whatever thread the job ends on.
/// </summary>
sealed class HeldMutex : IDisposable
{
    readonly string name;
    readonly ManualResetEventSlim letGo = new ManualResetEventSlim();
    Thread owner;

    public HeldMutex(string name)
    {
        this.name = name;
    }

    public bool WaitOne(TimeSpan timeout) => WaitOne((int)timeout.TotalMilliseconds);

    public bool WaitOne(int millisecondsTimeout, bool exitContext) => WaitOne(millisecondsTimeout);

    /// <summary>Takes the mutex within the timeout; false when another run holds it.</summary>
    public bool WaitOne(int millisecondsTimeout)
    {
        bool taken = false;
        Exception error = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            using (var mutex = new Mutex(false, name))
            {
                try { taken = mutex.WaitOne(millisecondsTimeout); }
                catch (Exception e) { error = e; }
                ready.Set();
                if (!taken) return;
                letGo.Wait();
                mutex.ReleaseMutex();
            }
        }) { IsBackground = true };
        thread.Start();
        ready.Wait();
        if (error != null) ExceptionDispatchInfo.Throw(error);
        if (taken) owner = thread;
        return taken;
    }

    /// <summary>Lets the mutex go when it was taken.</summary>
    public void Dispose()
    {
        if (owner == null) return;
        letGo.Set();
        owner.Join();
        owner = null;
    }
}
