/*
 * Holds the product title that the tray windows append to their captions.
 */
namespace EZ_DicomWatch.Tray;

public static class AppBranding
{
    public const string ApplicationTitle = "EZ-DicomWatch";
}
