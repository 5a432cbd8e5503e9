namespace OrionIntegration;

public static class Program
{
    private const string MutexName = "OrionIntegration.BackEnd";

    /// <summary>
    /// Runs the web interface; one instance at a time, a second start ends with
    /// MutexIsOwnedException.
    /// </summary>
    public static void Main()
    {
        using var mutex = new Mutex(false, MutexName);
        if (!mutex.WaitOne(TimeSpan.Zero))
            throw new MutexIsOwnedException(new InvalidOperationException($"Mutex '{MutexName}' is owned by another process"));

        try
        {
            new Api().Build();
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
}
