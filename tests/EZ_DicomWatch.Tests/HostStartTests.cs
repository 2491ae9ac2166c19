using System.Net;
using System.Text.Json;
using EZ_DicomWatch.Tests.Support;

namespace EZ_DicomWatch.Tests;

public sealed class HostStartTests
{
    [Fact]
    public async Task StartedProgramServesHealthAndAnEmptyStudyPage()
    {
        await using var service = await ServiceProcess.StartAsync();

        using var health = await service.Http.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        using var healthJson = JsonDocument.Parse(await health.Content.ReadAsStringAsync());
        Assert.Equal("DALRALIA-DicomWatch", healthJson.RootElement.GetProperty("service").GetString());

        using var studies = await service.Http.GetAsync("/api/studies");
        Assert.Equal(HttpStatusCode.OK, studies.StatusCode);
        using var page = JsonDocument.Parse(await studies.Content.ReadAsStringAsync());
        Assert.Equal(0, page.RootElement.GetProperty("totalCount").GetInt32());
        Assert.Empty(page.RootElement.GetProperty("items").EnumerateArray());
    }
}
