using System.Threading;

namespace WindowsArtifactCollection
{
    /// <summary>
    /// Lets one generic-artifacts run at a time collect in this process: the named mutex is never
    /// released, so a second run in the same process could otherwise enter it again.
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
