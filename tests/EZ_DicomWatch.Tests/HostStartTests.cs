/*
 * Starts the service with default settings and checks what a fresh instance reports. /health must
 * return the service identity, status ok and zero WebSocket clients, with both the recommended and
 * the reachable base URLs built from the assigned HTTP port. The studies page must show a total of
 * zero and no items.
 */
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
        var root = healthJson.RootElement;
        // Only the loopback URL on the assigned port is expected, so the recommended URL must
        // equal the single reachable one.
        var url = $"http://127.0.0.1:{service.HttpPort}";
        Assert.Equal("DALRALIA-DicomWatch", root.GetProperty("service").GetString());
        Assert.Equal("ok", root.GetProperty("status").GetString());
        Assert.Equal(url, root.GetProperty("recommendedBaseUrl").GetString());
        Assert.Equal([url], root.GetProperty("reachableBaseUrls").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(0, root.GetProperty("connectedWebSocketClients").GetInt32());

        using var studies = await service.Http.GetAsync("/api/studies");
        Assert.Equal(HttpStatusCode.OK, studies.StatusCode);
        using var page = JsonDocument.Parse(await studies.Content.ReadAsStringAsync());
        Assert.Equal(0, page.RootElement.GetProperty("totalCount").GetInt32());
        Assert.Empty(page.RootElement.GetProperty("items").EnumerateArray());
    }
}
