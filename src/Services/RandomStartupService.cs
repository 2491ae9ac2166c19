namespace EZ_DicomWatch.Services;

public static class RandomStartupService
{
    public static void TryHandleDelayedStart(string[] args)
    {
        throw new NotImplementedException();
    }

    public static bool TryAcquireSingleInstance(out Mutex mutex)
    {
        throw new NotImplementedException();
    }

    public static void ApplyUserPreference(bool enabled)
    {
        throw new NotImplementedException();
    }

    public static void RepairIfEnabled(bool enabled)
    {
        throw new NotImplementedException();
    }

    public static StartupHealth CheckHealth()
    {
        throw new NotImplementedException();
    }
}

public sealed class StartupHealth
{
    public bool IsReady { get; init; }
    public string Message { get; init; } = string.Empty;
}
