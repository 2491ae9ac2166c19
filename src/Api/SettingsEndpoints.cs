/*
 * Maps a single GET route, /api/settings/directories, that merges three sources into one JSON
 * object. Directory paths come from the settings snapshot. Manual and effective watch directories
 * come from EffectiveWatchDirectoryProvider. Export and volume-build flags come from the effective
 * options.
 */
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Http;

namespace EZ_DicomWatch.Api;

public static class SettingsEndpoints
{
    public static RouteGroupBuilder MapSettingsEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/settings");

        group.MapGet("/directories", async (
            SettingsService settingsService,
            EffectiveWatchDirectoryProvider watchProvider,
            CancellationToken cancellationToken) =>
        {
            var snapshot = settingsService.GetSnapshot();
            // watchDirectories in the response comes from the settings snapshot, while the manual
            // and effective lists come from the provider, so a client can compare the configured
            // list with the resolved one.
            var watch = await watchProvider.GetSnapshotAsync(cancellationToken);
            var options = settingsService.GetEffectiveOptions();
            return Results.Ok(new
            {
                appDataDirectory = snapshot.AppDataDirectory,
                watchDirectories = snapshot.WatchDirectories,
                manualWatchDirectories = watch.ManualDirectories,
                effectiveWatchDirectories = watch.EffectiveDirectories,
                archiveDirectory = snapshot.ArchiveDirectory,
                photoExportDirectory = snapshot.PhotoExportDirectory,
                databasePath = snapshot.DatabasePath,
                userSettingsFile = snapshot.UserSettingsFile,
                enablePanoramicExport = options.EnablePanoramicExport,
                parallelVolumeBuild = options.ParallelVolumeBuild,
                defaultVolumeDownsample = options.DefaultVolumeDownsample,
            });
        });

        return group;
    }
}
