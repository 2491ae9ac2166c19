/*
 * Looks up UI text by ordinal key; an unknown key is returned unchanged as the text.
 */
namespace EZ_DicomWatch.Tray;

public static class LocalizationManager
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["Splash.Pause"] = "暂停"
    };

    public static string Get(string key)
    {
        return Texts.TryGetValue(key, out var text) ? text : key;
    }
}
