/*
 * Checks the simulation tools in the Player against the test servers: dragging and restyling
 * hotspot dots, uploading icons, renaming the simulation, uploading it under ownership rules with
 * failure notices, the escape menu, and opening downloadable modules. Open writes "Field Trip"
 * with scenes Beach and Forest plus an empty icons.json. It lets an optional prepare callback add
 * files or edit info.json before saving, then signs in with the given credentials and opens the
 * simulation. Server results are read through GET /contents and the files under servers.DataDir,
 * and upload outcomes are awaited as text on the Note panel.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Tests;

public class SimulationToolsTests
{
    /// <summary>
    /// Upload results appear as text on this panel, which until commands wait on.
    /// </summary>
    const string Note = "UploadManager.notificationPanel";

    /// <summary>
    /// This is Beach's first hotspot, the link to Forest, which the drag and icon checks read.
    /// </summary>
    static JsonNode Forest(string folder) => Fixtures.Info(folder)["scenes"][0]["hotspots"][0];

    /// <summary>
    /// Sends an unauthenticated GET /contents and parses the array of uploaded simulations.
    /// </summary>
    static async Task<JsonArray> Contents(Servers servers)
    {
        using var http = new HttpClient();
        return (JsonArray)JsonNode.Parse(await http.GetStringAsync(servers.Url + "/contents"));
    }

    /// <summary>Writes the simulation "Field Trip" (scenes Beach, Forest) with an empty icons.json as the app
    /// creates one, lets prepare change it, starts the Player, signs in and opens it from the library.</summary>
    static PlayerProcess Open(Servers servers, out string folder, Action<string, JsonNode> prepare = null,
        string email = "teacher@school.example", string password = "password")
    {
        string data = PlayerProcess.TempDir();
        folder = Fixtures.Simulation(data, "Trip_1", "Field Trip", "Beach", "Forest");
        // icons.json is written before prepare runs, so a callback can see it.
        File.WriteAllText(Path.Combine(folder, "icons.json"), "{\"icons\":[]}");
        // info.json is only rewritten when prepare is given. Otherwise the fixture's file stays as
        // written.
        if (prepare != null)
        {
            var info = Fixtures.Info(folder);
            prepare(folder, info);
            File.WriteAllText(Path.Combine(folder, "info.json"), info.ToJsonString());
        }
        // email and password default to the teacher account. The student tests pass "7_1" with an
        // empty password.
        var player = new PlayerProcess(servers.Url, data).SignIn(email, password);
        Assert.DoesNotContain("timeout", player.Run("click SimulationPrefab[0]", "until RenameSimulationName.simulationNameTMP Field Trip 30"));
        return player;
    }

    [Fact]
    public async Task MoveAndRestyleDots()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, out string folder, (f, _) =>
        {
            // Two 32x32 icons are placed in the icons folder, while icons.json still lists no
            // icons.
            Fixtures.Png(Path.Combine(f, "icons"), "a.png", 32, 32);
            Fixtures.Png(Path.Combine(f, "icons"), "b.png", 32, 32);
        });
        // Turn to the Forest hotspot (57 degrees right); Look eases toward the dragged angle, so wait until the
        // view faces it (286 px x 0.2 = 57.2 degrees of yaw), then drag it 200 px up in editor mode.
        player.Run("look 286 0");
        // The printed Euler angles contain ", 57.20, " once the yaw reaches 57.2 degrees.
        player.RunUntil(o => o.Contains(", 57.20, "), 15, "call Look get_eulerAngles");
        player.Run("key space", "drag Forest 960 740");
        // After the drag, the stored location must have moved up (y above 0.2) and must still be a
        // direction of length 1, within two decimals.
        var moved = Forest(folder)["location"].AsArray().Select(v => (float)v).ToArray();
        Assert.True(moved[1] > 0.2f, string.Join(",", moved));
        Assert.Equal(1f, MathF.Sqrt(moved.Sum(v => v * v)), 2);

        // Tapping the dot in editor mode changes its icon. The new sprite is 32x32, the size of
        // the icons placed in the icons folder.
        string shown = player.Run("tap Forest", "show Hotspots");
        Assert.Contains("sprite=32x32", shown);
        // The icon saved on the hotspot must be the fileName of the second entry in icons.json.
        var second = Fixtures.Json(Path.Combine(folder, "icons.json"))["icons"][1]["fileName"].ToString();
        Assert.Equal(second, Forest(folder)["icon"].ToString());
    }

    [Fact]
    public async Task UploadIcons()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, out string folder);
        string dir = PlayerProcess.TempDir();
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not an icon");
        // The file command gets three space-separated paths. notes.txt is not an image and must be
        // skipped.
        player.Run("key space", "key i", $"file {Fixtures.Png(dir, "leaf.png")} {Fixtures.Png(dir, "rock.png")} {dir}/notes.txt",
            "click UploadIcons.importButton");
        // Only the two PNG files are copied into the icons folder and listed in icons.json. Both
        // lists are sorted, so the order does not matter.
        Assert.Equal(new[] { "leaf.png", "rock.png" }, Directory.GetFiles(Path.Combine(folder, "icons")).Select(Path.GetFileName).Order());
        var listed = Fixtures.Json(Path.Combine(folder, "icons.json"))["icons"].AsArray().Select(i => i["fileName"].ToString()).Order();
        Assert.Equal(new[] { "leaf.png", "rock.png" }, listed);

        // Icons shown on a dot, then uploaded again under the same names, show their new pictures.
        player.Run("click ImportManager.closeButton", "look 286 0");
        player.RunUntil(o => o.Contains(", 57.20, "), 15, "call Look get_eulerAngles");
        Assert.Contains("sprite=64x32", player.Run("tap Forest", "show Hotspots"));
        string again = PlayerProcess.TempDir();
        // The same names uploaded again at 32x32 must replace the pictures, and the dot must show
        // the new size.
        player.Run("key i", $"file {Fixtures.Png(again, "leaf.png", 32, 32)} {Fixtures.Png(again, "rock.png", 32, 32)}",
            "click UploadIcons.importButton", "click ImportManager.closeButton");
        Assert.Contains("sprite=32x32", player.Run("tap Forest", "show Hotspots"));
    }

    [Fact]
    public async Task RenameTheSimulation()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, out string folder);
        // Clicking the name shows an input filled with the current name.
        Assert.Contains("SimulationNameInput input=\"Field Trip\"", player.Run("click RenameSimulationName.simulationNameButton", "show MainCanvas"));
        string shown = player.Run("type RenameSimulationName.simulationNameInput Volcano Walk",
            "submit RenameSimulationName.simulationNameInput", "show MainCanvas");
        Assert.Contains("\"Volcano Walk\"", shown);
        // After submit, the input is hidden and the new name is shown and saved in info.json.
        Assert.DoesNotContain("SimulationNameInput", shown);
        Assert.Equal("Volcano Walk", Fixtures.Info(folder)["name"].ToString());
    }

    [Fact]
    public async Task Upload()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, out string folder);
        // A second click while the upload runs starts nothing.
        string done = player.Run("click UploadManager.uploadButton", "click UploadManager.uploadButton",
            $"until {Note} Upload successfully 60", "show UploadManager.uploadButton");
        Assert.DoesNotContain("timeout", done);
        // The button must be usable again once the upload has succeeded.
        Assert.DoesNotContain("interactable=false", done);

        // Single asserts that the server stores exactly one simulation.
        var sim = Assert.Single(await Contents(servers));
        var info = Fixtures.Info(folder);
        Assert.Equal("Field Trip", sim["metadata"]["name"].ToString());
        // The key the server assigned is written back into info.json, and the version becomes "1".
        Assert.Equal(sim["metadata"]["key"].ToString(), info["key"].ToString());
        Assert.Equal("1", info["version"].ToString());
        // The thumbnail is sent as a JPEG data URL, and a local thumbnail.jpg is saved and
        // recorded in info.json.
        Assert.StartsWith("data:image/jpeg;base64,", sim["thumbnail"].ToString());
        Assert.Equal("thumbnail.jpg", info["thumbnail"].ToString());
        Assert.True(File.Exists(Path.Combine(folder, "thumbnail.jpg")));
        // The uploaded zip is stored under files/<name> on the server. Backslashes are replaced so
        // entry paths compare with forward slashes.
        using var zip = ZipFile.OpenRead(Path.Combine(servers.DataDir, "files", sim["name"].ToString()));
        Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "scene_2/Forest.png");
    }

    [Fact]
    public async Task DefaultPngIsTheUploadThumbnailOverAScreenshot()
    {
        await using var servers = await Servers.Start();
        // prepare adds a default.png to the simulation folder.
        using var player = Open(servers, out string folder, (f, _) => Fixtures.Png(f, "default.png"));
        Assert.DoesNotContain("timeout", player.Run("click UploadManager.uploadButton", $"until {Note} Upload successfully 60"));
        Assert.StartsWith("data:image/jpeg;base64,", Assert.Single(await Contents(servers))["thumbnail"].ToString());
        // With default.png present, no thumbnail.jpg is written and the thumbnail field stays "",
        // but the server still gets a JPEG data URL.
        Assert.False(File.Exists(Path.Combine(folder, "thumbnail.jpg")));
        Assert.Equal("", Fixtures.Info(folder)["thumbnail"].ToString());
    }

    [Fact]
    public async Task StudentCannotUploadAnotherOwnersSimulation()
    {
        await using var servers = await Servers.Start();
        // The student account is refused, so nothing reaches the server and the key stays "".
        using var player = Open(servers, out string folder, email: "7_1", password: "");
        Assert.DoesNotContain("timeout", player.Run("click UploadManager.uploadButton", $"until {Note} You can only upload your own simulations"));
        Assert.Empty(await Contents(servers));
        Assert.Equal("", Fixtures.Info(folder)["key"].ToString());
    }

    [Fact]
    public async Task RefusedUploadInitFailsTheUpload()
    {
        await using var servers = await Servers.Start();
        // The teacher has uploaded a simulation; a student's copy without an owner carries its key, so the
        // app lets the upload start and the server refuses the init (403).
        using var http = new HttpClient { BaseAddress = new Uri(servers.Url) };
        // The teacher logs in directly over HTTP, and the bearer token is sent with the init and
        // package calls.
        var login = await (await http.PostAsJsonAsync("/auth/login", new { email = "teacher@school.example", password = "password" })).Content.ReadFromJsonAsync<JsonNode>();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login["token"].ToString());
        var init = await (await http.PostAsJsonAsync("/upload/init", new { contentName = "Trip_1", name = "Field Trip", owner = "user:1" })).Content.ReadFromJsonAsync<JsonNode>();
        var stream = new MemoryStream();
        // The archive is disposed to finish an empty zip. leaveOpen true keeps the MemoryStream
        // usable for ToArray.
        using (new ZipArchive(stream, ZipArchiveMode.Create, true)) { }
        var package = await (await http.PostAsync("/upload/package?token=" + init["token"], new ByteArrayContent(stream.ToArray()))).Content.ReadFromJsonAsync<JsonNode>();
        // The package answer carries the key the server assigned to Trip_1.
        string key = package["key"].ToString();

        // The student copy has its owner cleared and carries the teacher's key, so the app starts
        // the upload and the server refuses the init.
        using var player = Open(servers, out string folder, (_, info) => { info["owner"] = ""; info["key"] = key; }, "7_1", "");
        Assert.DoesNotContain("timeout", player.Run("click UploadManager.uploadButton", $"until {Note} Upload init failed! 60"));
        // The server's copy stays at version 1, and the local version stays "".
        Assert.Equal("1", Assert.Single(await Contents(servers))["metadata"]["version"].ToString());
        Assert.Equal("", Fixtures.Info(folder)["version"].ToString());

        // A package answer of 200 whose success flag is false fails the upload too.
        await using var refusing = await Servers.Answering(("/upload/init", """{"success":true,"token":"t"}"""), ("/upload/package", """{"success":false}"""));
        using var other = Open(refusing, out _);
        Assert.DoesNotContain("timeout", other.Run("click UploadManager.uploadButton", $"until {Note} Upload failed 60"));
    }

    [Fact]
    public async Task EscapeMenu()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, out _);
        // Escape is ignored while the panel animates, so the menu is closed only once it has fully opened
        // (the panel shown without a scale).
        player.Run("key escape");
        // The wait lasts until EscapeMenuPanel prints directly under its canvas with no scale
        // attribute, meaning the opening animation has finished.
        Assert.Contains("BackToMenuButton", player.RunUntil(o => o.Replace("\r", "").Contains("\nEscapeMenuCanvas\n  EscapeMenuPanel\n"), 10, "show"));
        player.Run("key escape");
        Assert.DoesNotContain("BackToMenuButton", player.RunUntil(o => !o.Contains("BackToMenuButton"), 10, "show"));
        string menu = player.Run("key escape", "until EscapeMenu.backToMenuButton Back 10", "click EscapeMenu.backToMenuButton",
            "until Dashboard.usernameText Welcome 30", "show Dashboard.usernameText");
        Assert.DoesNotContain("timeout", menu);
        // The dashboard belongs to scene 1.
        Assert.Contains("scene: 1", menu);

        Assert.DoesNotContain("timeout", player.Run("click SimulationPrefab[0]", "until RenameSimulationName.simulationNameTMP Field Trip 30",
            "key escape", "until EscapeMenu.quitButton Quit 10"));
        // from marks the output length so that only text printed after the quit click is checked.
        int from = player.Output.Length;
        // The quit click must make Run throw, because the process ends.
        Assert.NotNull(Record.Exception(() => player.Run(30, "click EscapeMenu.quitButton")));
        // No "> wait 0" line may follow the quit click in the output.
        Assert.DoesNotContain("> wait 0", player.Output[from..]);
    }

    [Fact]
    public async Task BackToMenuLeavesInputUnblocked()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, out _);
        // Editor mode and the import menu are open when the user goes back to the dashboard.
        Assert.Contains("ImportMenuPanel", player.Run("key space", "key i", "show MainCanvas"));
        Assert.DoesNotContain("timeout", player.Run("key escape", "until EscapeMenu.backToMenuButton Back 10", "click EscapeMenu.backToMenuButton",
            "until Dashboard.usernameText Welcome 30", "click SimulationPrefab[0]", "until RenameSimulationName.simulationNameTMP Field Trip 30"));
        // After reopening, space and i must open the import menu again, so leaving did not keep
        // input blocked.
        Assert.Contains("ImportMenuPanel", player.Run("key space", "key i", "show MainCanvas"));
    }

    [Fact]
    public async Task OpenAModule()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url).SignIn();
        // List item #0 is the Volcano module.
        Assert.Contains("\"Volcano\"", player.Show("GetModule.listParent/#0"));
        // Carriage returns are removed, so checks that use \n match on any line ending.
        string shown = player.Run("click GetModule.listParent/#0", "until ModuleLoadingUI.progressText 100% 60", "show").Replace("\r", "");
        Assert.DoesNotContain("timeout", shown);
        Assert.Contains("\nVolcano\n", shown);
        // The module loads as scene 3 with a 4x4 sky.
        Assert.Contains("scene: 3  skybox: 4x4", shown);
        // The downloaded bundle in Modules must match the server's file byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(servers.DataDir, "files", "volcano.bundle")),
            File.ReadAllBytes(Path.Combine(player.DataDir, "Modules", "volcano.bundle")));

        string back = player.Run("key escape", "until EscapeMenu.backToMenuButton Back 10", "click EscapeMenu.backToMenuButton",
            "until Dashboard.usernameText Welcome 30", "show Dashboard.usernameText");
        Assert.DoesNotContain("timeout", back);
        // Going back from a module returns to the dashboard in scene 1.
        Assert.Contains("scene: 1", back);

        // Opening it again in the same run shows it again.
        string again = player.Run("click GetModule.listParent/#0", "until ModuleLoadingUI.progressText 100% 30", "show").Replace("\r", "");
        Assert.DoesNotContain("timeout", again);
        Assert.Contains("\nVolcano\n", again);
    }

    [Fact]
    public async Task ModuleDownloadRules()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url).SignIn();
        string modules = Path.Combine(player.DataDir, "Modules");

        // The inactive Rainforest has no file on the server: the failed download leaves nothing and loads
        // nothing (a load would start darkening the screen in the same frame).
        const string Clear = "FadeImage alpha=0\n";
        // The wait lasts until the fade has cleared, so the later check shows the failed click did
        // not start a fade.
        player.RunUntil(o => o.Replace("\r", "").Contains(Clear), 30, "show FadeCanvas");
        Assert.Contains("\"Rainforest\"", player.Show("GetModule.listParent/#1"));
        int from = player.Output.Length;
        // Send does not wait for output. WaitFor then looks for the failure text printed after
        // from.
        player.Send("click GetModule.listParent/#1");
        player.WaitFor("Module download failed", from);
        Assert.Contains(Clear, player.Show("FadeCanvas").Replace("\r", ""));
        Assert.Contains("scene: 1", player.Show());
        // The failed download must leave no partial bundle in Modules.
        Assert.False(File.Exists(Path.Combine(modules, "rainforest.bundle")));

        // A bundle already on disk is loaded as it is, without asking the server (which no longer has it).
        string bundle = Path.Combine(servers.DataDir, "files", "volcano.bundle");
        // The bundle is placed in Modules and deleted from the server, so a successful load can
        // only have used the local copy.
        Directory.CreateDirectory(modules);
        File.Copy(bundle, Path.Combine(modules, "volcano.bundle"));
        File.Delete(bundle);
        string shown = player.Run("click GetModule.listParent/#0", "until ModuleLoadingUI.progressText 100% 60", "show");
        Assert.DoesNotContain("timeout", shown);
        Assert.Contains("scene: 3", shown);
    }
}
