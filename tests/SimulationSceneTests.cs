/*
 * Opens a two-scene fixture in the Player and checks the fade cover on load, moving between scenes
 * through hotspots, switching editor mode, and importing 360 images or videos as new scenes. Trip
 * writes the fixture: the first scene gets an image dot Map.png, and the next one gets an audio
 * dot Song.wav plus a 256x128 sky. It then signs in and runs the Open commands, keeping the
 * printed FadeCanvas in the opened field. Assertions compare the Player's printed tree with
 * info.json read through Fixtures.Info.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Tests;

public class SimulationSceneTests
{
    /// <summary>
    /// These commands wait for the library item, open it and wait for the name button. They are
    /// shared by Trip and by the reopen steps in EverySceneLoadReturnsToViewMode.
    /// </summary>
    static readonly string[] Open =
        { "until SimulationPrefab[0] Field 30", "click SimulationPrefab[0]", "until SimulationNameButton Field 30" };
    /// <summary>
    /// Media is static, so one temporary folder holds the media files of every test in this class.
    /// </summary>
    static readonly string Media = PlayerProcess.TempDir();

    /// <summary>Signs in and opens "Field trip": Forest (128x64 sky, image dot Map), then River (256x128 sky,
    /// audio dot Song), each with a hotspot to the other.</summary>
    string opened;

    /// <summary>
    /// root returns the simulation folder, so tests can check the files and info.json the Player
    /// writes.
    /// </summary>
    PlayerProcess Trip(Servers servers, out string root, params string[] scenes)
    {
        string data = PlayerProcess.TempDir();
        root = Fixtures.Simulation(data, "Trip", "Field trip", scenes);
        var info = Fixtures.Info(root);
        var dots = new[] { ("Map.png", "Media"), ("Song.wav", "Audio") };
        for (int i = 0; i < scenes.Length; i++)
        {
            // Scene folders count from 1, so scenes[i] is kept in scene_{i + 1}.
            string dir = Path.Combine(root, $"scene_{i + 1}");
            // The first scene keeps the fixture's sky and gets Map.png. The second gets Song.wav
            // and a 256x128 <name>.png, which the checks later read as River's sky size.
            if (i == 0) Fixtures.Png(dir, "Map.png");
            else { Fixtures.Wav(dir, "Song.wav"); Fixtures.Png(dir, scenes[i] + ".png", 256, 128); }
            // Each scene's content is replaced by one dot. Its location (-1, i, 1) differs between
            // the scenes.
            info["scenes"][i]["content"] = new JsonArray(new JsonObject
            {
                ["name"] = dots[i].Item1, ["icon"] = "", ["type"] = dots[i].Item2, ["description"] = "",
                ["location"] = new JsonArray(-1f, i, 1f), ["rotations"] = new JsonArray(0f, 0f, 0f), ["scale"] = 1f,
            });
        }
        // info.json is saved before the Player starts, so the Player loads the edited content.
        File.WriteAllText(Path.Combine(root, "info.json"), info.ToJsonString());
        var player = new PlayerProcess(servers.Url, data).SignIn();
        // "show FadeCanvas" is appended so that opened records the fade state right after the
        // simulation opens.
        opened = player.Run(Open.Append("show FadeCanvas").ToArray());
        Assert.DoesNotContain("timeout", opened);
        return player;
    }

    /// <summary>
    /// For example, "River&gt;1,Lake&gt;2". Unlike the Hotspots helper in SimulationListTests, this
    /// one joins the hotspots into a single string.
    /// </summary>
    static string Hotspots(JsonNode scene) =>
        string.Join(",", scene["hotspots"].AsArray().Select(h => $"{h["name"]}>{h["targetSceneIndex"]}"));

    /// <summary>Whether `call CurrentSceneIndex get_sceneIndex` printed n.</summary>
    static Func<string, bool> SceneIndexIs(int n) => o => Regex.IsMatch(o, $@"^= {n}\r?$", RegexOptions.Multiline);

    /// <summary>
    /// Returns the two commands as one string separated by a newline.
    /// </summary>
    static string Import(string file) => $"file {file}\nclick Import360Scene.importButton";

    [Fact]
    public async Task OpenIsBlackUntilPreloadedThenShowsFirstScene()
    {
        await using var servers = await Servers.Start();
        using var player = Trip(servers, out _, "Forest", "River");
        // Right after opening, the fade image prints with no alpha attribute. Only later does it
        // print alpha=0, which the next line waits for.
        Assert.Matches(@"FadeImage\n", opened);
        // The 0.2 wait spaces out the repeated "show FadeCanvas" calls.
        player.RunUntil(s => Regex.IsMatch(s, @"FadeImage alpha=0\n"), 30, "show FadeCanvas", "wait 0.2");
        string shown = player.Show();
        // 128x64 is Forest's sky, so the first scene is on screen.
        Assert.Contains("skybox: 128x64", shown);
        Assert.Contains("Label \"River\"", player.Show("Hotspots"));
        Assert.Contains("Label \"Map\"", player.Show("ContentDots"));
        Assert.Matches("Title \"Forest\"(.|\n)*Title \"River\"", player.Show("SceneList"));
    }

    [Fact]
    public async Task DraggingTurnsTheViewAndHotspotsMoveBetweenScenes()
    {
        await using var servers = await Servers.Start();
        using var player = Trip(servers, out _, "Forest", "River");
        // River's hotspot lies 57 degrees to the right; Look eases toward the dragged angle, so the centre of
        // the screen is pressed until it lands on that hotspot and the scene index moves to River.
        player.Run("look 286 0");
        // The centre of the screen is pressed and released repeatedly until the printed scene
        // index is 2, which is River.
        player.RunUntil(SceneIndexIs(2), 15, "mouse 960 540", "press", "release", "call CurrentSceneIndex get_sceneIndex");
        string moved = player.Run("until Hotspots Forest 15", "until ContentDots Song 15", "show");
        Assert.DoesNotContain("timeout", moved);
        Assert.Contains("skybox: 256x128", moved);
        // Forest's Map dot must be gone once River has loaded.
        Assert.DoesNotContain("\"Map\"", moved);

        // This turns the view back by the same amount. Forest's hotspot is then tapped by name.
        player.Run("look -286 0");
        player.RunUntil(SceneIndexIs(1), 15, "tap Forest", "call CurrentSceneIndex get_sceneIndex");
        string back = player.Run("until Hotspots River 15", "until ContentDots Map 15", "show");
        Assert.DoesNotContain("timeout", back);
        Assert.Contains("skybox: 128x64", back);
    }

    [Fact]
    public async Task SpaceTogglesEditorModeWhereIOpensTheImportMenu()
    {
        await using var servers = await Servers.Start();
        using var player = Trip(servers, out _, "Forest", "River");
        // i does nothing until space has switched to editor mode.
        Assert.DoesNotContain("ImportMenuPanel", player.Run("key i", "show"));
        Assert.Contains("Import360SceneButton", player.Run("key space", "key i", "show ImportMenuPanel"));
        // After the menu closes, space leaves editor mode, so i no longer opens the menu.
        Assert.DoesNotContain("ImportMenuPanel", player.Run("click ImportManager.closeButton", "key space", "key i", "show"));
    }

    [Fact]
    public async Task ImportedImageBecomesANewLinkedSceneAndTheViewMovesThere()
    {
        await using var servers = await Servers.Start();
        using var player = Trip(servers, out string root, "Forest", "River");
        string lake = Fixtures.Png(Media, "Lake.png");
        // The import switches the view to the new scene and closes the menu. The wait for a Forest
        // hotspot confirms that Lake is shown.
        string shown = player.Run("key space", "key i", Import(lake), "until Notification \"Imported 360 image: Lake.png\" 10",
            "until Hotspots Forest 15", "show");
        Assert.DoesNotContain("timeout", shown);
        Assert.Contains("skybox: 64x32", shown);
        Assert.DoesNotContain("ImportMenuPanel", shown);
        Assert.Contains("Title \"Lake\"", shown);

        Assert.True(File.Exists(Path.Combine(root, "scene_3", "Lake.png")));
        var scenes = Fixtures.Info(root)["scenes"].AsArray();
        // Lake is appended as the third scene, at index 2.
        Assert.Equal(3, scenes.Count);
        Assert.Equal("Lake.png", (string)scenes[2]["skybox"]);
        // Every scene links to every other one: Lake links to both older scenes, and each of them
        // gains Lake>2.
        Assert.Equal("River>1,Lake>2", Hotspots(scenes[0]));
        Assert.Equal("Forest>0,Lake>2", Hotspots(scenes[1]));
        Assert.Equal("Forest>0,River>1", Hotspots(scenes[2]));
    }

    [Fact]
    public async Task UnsupportedVideoFormatsAreRefusedWithANotice()
    {
        await using var servers = await Servers.Start();
        using var player = Trip(servers, out string root, "Forest", "River");
        player.Run("key space", "key i");
        foreach (var ext in new[] { ".mov", ".webm", ".avi", ".mkv" })
        {
            // The file only holds the text "video". The refusal depends on the extension alone.
            File.WriteAllText(Path.Combine(Media, "Clip" + ext), "video");
            string shown = player.Run(Import(Path.Combine(Media, "Clip" + ext)),
                $"until Notification \"Unsupported format: {ext}. Please use MP4 (H.264) for videos.\" 10");
            Assert.DoesNotContain("timeout", shown);
        }
        // No refused file may create a scene folder or an info.json entry.
        Assert.False(Directory.Exists(Path.Combine(root, "scene_3")));
        Assert.Equal(2, Fixtures.Info(root)["scenes"].AsArray().Count);
    }

    [Fact]
    public async Task Mp4ImportedIntoANewSimulationPlaysAsTheSky()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url).SignIn();
        string clip = Path.Combine(Media, "Clip.mp4");
        File.WriteAllText(clip, "video");
        // The new simulation is created from the create tab, and its first scene is imported from
        // the MP4.
        string created = player.Run("click CreateTabButton", "type NewSimulationForm.nameInput Ocean",
            "click CreateSimulation.createButton", "until SimulationNameButton Ocean 30", "key space", "key i",
            Import(clip), "until Notification \"Imported 360 video: Clip.mp4\" 10");
        Assert.DoesNotContain("timeout", created);

        // The folder is named Ocean_ plus a suffix. Single also asserts that only one such folder
        // exists.
        string root = Directory.GetDirectories(Path.Combine(player.DataDir, "Content"), "Ocean_*").Single();
        // RunUntil polls "show" until a video path appears after the sky size.
        string shown = player.RunUntil(s => Regex.IsMatch(s, "  video: "), 30, "show", "wait 0.2");
        Assert.Contains($"skybox: 4096x2048  video: {Path.Combine(root, "scene_1", "Clip.mp4")}", shown);
        Assert.Contains("Title \"Clip\"", shown);
        var scene = Fixtures.Info(root)["scenes"].AsArray().Single();
        Assert.Equal("Clip.mp4", (string)scene["skybox"]);
        // The only scene has no other scene to link to, so its hotspot list is empty.
        Assert.Empty(scene["hotspots"].AsArray());

        // The video, paused while the import menu is open, stays stopped once an image scene has loaded meanwhile.
        player.Run("key i", Import(Fixtures.Png(Media, "Sea.png")), "until SceneItemPrefab[1] Sea 10", "click SceneItemPrefab[0].itemButton");
        player.RunUntil(s => s.Contains("= True"), 15, "call VideoPlayer get_isPlaying");
        // The import menu is opened (which pauses the video), and the image scene Sea is loaded
        // while the menu is open.
        player.Run("key i", "click SceneItemPrefab[1].itemButton");
        player.RunUntil(s => s.Contains("skybox: 64x32"), 15, "show");
        // After the menu closes, the video must still be stopped, because an image scene is now
        // shown.
        Assert.Contains("= False", player.Run("click ImportManager.closeButton", "call VideoPlayer get_isPlaying"));

        // A video that cannot be read still lets the screen clear.
        File.WriteAllText(Path.Combine(Media, "Broken.mp4"), "");
        player.Run("key i", Import(Path.Combine(Media, "Broken.mp4")));
        // The fade first covers the screen (no alpha=0 line) and must then clear again despite the
        // broken video.
        player.RunUntil(s => !Regex.IsMatch(s, @"FadeImage alpha=0\r?\n"), 15, "show FadeCanvas");
        player.RunUntil(s => Regex.IsMatch(s, @"FadeImage alpha=0\r?\n"), 15, "show FadeCanvas");
    }

    [Fact]
    public async Task EverySceneLoadReturnsToViewMode()
    {
        await using var servers = await Servers.Start();
        using var player = Trip(servers, out _, "Forest", "River");
        // Editor mode in the simulation, back to the menu and in again.
        string reopened = player.Run(new[] { "key space", "key escape", "click EscapeMenu.backToMenuButton" }
            .Concat(Open).Append("key i").Append("show").ToArray());
        Assert.DoesNotContain("timeout", reopened);
        Assert.DoesNotContain("ImportMenuPanel", reopened);
        // Space pressed in the menu does not carry into the simulation.
        string fromMenu = player.Run(new[] { "key escape", "click EscapeMenu.backToMenuButton", "until Dashboard.usernameText Welcome 30", "key space" }
            .Concat(Open).Append("key i").Append("show").ToArray());
        Assert.DoesNotContain("timeout", fromMenu);
        Assert.DoesNotContain("ImportMenuPanel", fromMenu);
        // Editor mode still works normally once space is pressed inside the simulation.
        Assert.Contains("Import360SceneButton", player.Run("key space", "key i", "show ImportMenuPanel"));
    }
}
