/*
 * Drives the Player process through its library and create flows against an in-process server.
 * Upload places simulations on the server through its HTTP API. Local writes simulation folders
 * straight into the Player's data folder. Each test then signs in, sends scripted commands, and
 * checks two things: the printed `show` output, split into one chunk per list item by Item, and
 * the files the Player leaves on disk. Every test calls Local before SignIn. The one test that
 * uploads after signing in has to click refresh before the new item appears.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>Menu jobs 6-11: the simulation library (list, download, update, delete, open) and create.</summary>
public class LibraryTests
{
    /// <summary>Puts a simulation (scenes Reef, Cave) on the server through its own API, as UploadManager does; returns its key.</summary>
    static async Task<string> Upload(Servers s, string folder, string name, string key = "", bool thumbnail = false)
    {
        // Signs in as the fixture teacher, then sends the returned token as a bearer header on
        // every later call made with this client.
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        var login = await Json(await http.PostAsJsonAsync("/auth/login", new { email = "teacher@school.example", password = "password" }));
        http.DefaultRequestHeaders.Authorization = new("Bearer", (string)login["token"]);
        // A fresh temp folder holds both the fixture simulation and the zip built from its root,
        // so no upload shares files with another test.
        string dir = PlayerProcess.TempDir(), zip = Path.Combine(dir, "p.zip");
        ZipFile.CreateFromDirectory(Fixtures.Simulation(dir, folder, name, "Reef", "Cave"), zip);
        string thumb = thumbnail ? Convert.ToBase64String(File.ReadAllBytes(Fixtures.Jpg(dir, "t.jpg"))) : "";
        // Uploading takes two calls. Init registers the metadata and returns an upload token. The
        // package call sends the zip bytes with that token in the query string and answers with
        // the key. The tests upload with an empty key for a new simulation and pass an existing
        // key for another version: after two uploads the update test expects version "2", after
        // one the download test expects "1".
        var init = await Json(await http.PostAsJsonAsync("/upload/init", new
        { contentName = folder, name, subject = "Science", year = 8, key, version = "", owner = "user:1", thumbnail = thumb, topics = new string[0] }));
        var done = await Json(await http.PostAsync("/upload/package?token=" + (string)init["token"], new ByteArrayContent(File.ReadAllBytes(zip))));
        return (string)done["key"];
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any failing status before the body is parsed, so a broken
    /// server call stops the test at that step rather than at a later null lookup.
    /// </summary>
    static async Task<JsonNode> Json(HttpResponseMessage r) => JsonNode.Parse(await r.EnsureSuccessStatusCode().Content.ReadAsStringAsync());

    /// <summary>A local simulation (scenes Beach, Forest) with the given key and version.</summary>
    static string Local(string dataDir, string folder, string name, string key = "", string version = "", Action<JsonNode, string> edit = null)
    {
        // Local scenes are Beach and Forest while uploaded ones are Reef and Cave, so the scene
        // files on disk show whether the local or the server copy is installed.
        string root = Fixtures.Simulation(dataDir, folder, name, "Beach", "Forest");
        var info = Fixtures.Info(root);
        info["key"] = key;
        info["version"] = version;
        // Runs before info.json is saved, receiving the parsed info and the simulation root, so a
        // test can change fields or add files such as thumbnails or content.
        edit?.Invoke(info, root);
        File.WriteAllText(Path.Combine(root, "info.json"), info.ToJsonString());
        return root;
    }

    /// <summary>The `show` lines of the one listed item titled `title`.</summary>
    static string Item(string list, string title)
    {
        // Splitting on the clone name gives one chunk per listed item, plus the text before the
        // first. A chunk matches only on its exact quoted Title. Demanding exactly one match makes
        // a doubled item, such as a local and a server copy of one simulation, fail here with the
        // whole list.
        var items = list.Split("SimulationItem(Clone)").Where(b => b.Contains($"Title \"{title}\"")).ToArray();
        Assert.True(items.Length == 1, $"{items.Length} items titled {title}:\n{list}");
        return items[0];
    }

    /// <summary>
    /// Polls every 100 ms until the deadline. An exception from condition counts as false, so
    /// reading a file the Player is still writing just retries.
    /// </summary>
    static void Eventually(Func<bool> condition, string what, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!(Try(condition))) { if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("never: " + what); Thread.Sleep(100); }
        static bool Try(Func<bool> c) { try { return c(); } catch (Exception) { return false; } }
    }

    /// <summary>
    /// Local items must show Delete and neither Update nor the download icon, while a server-only
    /// item shows the download icon and no Delete. The sprite sizes tie each item to its own
    /// thumbnail: 80x40 is the PNG written for the local item.
    /// </summary>
    [Fact]
    public async Task LibraryListsLocalAndServerSimulationsAndRefreshes()
    {
        await using var servers = await Servers.Start();
        await Upload(servers, "Ocean_1", "Ocean", thumbnail: true);
        using var player = new PlayerProcess(servers.Url);
        Local(player.DataDir, "Trip_1", "Trip", edit: (info, root) => { info["thumbnail"] = "default.png"; Fixtures.Png(root, "default.png", 80, 40); });
        player.SignIn();

        Assert.Contains("\"Welcome Back Ms Rivera!\"", player.Show("Dashboard.usernameText"));
        string list = player.Show("GetSimulation.listParent");
        string trip = Item(list, "Trip"), ocean = Item(list, "Ocean");
        Assert.Contains("sprite=80x40", trip);
        Assert.Contains("DeleteButton", trip);
        Assert.DoesNotContain("UpdateButton", trip);
        Assert.DoesNotContain("DownloadIcon", trip);
        Assert.Contains("sprite=64x32", ocean);
        Assert.Contains("DownloadIcon", ocean);
        Assert.DoesNotContain("DeleteButton", ocean);

        await Upload(servers, "Lake_1", "Lake");
        // The refresh click must add the newly uploaded item, which the script expects at index 2
        // after the existing two, and keep both earlier items listed once.
        string refreshed = player.Run("click GetSimulation.refreshButton", "until SimulationPrefab[2].titleText Lake 30", "show GetSimulation.listParent");
        Assert.DoesNotContain("timeout", refreshed);
        Assert.Contains("DownloadIcon", Item(refreshed, "Lake"));
        Item(refreshed, "Ocean");
        Item(refreshed, "Trip");
    }

    [Fact]
    public async Task DownloadInstallsServerSimulationAsLocal()
    {
        await using var servers = await Servers.Start();
        string key = await Upload(servers, "Ocean_1", "Ocean");
        using var player = new PlayerProcess(servers.Url);
        player.SignIn();

        // Clicking a server-only item downloads it. The item gaining a Delete button marks the
        // download as finished, after which the folder named after the server folder must hold the
        // server key, version "1" and the uploaded scene files.
        string printed = player.Run("click SimulationPrefab[0]", "until SimulationPrefab[0].deleteButton Delete 30", "show GetSimulation.listParent");
        Assert.DoesNotContain("timeout", printed);
        Assert.DoesNotContain("DownloadIcon", Item(printed, "Ocean"));
        string folder = Path.Combine(player.DataDir, "Content", "Ocean_1");
        Assert.Equal(key, (string)Fixtures.Info(folder)["key"]);
        Assert.Equal("1", (string)Fixtures.Info(folder)["version"]);
        Assert.True(File.Exists(Path.Combine(folder, "scene_2", "Cave.png")));
    }

    [Fact]
    public async Task UpdateReplacesLocalCopyWithServers()
    {
        await using var servers = await Servers.Start();
        string key = await Upload(servers, "Ocean_1", "Ocean");
        // A second upload with the same key gives the server version 2, while the local copy under
        // the title Sea claims version 1, so the Sea item offers Update.
        await Upload(servers, "Ocean_1", "Ocean", key);
        using var player = new PlayerProcess(servers.Url);
        string folder = Local(player.DataDir, "Ocean_1", "Sea", key, "1");
        player.SignIn();

        string printed = player.Run("show GetSimulation.listParent", "click SimulationPrefab[0].updateButton",
            "until SimulationPrefab[0].titleText Ocean 30", "show GetSimulation.listParent");
        Assert.DoesNotContain("timeout", printed);
        Assert.Contains("UpdateButton", Item(printed, "Sea"));
        // Only the output from the last `show` onward is searched, because the first `show` in the
        // same output still lists the pre-update item.
        Assert.DoesNotContain("UpdateButton", Item(printed[printed.LastIndexOf("> show")..], "Ocean"));
        Assert.Equal(key, (string)Fixtures.Info(folder)["key"]);
        Assert.Equal("2", (string)Fixtures.Info(folder)["version"]);
        // The folder must hold the server's Reef scene and no local Beach file, showing its
        // contents were replaced rather than merged.
        Assert.True(File.Exists(Path.Combine(folder, "scene_1", "Reef.png")));
        Assert.False(File.Exists(Path.Combine(folder, "scene_1", "Beach.png")));
    }

    [Fact]
    public async Task DeleteRemovesFolderAndItem()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url);
        string folder = Local(player.DataDir, "Trip_1", "Trip");
        player.SignIn();

        Item(player.Show("GetSimulation.listParent"), "Trip");
        // Deleting a local item needs nothing from the server: both the item and its folder must
        // be gone afterwards.
        string printed = player.Run("click SimulationPrefab[0].deleteButton", "show GetSimulation.listParent");
        Assert.DoesNotContain("SimulationItem", printed);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task OpenShowsSimulationSceneWithScenesAndContent()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url);
        Local(player.DataDir, "Trip_1", "Trip", edit: (info, root) =>
        {
            Fixtures.Png(Path.Combine(root, "scene_1"), "Map.png");
            // Content entries refer to files inside their scene folder, so Map.png was written
            // into scene_1 first. The Map item must then appear in the part of `show` between
            // ContentDots and LoadSkybox.
            info["scenes"][0]["content"] = JsonNode.Parse("""[{"name":"Map.png","icon":"","type":"Media","description":"","location":[1,0,0],"rotations":[0,0,0],"scale":1}]""");
        });
        player.SignIn();

        string shown = player.Run("click SimulationPrefab[0]", "until RenameSimulationName.simulationNameTMP Trip 30",
            "until LoadSimulationData.contentContentParent Map 10", "show");
        Assert.DoesNotContain("timeout", shown);
        Assert.Contains("scene: 2  skybox: 128x64", shown);
        Assert.Contains("Title \"Beach\"", shown);
        Assert.Contains("Title \"Forest\"", shown);
        Assert.Contains("Label \"Forest\"", shown);
        Assert.Contains("Map", shown[shown.IndexOf("ContentDots")..shown.IndexOf("LoadSkybox")]);
    }

    [Fact]
    public async Task CreateWithThumbnailMakesFolderAndOpensEmptySimulation()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url);
        string pic = Fixtures.Jpg(PlayerProcess.TempDir(), "Pic.JPG", 80, 40);
        player.SignIn();

        string printed = player.Run("click MenuManager.tabs[1].button", "type NewSimulationForm.nameInput Rocks/Soil",
            "select NewSimulationForm.subjectInput 2", "select NewSimulationForm.yearInput 3", "click NewSimulationForm.topicToggles[4]",
            "file " + pic, "click NewSimulationForm.thumbnailButton", "show NewSimulationForm.thumbnailPreview");
        // The picked file is shown at its own 80x40 size in the form's preview before anything is
        // created.
        Assert.Contains("sprite=80x40", printed);
        // A second click while the scene fades creates nothing more.
        string opened = player.Run("click CreateSimulation.createButton", "click CreateSimulation.createButton", "until RenameSimulationName.simulationNameTMP Rocks 30", "show LoadSimulationData.sceneContentParent");
        Assert.DoesNotContain("timeout", opened);
        Assert.DoesNotContain("SceneItem", opened);
        Assert.Contains("scene: 2", opened);

        // Assert.Single also proves the double click made one folder. A slash in the name becomes
        // an underscore, followed by date and time digits, for example "Rocks/Soil" becoming
        // Rocks_Soil_ plus 8 digits, an underscore and 6 digits.
        string folder = Assert.Single(Directory.GetDirectories(Path.Combine(player.DataDir, "Content")));
        Assert.Matches(@"Rocks_Soil_\d{8}_\d{6}$", folder);
        var info = Fixtures.Info(folder);
        // The stored values are labels, not dropdown indices: subject option 2 is saved as
        // "Science", year option 3 as 10, and topic toggle 4 as one topic string. The picked
        // thumbnail is copied byte for byte as default.jpg, whatever the case of its own name.
        Assert.Equal(("Rocks/Soil", "Science", 10, "default.jpg", ""), ((string)info["name"], (string)info["subject"], (int)info["year"], (string)info["thumbnail"], (string)info["key"]));
        Assert.Equal("Science, Systems & Nature", (string)info["topics"].AsArray().Single());
        Assert.Equal(File.ReadAllBytes(pic), File.ReadAllBytes(Path.Combine(folder, "default.jpg")));
        Assert.True(File.Exists(Path.Combine(folder, "icons.json")) && Directory.Exists(Path.Combine(folder, "icons")));
    }

    [Fact]
    public async Task UpdateButtonOnlyForNewerServerVersionAndServerItemListedOnce()
    {
        await using var servers = await Servers.Start();
        // The server ends up with Alpha at version 2 and Beta, Gamma and Lake at version 1.
        string k1 = await Upload(servers, "A_1", "Alpha");
        await Upload(servers, "A_1", "Alpha", k1);
        string k2 = await Upload(servers, "B_1", "Beta"), k3 = await Upload(servers, "G_1", "Gamma");
        await Upload(servers, "L_1", "Lake");
        using var player = new PlayerProcess(servers.Url);
        // Alpha is older locally and must offer Update. Beta is equal and Gamma is newer locally,
        // so neither does. Delta has no key, so it has no Update either.
        Local(player.DataDir, "A_1", "Alpha", k1, "1");
        Local(player.DataDir, "B_1", "Beta", k2, "1");
        Local(player.DataDir, "G_1", "Gamma", k3, "5");
        Local(player.DataDir, "D_1", "Delta");
        player.SignIn();

        string list = player.Show("GetSimulation.listParent");
        // Four local items plus server-only Lake make five. Server copies whose keys exist locally
        // must not be listed a second time.
        Assert.Equal(5, list.Split("SimulationItem(Clone)").Length - 1);
        Assert.Contains("UpdateButton", Item(list, "Alpha"));
        foreach (string title in new[] { "Beta", "Gamma", "Delta" })
            Assert.DoesNotContain("UpdateButton", Item(list, title));
        Assert.Contains("DownloadIcon", Item(list, "Lake"));
    }

    [Fact]
    public async Task CreateWithoutThumbnailGetsScreenshotAndNoStaleKey()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url);
        Local(player.DataDir, "Trip_1", "Trip", "k9", "3");
        string pic = Fixtures.Png(PlayerProcess.TempDir(), "pic.png");
        player.SignIn();

        // Open a simulation that has a key, come back, then create: picked and reset thumbnail.
        string printed = player.Run("click SimulationPrefab[0]", "until RenameSimulationName.simulationNameTMP Trip 30", "key escape",
            "until EscapeMenu.backToMenuButton Menu 10", "click EscapeMenu.backToMenuButton", "until Dashboard.usernameText Welcome 30",
            "click MenuManager.tabs[1].button", "file " + pic, "click NewSimulationForm.thumbnailButton", "click NewSimulationForm.resetButton",
            "type NewSimulationForm.nameInput Rocks", "click CreateSimulation.createButton", "until RenameSimulationName.simulationNameTMP Rocks 30");
        // Picking a file and then pressing reset must leave the new simulation without a chosen
        // thumbnail. Opening the keyed simulation beforehand must not pass its key on to the new
        // one.
        Assert.DoesNotContain("timeout", printed);

        string folder = Directory.GetDirectories(Path.Combine(player.DataDir, "Content"), "Rocks_*").Single();
        string thumb = Path.Combine(folder, "thumbnail.jpg");
        // With no thumbnail chosen, one is written later as thumbnail.jpg, so the test polls until
        // both info.json and the file agree.
        Eventually(() => (string)Fixtures.Info(folder)["thumbnail"] == "thumbnail.jpg" && File.Exists(thumb), "screenshot thumbnail");
        // FF D8 is the JPEG start-of-image marker, so the file is checked as a real JPEG.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(thumb)[..2]);
        Assert.Empty(Directory.GetFiles(folder, "default.*"));
        // A missing key and an empty key both pass, since null is mapped to "".
        Assert.Equal("", (string)Fixtures.Info(folder)["key"] ?? "");

        // Renaming the new simulation must not bring back a key either.
        player.Run("click RenameSimulationName.simulationNameButton", "type RenameSimulationName.simulationNameInput Rocks2",
            "submit RenameSimulationName.simulationNameInput");
        Assert.Equal("", (string)Fixtures.Info(folder)["key"] ?? "");
    }
}
