/*
 * Drives a Player process through command strings to check importing content into an opened
 * simulation and editing its scene and content lists, then reads the simulation folder back to
 * confirm what was stored. Each test starts the servers, writes and opens a fixture with Open, and
 * sends commands through Run and RunUntil, with Ok failing on any printed "timeout" or
 * "Exception". The small helpers flatten info.json and the folders into comparable strings:
 * hotspots as name>targetSceneIndex, content as name:type, files as ordinal-sorted names, and list
 * titles as a comma-joined string. Scenes are indexed from 0 in info.json, but their folders count
 * from 1, so scenes[0] lives in scene_1.
 */
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>Jobs 22-24: import content, the scene list and the content list of an opened simulation.</summary>
public class SimulationListTests
{
    /// <summary>Writes simulation "Trip" (key k-1, version 3) before the Player starts, signs in and opens it.</summary>
    static PlayerProcess Open(Servers servers, params string[] scenes)
    {
        // Each call gets its own temporary data folder, so no state carries over from another
        // test.
        string data = PlayerProcess.TempDir();
        string folder = Fixtures.Simulation(data, "Trip_1", "Trip", scenes);
        var json = Fixtures.Info(folder);
        // The key and version are set to known values so that
        // ImportContentCopiesFilesWhereTheCameraLooks can check that an import rewrites info.json
        // without changing them.
        json["key"] = "k-1";
        json["version"] = "3";
        // This file must be written before the PlayerProcess is created, because the Player reads
        // the simulation when it starts.
        File.WriteAllText(Path.Combine(folder, "info.json"), json.ToJsonString());
        var player = new PlayerProcess(servers.Url, data);
        // If signing in or opening throws, the catch disposes the player before rethrowing, so a
        // failed setup does not leave the process running.
        try
        {
            player.SignIn();
            // With scenes, the last command also waits until the first scene item shows the first
            // scene's name. With none there is no item to wait for, so "wait 0" takes its place.
            string opened = player.Run("click SimulationPrefab[0]", "until RenameSimulationName.simulationNameButton Trip 30",
                scenes.Length > 0 ? $"until SceneItemPrefab[0] {scenes[0]} 30" : "wait 0");
            // A printed "timeout" means one of the until commands ran out before its text
            // appeared.
            Assert.DoesNotContain("timeout", opened);
            return player;
        }
        catch { player.Dispose(); throw; }
    }

    /// <summary>
    /// Space switches to editor mode, and i then opens the import menu. The wait ends once the
    /// import button reads Import.
    /// </summary>
    static string OpenImportMenu(PlayerProcess p) =>
        Ok(p.Run("key space", "key i", "until Import360Content.importButton Import 10"));

    /// <summary>
    /// Ok returns the printed text unchanged, so a check can wrap a Run call and still use its
    /// output.
    /// </summary>
    static string Ok(string printed)
    {
        Assert.DoesNotContain("timeout", printed);
        Assert.DoesNotContain("Exception", printed);
        return printed;
    }

    /// <summary>
    /// An empty sub makes Path.Combine return the Trip_1 folder itself, which is what Info reads.
    /// </summary>
    static string Sim(PlayerProcess p, string sub = "") => Path.Combine(p.DataDir, "Content", "Trip_1", sub);
    static JsonNode Info(PlayerProcess p) => Fixtures.Info(Sim(p));
    static JsonNode Scene(PlayerProcess p, int i) => Info(p)["scenes"][i];
    /// <summary>
    /// A hotspot becomes, for example, "canyon&gt;2", where the number is the 0-based index of the
    /// scene it leads to.
    /// </summary>
    static string[] Hotspots(JsonNode scene) => scene["hotspots"].AsArray()
        .Select(h => $"{(string)h["name"]}>{(int)h["targetSceneIndex"]}").ToArray();
    static string[] Content(JsonNode scene) => scene["content"].AsArray()
        .Select(c => $"{(string)c["name"]}:{(string)c["type"]}").ToArray();
    /// <summary>
    /// n counts folders from 1. The ordinal sort puts '.' (0x2E) before '_' (0x5F), so forest.png
    /// comes before forest_2.png, which is the order the expected arrays use.
    /// </summary>
    static string[] Files(PlayerProcess p, int n) =>
        Directory.GetFiles(Sim(p, $"scene_{n}")).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// For a trimmed line Title "tree", the range 7..^1 removes the seven characters of Title and
    /// the opening quote, plus the closing quote, leaving tree. Trim also removes a trailing \r.
    /// Output with no titles gives "".
    /// </summary>
    static string Titles(string shown) => string.Join(",", shown.Split('\n')
        .Select(l => l.Trim()).Where(l => l.StartsWith("Title \"")).Select(l => l[7..^1]));

    [Fact]
    public async Task ImportContentCopiesFilesWhereTheCameraLooks()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river");
        string media = PlayerProcess.TempDir();
        // The view is turned before importing, so every imported item should be placed off-centre
        // in the direction the camera faces.
        Ok(player.Run("look 300 0"));
        OpenImportMenu(player);
        Ok(player.Run($"file {Fixtures.Png(media, "tree.png")}", "click Import360Content.importButton",
            $"file {Fixtures.Wav(media, "bird.wav")}", "click Import360Content.importButton",
            $"file {Fixtures.Glb(media, "rock.glb", "Rock")}", "click Import360Content.importButton"));

        // RunUntil repeats "show ContentDots" until rock.glb appears, because dots are added after
        // the import clicks return.
        string dots = player.RunUntil(s => s.Contains("rock.glb"), 20, "show ContentDots");
        // The dots must appear in import order, and each label must be the file name without its
        // extension.
        Assert.Matches("tree.png\\s+Icon.*\\s+Label \"tree\"[\\s\\S]*bird.wav[\\s\\S]*Label \"bird\"[\\s\\S]*Label \"rock\"", dots);
        Assert.Equal("tree,bird,rock", Titles(player.RunUntil(s => s.Contains("\"rock\""), 20, "show ContentPanel")));
        // scene_1 now holds the sky forest.png plus the three imported copies.
        Assert.Equal(new[] { "bird.wav", "forest.png", "rock.glb", "tree.png" }, Files(player, 1));

        var info = Info(player);
        var scene = info["scenes"][0];
        Assert.Equal(new[] { "tree.png:Media", "bird.wav:Audio", "rock.glb:Model" }, Content(scene));
        // Each item's location is read as a float array so the positions can be compared.
        var at = scene["content"].AsArray()
            .Select(c => c["location"].AsArray().Select(v => (float)v).ToArray()).ToArray();
        // All three items were imported without moving the view, so they must share one location.
        Assert.All(at, l => Assert.Equal(at[0], l));
        // The location is a direction of length 1, checked to three decimals.
        Assert.Equal(1f, MathF.Sqrt(at[0].Sum(v => v * v)), 3);
        Assert.True(MathF.Abs(at[0][0]) > 0.1f, "the view turned, so the content is not straight ahead");
        // The import rewrote info.json. These fields must come through exactly as the fixture and
        // Open left them.
        Assert.Equal("k-1", (string)info["key"]);
        Assert.Equal("3", (string)info["version"]);
        Assert.Equal("user:1", (string)info["owner"]);
        Assert.Equal(new[] { "Earth" }, info["topics"].AsArray().Select(t => (string)t));
        Assert.Equal("Science", (string)info["subject"]);
    }

    [Fact]
    public async Task ContentNamesStayUniqueInTheScene()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river");
        string media = PlayerProcess.TempDir();
        string tree = Fixtures.Png(media, "tree.png");
        // The audio file is copied under the name tree.mp3, so an audio item shares the base name
        // tree with the images.
        File.Copy(Fixtures.Wav(media, "song.wav"), Path.Combine(media, "tree.mp3"));
        OpenImportMenu(player);
        // tree.png is imported three times, then tree.mp3, then a forest.png whose base name is
        // already in use in this scene.
        foreach (string file in new[] { tree, tree, tree, Path.Combine(media, "tree.mp3"), Fixtures.Png(media, "forest.png") })
            Ok(player.Run($"file {file}", "click Import360Content.importButton"));

        string list = player.RunUntil(s => s.Contains("forest_2"), 20, "show ContentPanel");
        // Suffixes count from _2 and ignore the extension: the mp3 becomes tree_4 after tree,
        // tree_2 and tree_3. The new forest becomes forest_2.
        Assert.Equal("tree,tree_2,tree_3,tree_4,forest_2", Titles(list));
        // Only the name gets a suffix, and each file keeps its own extension, so the audio is
        // stored as tree_4.mp3.
        Assert.Equal(new[] { "forest.png", "forest_2.png", "tree.png", "tree_2.png", "tree_3.png", "tree_4.mp3" },
            Files(player, 1));
        Assert.Equal(new[] { "tree.png:Media", "tree_2.png:Media", "tree_3.png:Media", "tree_4.mp3:Audio", "forest_2.png:Media" },
            Content(Scene(player, 0)));
    }

    [Fact]
    public async Task ImportContentWithoutASceneAsksForOneFirst()
    {
        await using var servers = await Servers.Start();
        // Open is called with no scenes, so the simulation starts with an empty scene list.
        using var player = Open(servers);
        OpenImportMenu(player);
        // The import must end in the notice instead of adding content.
        string printed = Ok(player.Run($"file {Fixtures.Png(PlayerProcess.TempDir(), "tree.png")}",
            "click Import360Content.importButton",
            "until LoadSimulationData.notificationPanel \"You need to upload the first scene before doing this\" 10"));
        Assert.DoesNotContain("dialog:", printed);
        // Nothing may be written on refusal: no scene_1 folder, and the scenes array stays empty.
        Assert.False(Directory.Exists(Sim(player, "scene_1")));
        Assert.Empty(Info(player)["scenes"].AsArray());
    }

    [Fact]
    public async Task SceneListSelectsRenamesReplacesLinksAndDeletes()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river", "cave", "lake");

        // Item 1 is river. Its hotspots then show forest but not river itself.
        Ok(player.Run("click SceneItemPrefab[1].itemButton"));
        player.RunUntil(s => s.Contains("Label \"forest\"") && !s.Contains("Label \"river\""), 20, "show Hotspots");

        // The rename is applied on submit, and it changes the list, the shown hotspot label and
        // info.json together.
        Ok(player.Run("click SceneItemPrefab[2].renameButton", "type SceneItemPrefab[2].titleInput canyon",
            "submit SceneItemPrefab[2].titleInput"));
        Assert.Equal("forest,river,canyon,lake", Titles(player.Show("ScenePanel")));
        Assert.Contains("Label \"canyon\"", player.Show("Hotspots"));
        Assert.Equal("canyon", (string)Scene(player, 2)["sceneName"]);
        // Every other scene's hotspot to index 2 takes the new name, while the index stays the
        // same.
        foreach (int i in new[] { 0, 1, 3 }) Assert.Contains("canyon>2", Hotspots(Scene(player, i)));

        // Replacing lake's sky with a 96x48 dune.jpg must leave scene_4 holding only the new file.
        Ok(player.Run($"file {Fixtures.Jpg(PlayerProcess.TempDir(), "dune.jpg", 96, 48)}", "click SceneItemPrefab[3].replaceButton"));
        Assert.Equal(new[] { "dune.jpg" }, Files(player, 4));
        Assert.Equal("dune.jpg", (string)Scene(player, 3)["skybox"]);
        // The list item's thumbnail takes the new picture's size.
        Assert.Contains("sprite=96x48", player.Show("SceneItemPrefab[3]"));

        // While river is shown, the hotspot button on item 0 (forest) toggles river's link to
        // forest. The first click removes forest>0.
        Ok(player.Run("click SceneItemPrefab[0].hotspotButton"));
        Assert.Contains("sprite=unlinkedSprite", player.Show("SceneItemPrefab[0].hotspotButton"));
        Assert.Equal(new[] { "canyon>2", "lake>3" }, Hotspots(Scene(player, 1)));
        player.RunUntil(s => !s.Contains("forest"), 20, "show Hotspots");
        // The second click links forest again. The hotspot is appended at the end, after canyon
        // and lake.
        Ok(player.Run("click SceneItemPrefab[0].hotspotButton"));
        Assert.Contains("sprite=linkedSprite", player.Show("SceneItemPrefab[0].hotspotButton"));
        Assert.Equal(new[] { "canyon>2", "lake>3", "forest>0" }, Hotspots(Scene(player, 1)));
        player.RunUntil(s => s.Contains("Label \"forest\""), 20, "show Hotspots");

        // The shown canyon's sky replaced by a different picture of the same name shows the new one;
        // deleting a scene before it keeps canyon shown.
        Ok(player.Run("click SceneItemPrefab[2].itemButton"));
        player.RunUntil(s => s.Contains("Label \"river\"") && !s.Contains("Label \"canyon\""), 20, "show Hotspots");
        // The replacement keeps the file name cave.png but is a different picture. The shown sky
        // must change to its 64x32 size, not stay on the old one.
        Ok(player.Run($"file {Fixtures.Png(PlayerProcess.TempDir(), "cave.png")}", "click SceneItemPrefab[2].replaceButton"));
        player.RunUntil(s => s.Contains("skybox: 64x32"), 20, "show Hotspots");
        Assert.Contains("sprite=64x32", player.Show("SceneItemPrefab[2]"));
        // Deleting forest at index 0 while canyon is shown must keep canyon on screen.
        Ok(player.Run("click SceneItemPrefab[0].deleteButton"));
        player.RunUntil(s => Titles(s) == "river,canyon,lake", 20, "show ScenePanel");
        player.RunUntil(s => s.Contains("Label \"lake\"") && !s.Contains("Label \"forest\""), 20, "show Hotspots");
        Assert.Contains("skybox: 64x32", player.Show("Hotspots"));
        // Folders are renumbered after the deletion: river moves to scene_1, cave.png to scene_2
        // and dune.jpg to scene_3, and scene_4 is removed.
        Assert.Equal(new[] { "river.png" }, Files(player, 1));
        Assert.Equal(new[] { "cave.png" }, Files(player, 2));
        Assert.Equal(new[] { "dune.jpg" }, Files(player, 3));
        Assert.False(Directory.Exists(Sim(player, "scene_4")));
        // Hotspot targets shift down by one. For example, canyon>2 becomes canyon>1, and links to
        // forest disappear.
        Assert.Equal(new[] { "canyon>1", "lake>2" }, Hotspots(Scene(player, 0)));
        Assert.Equal(new[] { "river>0", "lake>2" }, Hotspots(Scene(player, 1)));
        Assert.Equal(new[] { "river>0", "canyon>1" }, Hotspots(Scene(player, 2)));

        // Picking the sky file the scene already has keeps it.
        Ok(player.Run($"file {Sim(player, "scene_1/river.png")}", "click SceneItemPrefab[0].replaceButton"));
        Assert.Equal(new[] { "river.png" }, Files(player, 1));
    }

    [Fact]
    public async Task ContentListRenamesRefusesTakenNamesReplacesAndDeletes()
    {
        await using var servers = await Servers.Start();
        using var player = Open(servers, "forest", "river");
        string media = PlayerProcess.TempDir();
        OpenImportMenu(player);
        // The wait until dot #1 reads b makes sure both imports have finished before the menu is
        // closed.
        Ok(player.Run($"file {Fixtures.Png(media, "a.png")}", "click Import360Content.importButton",
            $"file {Fixtures.Wav(media, "b.wav")}", "click Import360Content.importButton",
            "until ContentDots/#1 b 10", "click ImportManager.closeButton"));

        // Renaming a to cat renames its file to cat.png and keeps the extension.
        Ok(player.Run("click ContentItemPrefab[0].renameButton", "type ContentItemPrefab[0].titleInput cat",
            "submit ContentItemPrefab[0].titleInput"));
        Assert.Equal("cat,b", Titles(player.Show("ContentPanel")));
        Assert.Contains("Label \"cat\"", player.Show("ContentDots"));
        Assert.Equal(new[] { "b.wav", "cat.png", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.png:Media", "b.wav:Audio" }, Content(Scene(player, 0)));

        // b is taken by b.wav. The name clash ignores the extension, so the rename is refused and
        // the name reverts.
        Ok(player.Run("click ContentItemPrefab[0].renameButton", "type ContentItemPrefab[0].titleInput b",
            "submit ContentItemPrefab[0].titleInput",
            "until LoadSimulationData.notificationPanel \"Name 'b' already exists. Reverted to 'cat'\" 10"));
        Assert.Equal("cat,b", Titles(player.RunUntil(s => Titles(s) == "cat,b", 20, "show ContentPanel")));
        // After the refused rename, neither the files nor info.json change.
        Assert.Equal(new[] { "b.wav", "cat.png", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.png:Media", "b.wav:Audio" }, Content(Scene(player, 0)));

        // The replacement keeps the item name cat but takes the new file's extension, so cat.png
        // gives way to cat.jpg.
        Ok(player.Run($"file {Fixtures.Jpg(media, "photo.jpg", 80, 40)}", "click ContentItemPrefab[0].replaceButton"));
        player.RunUntil(s => s.Contains("cat.jpg"), 20, "show ContentDots");
        player.RunUntil(s => s.Contains("sprite=80x40"), 20, "show ContentItemPrefab[0]");
        Assert.Equal(new[] { "b.wav", "cat.jpg", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.jpg:Media", "b.wav:Audio" }, Content(Scene(player, 0)));

        // Deleting b removes its file, its dot, its list entry and its info.json entry.
        Ok(player.Run("click ContentItemPrefab[1].deleteButton"));
        Assert.Equal("cat", Titles(player.RunUntil(s => !s.Contains("\"b\""), 20, "show ContentPanel")));
        player.RunUntil(s => !s.Contains("b.wav"), 20, "show ContentDots");
        Assert.Equal(new[] { "cat.jpg", "forest.png" }, Files(player, 1));
        Assert.Equal(new[] { "cat.jpg:Media" }, Content(Scene(player, 0)));

        // A different picture of the same name (cat.jpg) shows in the list and in the viewer.
        void ViewerShows(string size)
        {
            player.Run("key space");
            player.Run("tap cat.jpg");
            player.RunUntil(s => s.Contains($"DisplayImage sprite={size}"), 20, "show ContentDisplayerCanvas");
            player.Run("click MediaContentDisplayer.closeButton");
            // This wait lasts until the displayer panel is gone, so the next key press is not
            // taken by the viewer.
            player.RunUntil(s => !s.Contains("ContentDisplayerPanel"), 20, "show ContentDisplayerCanvas");
            player.Run("key space");
        }
        ViewerShows("80x40");
        // tall.jpg (40x80) also ends up stored as cat.jpg. The second viewer check shows the
        // viewer does not keep the earlier 80x40 picture.
        Ok(player.Run($"file {Fixtures.Jpg(media, "tall.jpg", 40, 80)}", "click ContentItemPrefab[0].replaceButton"));
        player.RunUntil(s => s.Contains("sprite=40x80"), 20, "show ContentItemPrefab[0]");
        ViewerShows("40x80");

        // Picking the file the item already has keeps it.
        Ok(player.Run($"file {Sim(player, "scene_1/cat.jpg")}", "click ContentItemPrefab[0].replaceButton"));
        Assert.Equal(new[] { "cat.jpg", "forest.png" }, Files(player, 1));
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

        // The menu for a content item offers rename, but not unlink.
        string menu = Ok(player.Run("rightclick ContentItemPrefab[0]", "show RightClickMenuCanvas"));
        Assert.Contains("RenameButton", menu);
        Assert.DoesNotContain("UnlinkButton", menu);
        Ok(player.Run("click RightClickMenu.renameButton", "type ContentItemPrefab[0].titleInput leaf",
            "submit ContentItemPrefab[0].titleInput"));
        Assert.Equal(new[] { "forest.png", "leaf.png" }, Files(player, 1));
        // The file is chosen before the menu opens, so the replace button picks it up.
        Ok(player.Run($"file {Fixtures.Jpg(media, "photo.jpg")}", "rightclick ContentItemPrefab[0]", "click RightClickMenu.replaceButton"));
        Assert.Equal(new[] { "forest.png", "leaf.jpg" }, Files(player, 1));
        Ok(player.Run("rightclick ContentItemPrefab[0]", "click RightClickMenu.deleteButton"));
        // Titles returns "" once the content list has no items.
        player.RunUntil(s => Titles(s) == "", 20, "show ContentPanel");
        Assert.Equal(new[] { "forest.png" }, Files(player, 1));
        Assert.Empty(Content(Scene(player, 0)));

        // Unlink on the current scene's own item: a scene never links to itself.
        Assert.Contains("UnlinkButton", Ok(player.Run("rightclick SceneItemPrefab[0]", "show RightClickMenuCanvas")));
        Ok(player.Run("click RightClickMenu.unlinkButton"));
        Assert.Equal(new[] { "river>1" }, Hotspots(Scene(player, 0)));
        // Unlink on river removes forest's link to it, and the item's hotspot button switches to
        // the unlinked sprite.
        Ok(player.Run("rightclick SceneItemPrefab[1]", "click RightClickMenu.unlinkButton"));
        Assert.Empty(Hotspots(Scene(player, 0)));
        Assert.Contains("sprite=unlinkedSprite", player.Show("SceneItemPrefab[1].hotspotButton"));

        // The last scene cannot be deleted, from the menu either.
        Ok(player.Run("rightclick SceneItemPrefab[1]", "click RightClickMenu.deleteButton"));
        player.RunUntil(s => Titles(s) == "forest", 20, "show ScenePanel");
        // Deleting forest is then refused, and info.json still holds forest as its single scene.
        Ok(player.Run("rightclick SceneItemPrefab[0]", "click RightClickMenu.deleteButton"));
        Assert.Equal("forest", (string)Assert.Single(Info(player)["scenes"].AsArray())["sceneName"]);
    }
}
