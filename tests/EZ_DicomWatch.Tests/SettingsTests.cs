/*
 * Tests how user settings survive restarts and races. The first test writes a settings file into a
 * temporary HOME, starts the real program twice, and checks what it keeps, which folders it
 * actually watches, and the .bak copy of a file it cannot read. The second test drives the
 * settings service in-process: three threads save different fields at the same instant, and every
 * field must end up both in memory and in the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Tests.Support;
using Microsoft.Extensions.Configuration;

namespace EZ_DicomWatch.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task SavedFoldersAndAnUnreadableSettingsFileSurviveTheStart()
    {
        var home = Directory.CreateTempSubdirectory("ezdw-").FullName;
        // Same path that ServiceProcess uses for DataDirectory, because the child process gets
        // this HOME with XDG_DATA_HOME removed.
        var file = Path.Combine(home, ".local", "share", "DALRALIA-DicomWatch", "user-settings.json");
        var archive = Path.Combine(home, "MyArchive");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // 用户另选的归档目录（不在数据目录下）与磁盘根监控目录：启动后保持原样，根目录不进入生效监控
        File.WriteAllText(file, new JsonObject
        {
            ["watchDirectories"] = new JsonArray(Path.Combine(home, "watch"), "/"),
            ["archiveDirectory"] = archive
        }.ToJsonString());
        // Passing home to StartAsync makes it rewrite httpPort in this file and point the watch
        // folder at home/watch.
        await using (var service = await ServiceProcess.StartAsync(home))
        {
            using var dirs = JsonDocument.Parse(await service.Http.GetStringAsync("/api/settings/directories"));
            Assert.Equal(archive, dirs.RootElement.GetProperty("archiveDirectory").GetString());
            Assert.Equal([Path.Combine(home, "watch"), "/"], dirs.RootElement.GetProperty("watchDirectories").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal([Path.Combine(home, "watch")], dirs.RootElement.GetProperty("effectiveWatchDirectories").EnumerateArray().Select(e => e.GetString()));
        }

        // 手改出错（watchDirectories 写成字符串）：以默认值启动，原内容留在 user-settings.json.bak
        var edited = JsonNode.Parse(File.ReadAllText(file))!;
        // Turns the array into a single string: the JSON is still valid but has the wrong type, so
        // the file cannot be loaded as settings.
        edited["watchDirectories"] = Path.Combine(home, "watch");
        File.WriteAllText(file, edited.ToJsonString());
        await using (await ServiceProcess.StartAsync(home))
        {
            // The program's startup has already moved the unreadable file aside by the time the
            // ready log appears, so the .bak can be read right away.
            var kept = JsonNode.Parse(File.ReadAllText(file + ".bak"))!;
            Assert.Equal(Path.Combine(home, "watch"), kept["watchDirectories"]!.GetValue<string>());
            Assert.Equal(archive, kept["archiveDirectory"]!.GetValue<string>());
        }
    }

    [Fact]
    public void ConcurrentPreferenceSavesKeepEachOther()
    {
        var configuration = new ConfigurationBuilder().Build();
        // Thirty rounds give a race between the three saves many chances to lose one of them.
        for (var i = 0; i < 30; i++)
        {
            // Each round gets a fresh data folder, so the settings file starts empty and a field
            // can only be present if this round's save wrote it. This variable is set in the test
            // process itself.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ezdw-").FullName);
            var settings = new SettingsService(configuration);
            // The barrier releases all three threads only once each has arrived, so the saves
            // start as nearly together as possible.
            using var start = new Barrier(3);
            var threads = new Action[]
            {
                () => settings.SaveServerAccessRole(ServerAccessRoles.Dental),
                () => settings.SaveAutoStartPreference(false),
                settings.MarkInitialDirectoryScanCompleted
            }.Select(save => new Thread(() => { start.SignalAndWait(); save(); })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());

            // Web defaults match the camelCase names used in the file. Reading the file back
            // proves the merged result was written, not only kept in memory.
            var saved = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(settings.ResolveUserSettingsFile()),
                new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            foreach (var state in new[] { settings.GetUserSettings(), saved })
            {
                // SaveAutoStartPreference(false) must still mark the prompt completed, and the
                // role save must also set ServerAccessRoleConfigured. A lost write shows up as a
                // false or default field.
                Assert.Equal((ServerAccessRoles.Dental, true, true, true),
                    (state.ServerAccessRole, state.ServerAccessRoleConfigured, state.AutoStartPromptCompleted, state.InitialDirectoryScanCompleted));
            }
        }
    }
}
