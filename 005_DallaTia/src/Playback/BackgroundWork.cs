namespace DallaTia.Playback;

// CPU work run beside the working show takes the thread at below-normal priority rather than competing with it.
public static class BackgroundWork
{
    /// <summary>
    /// Priority is restored in finally because the pool thread is reused by other work after this
    /// returns or throws.
    /// </summary>
    public static Task<T> RunBelowNormal<T>(Func<T> work) => Task.Run(() =>
    {
        var thread = Thread.CurrentThread;
        var original = thread.Priority;
        thread.Priority = ThreadPriority.BelowNormal;
        try
        {
            return work();
        }
        finally
        {
            thread.Priority = original;
        }
    });
}
