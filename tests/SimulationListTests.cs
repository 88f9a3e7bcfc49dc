using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>Jobs 22-24: import content, the scene list and the content list of an opened simulation.</summary>
public class SimulationListTests
{
    /// <summary>Writes simulation "Trip" (key k-1, version 3) before the Player starts, signs in and opens it.</summary>
    static PlayerProcess Open(Servers servers, params string[] scenes)
    {
        string data = PlayerProcess.TempDir();
        string info = Path.Combine(Fixtures.Simulation(data, "Trip_1", "Trip", scenes), "info.json");
        var json = JsonNode.Parse(File.ReadAllText(info));
        json["key"] = "k-1";
        json["version"] = "3";
        File.WriteAllText(info, json.ToJsonString());
        var player = new PlayerProcess(servers.Url, data);
        try
        {
            player.SignIn();
            string opened = player.Run("click SimulationPrefab[0]", "until RenameSimulationName.simulationNameButton Trip 30",
                scenes.Length > 0 ? $"until SceneItemPrefab[0] {scenes[0]} 30" : "wait 0");
            Assert.DoesNotContain("timeout", opened);
            return player;
        }
        catch { player.Dispose(); throw; }
    }

    static string OpenImportMenu(PlayerProcess p) =>
        Ok(p.Run("key space", "key i", "until Import360Content.importButton Import 10"));

    static string Ok(string printed)
    {
        Assert.DoesNotContain("timeout", printed);
        Assert.DoesNotContain("Exception", printed);
        return printed;
    }

    static string Sim(PlayerProcess p, string sub = "") => Path.Combine(p.DataDir, "Content", "Trip_1", sub);
    static JsonElement Info(PlayerProcess p) => JsonDocument.Parse(File.ReadAllText(Sim(p, "info.json"))).RootElement;
    static JsonElement Scene(PlayerProcess p, int i) => Info(p).GetProperty("scenes")[i];
    static string[] Hotspots(JsonElement scene) => scene.GetProperty("hotspots").EnumerateArray()
        .Select(h => $"{h.GetProperty("name").GetString()}>{h.GetProperty("targetSceneIndex").GetInt32()}").ToArray();
    static string[] Content(JsonElement scene) => scene.GetProperty("content").EnumerateArray()
        .Select(c => $"{c.GetProperty("name").GetString()}:{c.GetProperty("type").GetString()}").ToArray();
    static string[] Files(PlayerProcess p, int n) =>
        Directory.GetFiles(Sim(p, $"scene_{n}")).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

    /// <summary>Repeats `show target` until it satisfies ok (or fails after the timeout).</summary>
    static string ShowUntil(PlayerProcess p, string target, Func<string, bool> ok, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        string shown;
        while (!ok(shown = p.Show(target)))
            if (clock.Elapsed.TotalSeconds > seconds) throw new Xunit.Sdk.XunitException($"show {target}:\n{shown}");
        return shown;
    }

    static string Titles(string shown) => string.Join(",", shown.Split('\n')
        .Select(l => l.Trim()).Where(l => l.StartsWith("Title \"")).Select(l => l[7..^1]));

    [Fact]
    public async Task ImportContentCopiesFilesWhereTheCameraLooks()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river");
        string media = PlayerProcess.TempDir();
        Ok(player.Run("look 300 0"));
        OpenImportMenu(player);
        Ok(player.Run($"file {Fixtures.Png(media, "tree.png")}", "click Import360Content.importButton",
            $"file {Fixtures.Wav(media, "bird.wav")}", "click Import360Content.importButton",
            $"file {Fixtures.Glb(media, "rock.glb", "Rock")}", "click Import360Content.importButton"));

        string dots = ShowUntil(player, "ContentDots", s => s.Contains("rock.glb"));
        Assert.Matches("tree.png\\s+Icon.*\\s+Label \"tree\"[\\s\\S]*bird.wav[\\s\\S]*Label \"bird\"[\\s\\S]*Label \"rock\"", dots);
        Assert.Equal("tree,bird,rock", Titles(ShowUntil(player, "ContentPanel", s => s.Contains("\"rock\""))));
        Assert.Equal(new[] { "bird.wav", "forest.png", "rock.glb", "tree.png" }, Files(player, 1));

        var info = Info(player);
        var scene = info.GetProperty("scenes")[0];
        Assert.Equal(new[] { "tree.png:Media", "bird.wav:Audio", "rock.glb:Model" }, Content(scene));
        var at = scene.GetProperty("content").EnumerateArray()
            .Select(c => c.GetProperty("location").EnumerateArray().Select(v => v.GetSingle()).ToArray()).ToArray();
        Assert.All(at, l => Assert.Equal(at[0], l));
        Assert.Equal(1f, MathF.Sqrt(at[0].Sum(v => v * v)), 3);
        Assert.True(MathF.Abs(at[0][0]) > 0.1f, "the view turned, so the content is not straight ahead");
        Assert.Equal("k-1", info.GetProperty("key").GetString());
        Assert.Equal("3", info.GetProperty("version").GetString());
        Assert.Equal("user:1", info.GetProperty("owner").GetString());
        Assert.Equal(new[] { "Earth" }, info.GetProperty("topics").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("Science", info.GetProperty("subject").GetString());
    }

    [Fact]
    public async Task ContentNamesStayUniqueInTheScene()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river");
        string media = PlayerProcess.TempDir();
        string tree = Fixtures.Png(media, "tree.png");
        File.Copy(Fixtures.Wav(media, "song.wav"), Path.Combine(media, "tree.mp3"));
        OpenImportMenu(player);
        foreach (string file in new[] { tree, tree, tree, Path.Combine(media, "tree.mp3"), Fixtures.Png(media, "forest.png") })
            Ok(player.Run($"file {file}", "click Import360Content.importButton"));

        string list = ShowUntil(player, "ContentPanel", s => s.Contains("forest_2"));
        Assert.Equal("tree,tree_2,tree_3,tree_4,forest_2", Titles(list));
        Assert.Equal(new[] { "forest.png", "forest_2.png", "tree.png", "tree_2.png", "tree_3.png", "tree_4.mp3" },
            Files(player, 1));
        Assert.Equal(new[] { "tree.png:Media", "tree_2.png:Media", "tree_3.png:Media", "tree_4.mp3:Audio", "forest_2.png:Media" },
            Content(Scene(player, 0)));
    }

    [Fact]
    public async Task ImportContentWithoutASceneAsksForOneFirst()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers);
        OpenImportMenu(player);
        string printed = Ok(player.Run($"file {Fixtures.Png(PlayerProcess.TempDir(), "tree.png")}",
            "click Import360Content.importButton",
            "until LoadSimulationData.notificationPanel \"You need to upload the first scene before doing this\" 10"));
        Assert.DoesNotContain("dialog:", printed);
        Assert.False(Directory.Exists(Sim(player, "scene_1")));
        Assert.Equal(0, Info(player).GetProperty("scenes").GetArrayLength());
    }

    [Fact]
    public async Task SceneListSelectsRenamesReplacesLinksAndDeletes()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river", "cave", "lake");

        Ok(player.Run("click SceneItemPrefab[1].itemButton"));
        ShowUntil(player, "Hotspots", s => s.Contains("Label \"forest\"") && !s.Contains("Label \"river\""));

        Ok(player.Run("click SceneItemPrefab[2].renameButton", "type SceneItemPrefab[2].titleInput canyon",
            "submit SceneItemPrefab[2].titleInput"));
        Assert.Equal("forest,river,canyon,lake", Titles(player.Show("ScenePanel")));
        Assert.Contains("Label \"canyon\"", player.Show("Hotspots"));
        Assert.Equal("canyon", Scene(player, 2).GetProperty("sceneName").GetString());
        foreach (int i in new[] { 0, 1, 3 }) Assert.Contains("canyon>2", Hotspots(Scene(player, i)));

        Ok(player.Run($"file {Fixtures.Jpg(PlayerProcess.TempDir(), "dune.jpg")}", "click SceneItemPrefab[3].replaceButton"));
        Assert.Equal(new[] { "dune.jpg" }, Files(player, 4));
        Assert.Equal("dune.jpg", Scene(player, 3).GetProperty("skybox").GetString());
        Assert.Contains("sprite=64x32", player.Show("SceneItemPrefab[3]"));

        Ok(player.Run("click SceneItemPrefab[0].hotspotButton"));
        Assert.Contains("sprite=unlinkedSprite", player.Show("SceneItemPrefab[0].hotspotButton"));
        Assert.Equal(new[] { "canyon>2", "lake>3" }, Hotspots(Scene(player, 1)));
        ShowUntil(player, "Hotspots", s => !s.Contains("forest"));
        Ok(player.Run("click SceneItemPrefab[0].hotspotButton"));
        Assert.Contains("sprite=linkedSprite", player.Show("SceneItemPrefab[0].hotspotButton"));
        Assert.Equal(new[] { "canyon>2", "lake>3", "forest>0" }, Hotspots(Scene(player, 1)));
        ShowUntil(player, "Hotspots", s => s.Contains("Label \"forest\""));

        Ok(player.Run("click SceneItemPrefab[0].deleteButton"));
        ShowUntil(player, "ScenePanel", s => Titles(s) == "river,canyon,lake");
        Assert.Equal(new[] { "river.png" }, Files(player, 1));
        Assert.Equal(new[] { "cave.png" }, Files(player, 2));
        Assert.Equal(new[] { "dune.jpg" }, Files(player, 3));
        Assert.False(Directory.Exists(Sim(player, "scene_4")));
        Assert.Equal(new[] { "canyon>1", "lake>2" }, Hotspots(Scene(player, 0)));
        Assert.Equal(new[] { "river>0", "lake>2" }, Hotspots(Scene(player, 1)));
        Assert.Equal(new[] { "river>0", "canyon>1" }, Hotspots(Scene(player, 2)));
    }

    [Fact]
    public async Task ContentListRenamesRefusesTakenNamesReplacesAndDeletes()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river");
        string media = PlayerProcess.TempDir();
        OpenImportMenu(player);
        Ok(player.Run($"file {Fixtures.Png(media, "a.png")}", "click Import360Content.importButton",
            $"file {Fixtures.Wav(media, "b.wav")}", "click Import360Content.importButton",
            "until ContentDots/#1 b 10", "click ImportManager.closeButton"));

        Ok(player.Run("click ContentItemPrefab[0].renameButton", "type ContentItemPrefab[0].titleInput cat",
            "submit ContentItemPrefab[0].titleInput"));
        Assert.Equal("cat,b", Titles(player.Show("ContentPanel")));
        Assert.Contains("Label \"cat\"", player.Show("ContentDots"));
        Assert.Equal(new[] { "b.wav", "cat.png", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.png:Media", "b.wav:Audio" }, Content(Scene(player, 0)));

        Ok(player.Run("click ContentItemPrefab[0].renameButton", "type ContentItemPrefab[0].titleInput b",
            "submit ContentItemPrefab[0].titleInput",
            "until LoadSimulationData.notificationPanel \"Name 'b' already exists. Reverted to 'cat'\" 10"));
        Assert.Equal("cat,b", Titles(ShowUntil(player, "ContentPanel", s => Titles(s) == "cat,b")));
        Assert.Equal(new[] { "b.wav", "cat.png", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.png:Media", "b.wav:Audio" }, Content(Scene(player, 0)));

        Ok(player.Run($"file {Fixtures.Jpg(media, "photo.jpg")}", "click ContentItemPrefab[0].replaceButton"));
        ShowUntil(player, "ContentDots", s => s.Contains("cat.jpg"));
        Assert.Equal(new[] { "b.wav", "cat.jpg", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.jpg:Media", "b.wav:Audio" }, Content(Scene(player, 0)));

        Ok(player.Run("click ContentItemPrefab[1].deleteButton"));
        Assert.Equal("cat", Titles(ShowUntil(player, "ContentPanel", s => !s.Contains("\"b\""))));
        ShowUntil(player, "ContentDots", s => !s.Contains("b.wav"));
        Assert.Equal(new[] { "cat.jpg", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.jpg:Media" }, Content(Scene(player, 0)));
    }

    [Fact]
    public async Task RightClickMenuDoesWhatTheButtonsDo()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river");
        string media = PlayerProcess.TempDir();
        OpenImportMenu(player);
        Ok(player.Run($"file {Fixtures.Png(media, "a.png")}", "click Import360Content.importButton",
            "until ContentItemPrefab[0] a 10", "click ImportManager.closeButton"));

        string menu = Ok(player.Run("rightclick ContentItemPrefab[0]", "show RightClickMenuCanvas"));
        Assert.Contains("RenameButton", menu);
        Assert.DoesNotContain("UnlinkButton", menu);
        Ok(player.Run("click RightClickMenu.renameButton", "type ContentItemPrefab[0].titleInput leaf",
            "submit ContentItemPrefab[0].titleInput"));
        Assert.Equal(new[] { "forest.png", "leaf.png" }, Files(player, 1));
        Ok(player.Run($"file {Fixtures.Jpg(media, "photo.jpg")}", "rightclick ContentItemPrefab[0]", "click RightClickMenu.replaceButton"));
        Assert.Equal(new[] { "forest.png", "leaf.jpg" }, Files(player, 1));
        Ok(player.Run("rightclick ContentItemPrefab[0]", "click RightClickMenu.deleteButton"));
        ShowUntil(player, "ContentPanel", s => Titles(s) == "");
        Assert.Equal(new[] { "forest.png" }, Files(player, 1));
        Assert.Empty(Content(Scene(player, 0)));

        // Unlink on the current scene's own item: a scene never links to itself.
        Assert.Contains("UnlinkButton", Ok(player.Run("rightclick SceneItemPrefab[0]", "show RightClickMenuCanvas")));
        Ok(player.Run("click RightClickMenu.unlinkButton"));
        Assert.Equal(new[] { "river>1" }, Hotspots(Scene(player, 0)));
        Ok(player.Run("rightclick SceneItemPrefab[1]", "click RightClickMenu.unlinkButton"));
        Assert.Empty(Hotspots(Scene(player, 0)));
        Assert.Contains("sprite=unlinkedSprite", player.Show("SceneItemPrefab[1].hotspotButton"));
    }
}
