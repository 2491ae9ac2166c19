/*
 * Exposes SettingsService's merged options through IOptions and rebuilds them on every Value read,
 * so consumers see the latest saved settings.
 */
using Microsoft.Extensions.Options;

namespace EZ_DicomWatch.Configuration;

public sealed class RuntimeOptionsProvider : IOptions<EzDicomWatchOptions>
{
    private readonly SettingsService _settingsService;

    public RuntimeOptionsProvider(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public EzDicomWatchOptions Value => _settingsService.GetEffectiveOptions();
}
