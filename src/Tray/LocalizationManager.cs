namespace EZ_DicomWatch.Tray;

public static class LocalizationManager
{
    public static string Get(string key)
    {
        throw new NotImplementedException();
    }
}
