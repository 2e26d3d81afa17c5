using System.Threading;

namespace WindowsArtifactCollection
{
    /// <summary>
    /// Lets one generic-artifacts run at a time collect in this process; a second one waits for
    /// the first to finish.
    /// </summary>
    static class InstanceGuard
    {
        static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        public static void Acquire(ILogSink logger)
        {
            if (!gate.Wait(0))
            {
                logger.Add("[Windows Generic Artifacts] waiting for the running collection to finish");
                gate.Wait();
            }
        }

        public static void Release()
        {
            gate.Release();
        }
    }
}
