/*
 * Drives the app end to end through a player process and checks image, audio, model and quiz
 * content and the quiz maker. Each test starts the servers and uses Trip to write a simulation
 * folder named Trip, whose first scene holds the content under test; Trip hands the scene_1 path
 * to a callback that writes the media files. Open signs in, opens that simulation and waits for
 * its content dot. The test then sends text commands such as tap, click, type and show. RunUntil
 * waits, with a limit, until a predicate holds on the UI dump of a show command. Assertions read
 * that dump and the JSON files the app writes back into the simulation folder.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Tests;

/// <summary>Jobs 25-29: image, audio, model and quiz content in the simulation scene, and the quiz maker.</summary>
public class ContentViewerTests
{
    /// <summary>
    /// Three questions worth 2, 3 and 1 points, 6 in all. The correct option indexes are 1 for the
    /// first question, 0 and 2 for the second, and 0 and 1 for the third; Answer clicks options by
    /// these indexes.
    /// </summary>
    const string Quiz = """
        {"introduction":{"title":"Solar system","body":"Three questions","image":""},"questions":[
        {"questionNumber":1,"type":"Single","question":"Largest planet?","options":["Mars","Jupiter","Venus"],"answers":["Jupiter"],"point":2},
        {"questionNumber":2,"type":"Multiple","question":"Gas giants?","options":["Jupiter","Mars","Saturn"],"answers":["Jupiter","Saturn"],"point":3},
        {"questionNumber":3,"type":"Multiple","question":"Rocky planets?","options":["Mars","Venus","Saturn"],"answers":["Mars","Venus"],"point":1}],
        "closure":{"message":"Thanks for playing","image":""}}
        """;

    /// <summary>A simulation "Trip" whose scene 1 holds these entries, each at its own direction; returns scene_1.</summary>
    static string Trip(out string dir, Action<string> files, params (string name, string type, string desc, float x, float y)[] items)
    {
        // The simulation sits in a fresh temp data folder with two scenes, Beach and Forest, and
        // dir returns that folder for Open to use. Only scene 1's content is replaced below.
        string root = Fixtures.Simulation(dir = PlayerProcess.TempDir(), "Trip_1", "Trip", "Beach", "Forest");
        string infoPath = Path.Combine(root, "info.json");
        var info = Fixtures.Info(root);
        // Each tuple becomes one content entry with location (x, y, 1), zero rotations and scale
        // 1, so the x and y values set where its dot appears.
        info["scenes"][0]["content"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
        {
            ["name"] = i.name, ["icon"] = "", ["type"] = i.type, ["description"] = i.desc,
            ["location"] = new JsonArray(i.x, i.y, 1f), ["rotations"] = new JsonArray(0f, 0f, 0f), ["scale"] = 1f,
        }).ToArray());
        File.WriteAllText(infoPath, info.ToJsonString());
        // root is reassigned here, so the callback writes its media into scene_1 and the method
        // returns that path, not the simulation folder.
        files(root = Path.Combine(root, "scene_1"));
        return root;
    }

    /// <summary>Signs in, runs the menu commands, opens the simulation, waits for its name and the dot.</summary>
    static PlayerProcess Open(Servers servers, string dataDir, string dot, params string[] menu)
    {
        var player = new PlayerProcess(servers.Url, dataDir).SignIn();
        // The menu commands run before the first simulation is opened, so settings such as
        // auto-close are changed before any content loads. The trailing number on an until step is
        // its wait limit.
        var steps = menu.Append("click SimulationPrefab[0]").Append("until RenameSimulationName.simulationNameTMP Trip 40");
        // The dot's label drops the extension, so "cat.jpg" waits for cat.jpg/Label to read "cat".
        // A null dot skips this wait, for a scene with no content.
        if (dot != null) steps = steps.Append($"until {dot}/Label {Path.GetFileNameWithoutExtension(dot)} 20");
        // A step that runs out of time puts "timeout" in Run's output, so this fails the test as
        // soon as the simulation or the dot does not appear.
        Assert.DoesNotContain("timeout", player.Run(steps.ToArray()));
        return player;
    }

    /// <summary>
    /// Takes the first "Slider value=" number in the dump. It parses with the invariant culture so
    /// "0.5" reads the same on any locale, and when nothing matches it throws with the whole dump
    /// as the failure message.
    /// </summary>
    static float Value(string shown) => Regex.Match(shown, @"Slider value=([\d.]+)") is { Success: true } m
        ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : throw new Xunit.Sdk.XunitException(shown);

    /// <summary>
    /// The image counts as open only when the panel is listed without a "ContentDisplayerPanel
    /// scale" entry. It counts as closed only when the panel is missing from the dump altogether.
    /// </summary>
    static readonly Func<string, bool> ImageOpen = s => s.Contains("ContentDisplayerPanel") && !s.Contains("ContentDisplayerPanel scale");
    static readonly Func<string, bool> ImageClosed = s => !s.Contains("ContentDisplayerPanel");
    const string ShowImage = "show ContentDisplayerCanvas";

    [Fact]
    public async Task ViewImage()
    {
        await using var servers = await Servers.Start();
        // A 160x90 JPG, so the sprite size asserted below must match the file's pixel size.
        Trip(out string dir, s => Fixtures.Jpg(s, "cat.jpg", 160, 90), ("cat.jpg", "Media", "A sleepy cat", 0, 0));
        using var player = Open(servers, dir, "cat.jpg");

        // Waits up to 15 for the description text to contain "sleepy" before the panel is
        // inspected.
        Assert.DoesNotContain("timeout", player.Run("tap cat.jpg", "until MediaContentDisplayer.descriptionText sleepy 15"));
        string shown = player.RunUntil(ImageOpen, 30, ShowImage);
        Assert.Contains("DisplayImage sprite=160x90", shown);
        Assert.Contains("DescriptionText \"A sleepy cat\"", shown);
        // The image is closed three ways in turn: by the close button, by the escape key, and by a
        // tap that comes while the panel is still closing.
        player.Run("click MediaContentDisplayer.closeButton");
        player.RunUntil(ImageClosed, 30, ShowImage);

        player.Run("tap cat.jpg");
        player.RunUntil(ImageOpen, 30, ShowImage);
        player.Run("key escape");
        player.RunUntil(ImageClosed, 30, ShowImage);

        // Opened again while it is still closing, it stays open.
        player.Run("tap cat.jpg");
        player.RunUntil(ImageOpen, 30, ShowImage);
        // The close click and the new tap go in one Run, so the tap lands before the close has
        // finished.
        player.Run("click MediaContentDisplayer.closeButton", "tap cat.jpg");
        player.RunUntil(ImageOpen, 30, ShowImage);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ImageClosesWhenTurnedAwayOnlyWithAutoClose(bool autoClose)
    {
        await using var servers = await Servers.Start();
        Trip(out string dir, s => Fixtures.Png(s, "cat.png"), ("cat.png", "Media", "A cat", 0, 0));
        // With autoClose true no settings are touched, so the test relies on auto-close being on
        // by default. With false, tab 3 is opened, AutoCloseToggle is clicked once to turn it off,
        // and tab 0 is opened again.
        using var player = Open(servers, dir, "cat.png",
            autoClose ? new string[0] : new[] { "click MenuManager.tabs[3].button", "click AutoCloseToggle", "click MenuManager.tabs[0].button" });
        player.Run("tap cat.png");
        player.RunUntil(ImageOpen, 30, ShowImage);

        // A drag that starts left of the centred panel turns the view 60 degrees.
        player.Run("mouse 100 540", "press", "mouse 250 540", "mouse 400 540", "release");
        if (autoClose) player.RunUntil(ImageClosed, 30, ShowImage);
        else Assert.True(ImageOpen(player.Run("wait 1", ShowImage)));
    }

    [Fact]
    public async Task PlayAudio()
    {
        await using var servers = await Servers.Start();
        // An 8-second silent clip, long enough for the slider to be seen moving and to be moved by
        // hand before the clip ends.
        Trip(out string dir, s => Fixtures.Wav(s, "song.wav", 8), ("song.wav", "Audio", "", 0.4f, 0));
        using var player = Open(servers, dir, "song.wav");

        player.Run("tap song.wav");
        // Playing is recognised by the pause sprite on the play button together with a slider that
        // has left 0.
        player.RunUntil(s => s.Contains("PlayImage sprite=pauseSprite") && Value(s) > 0, 30, "show song.wav");
        player.Run("slide song.wav/Slider 0.8");
        // After sliding to 0.8, the position may only have moved forward, so it must lie between
        // 0.8 and 1.
        Assert.InRange(Value(player.Show("song.wav")), 0.8f, 1f);
        // When the clip ends, the button goes back to the play sprite and the slider returns to 0.
        string end = player.RunUntil(s => s.Contains("sprite=playSprite"), 30, "show song.wav");
        Assert.Equal(0, Value(end));
    }

    [Fact]
    public async Task AudioPausesAndResumes()
    {
        await using var servers = await Servers.Start();
        // Two 20-second clips on either side of centre, so both dots can be tapped and neither
        // ends during the test.
        Trip(out string dir, s => { Fixtures.Wav(s, "song.wav", 20); Fixtures.Wav(s, "bell.wav", 20); },
            ("song.wav", "Audio", "", -0.4f, 0.2f), ("bell.wav", "Audio", "", 0.4f, 0.2f));
        using var player = Open(servers, dir, "song.wav");

        player.Run("tap song.wav");
        player.RunUntil(s => s.Contains("sprite=pauseSprite") && Value(s) > 0, 30, "show song.wav");
        // Tapping the playing clip's dot again pauses it.
        string paused = player.Run("tap song.wav", "show song.wav");
        Assert.Contains("PlayImage sprite=playSprite", paused);
        // Paused, the position stays while time passes.
        Assert.Equal(Value(paused), Value(player.Run("wait 1", "show song.wav")));
        player.Run("tap song.wav");
        // Resuming is seen as the slider passing the position it held while paused.
        player.RunUntil(s => s.Contains("sprite=pauseSprite") && Value(s) > Value(paused), 30, "show song.wav");

        // Another clip started while one is paused lets the paused one go: its slider is back at 0 and seeks no more.
        player.Run("tap song.wav", "tap bell.wav");
        player.RunUntil(s => s.Contains("sprite=pauseSprite"), 30, "show bell.wav");
        Assert.Equal(0, Value(player.Show("song.wav")));
        // Sliding the released clip's slider to 0.9 must not seek bell. At 0.9 of 20 seconds, bell
        // would read 0.9, so a value within 0..0.5 shows no seek reached it.
        Assert.InRange(Value(player.Run("slide song.wav/Slider 0.9", "show bell.wav")), 0f, 0.5f);
    }

    [Fact]
    public async Task ViewModel()
    {
        await using var servers = await Servers.Start();
        // ship.glb has two nodes, Hull and Mast. mid.glb and big.glb have 1000 and 5000 nodes
        // named N0 upward, so the larger one takes longer to load.
        string scene = Trip(out string dir, s => { Fixtures.Glb(s, "ship.glb", "Hull", "Mast"); Nodes(s, "mid.glb", 1000); Nodes(s, "big.glb", 5000); },
            ("ship.glb", "Model", "", -0.4f, 0), ("mid.glb", "Model", "", 0.4f, 0), ("big.glb", "Model", "", 0, 0.3f));
        using var player = Open(servers, dir, "ship.glb");

        player.Run("tap ship.glb");
        string shown = player.RunUntil(s => s.Contains("Mast"), 30, "show ModelDisplayerCanvas");
        // The dump must show the model's nodes nested under LoadedModel inside ModelContainer, in
        // file order.
        Assert.Matches(@"ModelContainer\n\s+LoadedModel\n\s+Hull\n\s+Mast", shown);
        Assert.DoesNotContain("ScaleInput", shown);

        // Space switches modes. ScaleInput is hidden when a model is first opened, and after space
        // it shows with the stored scale of 1.00.
        player.Run("key space");
        player.RunUntil(s => s.Contains("ScaleInput input=\"1.00\""), 30, "show ModelDisplayerCanvas");
        shown = player.Run("type ModelContentDisplayer.scaleInput 2.5", "submit ModelContentDisplayer.scaleInput",
            "click ModelContentDisplayer.backgroundToggle", "show ModelDisplayerCanvas");
        Assert.Contains("LoadedModel scale=(2.5,2.5,2.5)", shown);
        Assert.Contains("Background disabled", shown);
        // The submitted scale is stored by file name in ModelScale.json in the simulation folder,
        // the parent of scene_1.
        Assert.Equal(2.5, Scale(Path.GetDirectoryName(scene), "ship.glb"));

        // Reopened in view mode, the stored scale applies and the backdrop is back.
        player.Run("click ModelContentDisplayer.closeButton", "key space");
        player.RunUntil(s => !s.Contains("ModelDisplayerCanvas"), 30, "show");
        player.Run("tap ship.glb");
        shown = player.RunUntil(s => s.Contains("LoadedModel scale=(2.5,2.5,2.5)"), 30, "show ModelDisplayerCanvas");
        Assert.Contains("Mast", shown);
        Assert.DoesNotContain("disabled", shown);

        // A model opened while a smaller one still loads replaces it: only the last one opened shows.
        player.Run("tap mid.glb", "tap big.glb");
        // N4999 is the last node of big.glb, so this waits for the larger model to finish loading.
        // A single LoadedModel then shows that mid.glb was not also added.
        shown = player.RunUntil(s => s.Contains("N4999"), 30, "show ModelContentDisplayer.modelContainer");
        Assert.Single(Regex.Matches(shown, "LoadedModel"));
    }

    static void Nodes(string dir, string name, int count) => Fixtures.Glb(dir, name, Enumerable.Range(0, count).Select(i => "N" + i).ToArray());

    /// <summary>
    /// Single throws when ModelScale.json has no entry or more than one entry for the name, so a
    /// duplicated entry also fails the test.
    /// </summary>
    static double Scale(string root, string name) => (double)Fixtures.Json(Path.Combine(root, "ModelScale.json"))["entries"].AsArray()
        .Single(e => (string)e["name"] == name)["scale"];

    [Fact]
    public async Task ModelScaleIsClamped()
    {
        await using var servers = await Servers.Start();
        string scene = Trip(out string dir, s => Fixtures.Glb(s, "ship.glb", "Hull"), ("ship.glb", "Model", "", 0.3f, -0.2f));
        using var player = Open(servers, dir, "ship.glb");
        player.Run("tap ship.glb");
        player.RunUntil(s => s.Contains("Hull"), 30, "show ModelDisplayerCanvas");
        player.Run("key space");
        // Each case is the typed text, the text the field shows afterwards, and the stored scale.
        // 25 is cut to 10.00 and 0.01 is raised to 0.10, and then 3, inside the range, is kept as
        // typed.
        foreach (var (typed, shown, stored) in new[] { ("25", "10.00", 10.0), ("0.01", "0.10", 0.1), ("3", "3.00", 3.0) })
        {
            Assert.Contains($"ScaleInput input=\"{shown}\"", player.Run($"type ModelContentDisplayer.scaleInput {typed}",
                "submit ModelContentDisplayer.scaleInput", "show ModelDisplayerCanvas"));
            // Stored values are compared to 3 decimal places.
            Assert.Equal(stored, Scale(Path.GetDirectoryName(scene), "ship.glb"), 3);
        }
    }

    /// <summary>
    /// Waits up to 10 for the header to contain the given text, clicks the options by index, clicks
    /// next and returns the dump. A correct answer moves straight on. A wrong one stays on the
    /// question and shows the correct answer, so the caller must click next again.
    /// </summary>
    static string Answer(PlayerProcess p, string header, params int[] options) =>
        p.Run(options.Select(i => $"click QuizDisplayer.bodyGameObject/#{i}").Append("click QuizDisplayer.nextButton")
            .Prepend($"until QuizDisplayer.headerText {header} 10").Append("show QuizDisplayCanvas").ToArray());

    static PlayerProcess OpenQuiz(Servers servers)
    {
        // The quiz folder is scene_1/Solar holding data.json, and its content entry has the same
        // name so the dot opens it.
        Trip(out string dir, s => { Directory.CreateDirectory(Path.Combine(s, "Solar")); File.WriteAllText(Path.Combine(s, "Solar", "data.json"), Quiz); },
            ("Solar", "Quiz", "Three questions", 0, -0.3f));
        var player = Open(servers, dir, "Solar");
        string intro = player.Run("tap Solar", "until QuizDisplayer.headerText Solar 15", "show QuizDisplayCanvas");
        Assert.DoesNotContain("timeout", intro);
        Assert.Contains("BodyText \"Three questions\"", intro);
        // Leaves the introduction, so the first Answer finds the first question.
        player.Run("click QuizDisplayer.nextButton");
        return player;
    }

    [Fact]
    public async Task TakeQuiz()
    {
        await using var servers = await Servers.Start();
        using var player = OpenQuiz(servers);
        Answer(player, "Largest", 1);
        Answer(player, "Gas", 0, 2);
        string closing = Answer(player, "Rocky", 0, 1);
        // All three answers are exact, so the score is 2 + 3 + 1 = 6 out of 6.
        Assert.Contains("HeaderText \"6/6\"", closing);
        Assert.Contains("BodyText \"Thanks for playing\"", closing);
    }

    [Fact]
    public async Task QuizScoresExactSetsOncePerQuestion()
    {
        await using var servers = await Servers.Start();
        using var player = OpenQuiz(servers);
        Answer(player, "Largest", 1);
        player.Run("click QuizDisplayer.previousButton");
        // The first question is answered again after going back, but its 2 points count only once.
        Answer(player, "Largest", 1);
        // Only Jupiter of Jupiter and Saturn is chosen, a subset, which scores nothing. The
        // feedback lists the correct options and locks the choices.
        string subset = Answer(player, "Gas", 0);
        Assert.Contains("CorrectAnswerText \"Correct Answer: Jupiter, Saturn\"", subset);
        Assert.Contains("MultiOption(Clone) [on] interactable=false", subset);
        player.Run("click QuizDisplayer.nextButton");
        // All three options are chosen where only Mars and Venus are right, a superset, which also
        // scores nothing. The total is then 2 of 6.
        string superset = Answer(player, "Rocky", 0, 1, 2);
        Assert.Contains("Correct Answer: Mars, Venus", superset);
        // The closing header is the score, such as "2/6", so waiting for "/" waits for the closing
        // page.
        string closing = player.Run("click QuizDisplayer.nextButton", "until QuizDisplayer.headerText / 10", "show QuizDisplayCanvas");
        Assert.Contains("HeaderText \"2/6\"", closing);
    }

    /// <summary>Double-clicks the option row and types its text.</summary>
    static string[] Option(int i, string text)
    {
        // The row is the i-th child of the options container, and its InputField takes the option
        // text.
        string row = $"QuizMaker.optionsContainer/#{i}";
        return new[] { $"click {row}", $"click {row}", $"type {row}/InputField {text}", $"submit {row}/InputField" };
    }

    /// <summary>
    /// Space leaves view mode, i opens the import panel, and the quiz maker is opened from there.
    /// </summary>
    static string[] OpenMaker() => new[] { "key space", "key i", "click ImportManager.quizMakerButton" };

    [Fact]
    public async Task MakeQuiz()
    {
        await using var servers = await Servers.Start();
        // The scene gets no content and no files, so Open is given no dot to wait for.
        string scene = Trip(out string dir, _ => { });
        using var player = Open(servers, dir, null);
        // Sets the title and introduction, moves to the first question, types its text and adds
        // three options through Option.
        player.Run(OpenMaker().Concat(new[] {
            "type QuizMaker.titleInput Planets", "type QuizMaker.introductionBodyInput All about planets",
            "click QuizMaker.nextButton", "type QuizMaker.titleInput Gas giants?" })
            .Concat(Option(0, "Jupiter")).Concat(Option(1, "Saturn")).Concat(Option(2, "Mars")).ToArray());
        string multi = player.Run("click QuizMaker.multiChoiceButton", "click QuizMaker.optionsContainer/#0",
            "click QuizMaker.optionsContainer/#1", "click QuizMaker.optionsContainer/#2", "type QuizMaker.pointInput 3", "show QuizMaker.optionsContainer");
        Assert.Equal(3, Regex.Matches(multi, "MultiMakerOption").Count);
        player.Run("click QuizMaker.finalizeButton", "type QuizMaker.closureBodyInput Well done", "click QuizMaker.saveButton");
        // Saving adds a dot labelled with the quiz title, and waiting for that label makes sure
        // the files are written before they are read.
        player.RunUntil(s => s.Contains("Label \"Planets\""), 30, "show ContentDots");

        // The quiz is saved under a folder named after its title, inside scene_1.
        var quiz = Fixtures.Json(Path.Combine(scene, "Planets", "data.json"));
        Assert.Equal("All about planets", (string)quiz["introduction"]["body"]);
        Assert.Equal("Well done", (string)quiz["closure"]["message"]);
        var q = Assert.Single(quiz["questions"].AsArray());
        // Compares the whole question as one JSON string, so the order of its fields and their
        // values must match exactly.
        Assert.Equal("{\"questionNumber\":1,\"type\":\"Multiple\",\"question\":\"Gas giants?\",\"options\":[\"Jupiter\",\"Saturn\",\"Mars\"],\"answers\":[\"Jupiter\",\"Saturn\"],\"point\":3}",
            q.ToJsonString());
        // The scene's content list in info.json must gain exactly one entry, of type Quiz.
        var content = Fixtures.Info(Path.GetDirectoryName(scene))["scenes"][0]["content"];
        Assert.Equal("Quiz", (string)Assert.Single(content.AsArray())["type"]);
    }

    [Fact]
    public async Task QuizMakerSavesOnlyTitledQuizzesWithoutBlankQuestions()
    {
        await using var servers = await Servers.Start();
        string scene = Trip(out string dir, s => Fixtures.Png(s, "cat.png"), ("cat.png", "Media", "A cat", 0.5f, 0));
        using var player = Open(servers, dir, "cat.png");

        // No title: save writes nothing.
        player.Run(OpenMaker().Append("click QuizMaker.finalizeButton").Append("click QuizMaker.saveButton").ToArray());
        // With no title, saving makes no folder in scene_1.
        Assert.Empty(Directory.GetDirectories(scene));

        // While the maker is open, the dots and the import key do nothing. A "/" in the title becomes "_" in its folder's name.
        string blocked = player.Run("tap cat.png", "key i", "click QuizMaker.previousButton", "type QuizMaker.titleInput Moons/Mars",
            "click QuizMaker.nextButton", "click QuizMaker.nextButton", "type QuizMaker.titleInput Moons of Mars?", "show");
        Assert.DoesNotContain("ContentDisplayerPanel", blocked);
        Assert.DoesNotContain("Import360SceneButton", blocked);
        player.Run(Option(0, "Phobos").Concat(Option(1, "Deimos")).Concat(Option(2, "Titan")).ToArray());
        player.Run("click QuizMaker.multiChoiceButton", "click QuizMaker.optionsContainer/#1");
        // After switching to multiple choice and clicking row 1, two rows are on.
        Assert.Equal(2, Regex.Matches(player.Show("QuizMaker.optionsContainer"), @"\[on\]").Count);
        string single = player.Run("click QuizMaker.singleChoiceButton", "show QuizMaker.optionsContainer");
        // Switching back to single choice leaves only one option on.
        Assert.Single(Regex.Matches(single, @"\[on\]"));
        player.Run("click QuizMaker.nextButton", "click QuizMaker.finalizeButton", "click QuizMaker.saveButton");

        // The title "Moons/Mars" is saved under the folder Moons_Mars.
        var questions = Fixtures.Json(Path.Combine(scene, "Moons_Mars", "data.json"))["questions"].AsArray();
        var q = Assert.Single(questions);
        Assert.Equal(1, (int)q["questionNumber"]);
        Assert.Equal("Moons of Mars?", (string)q["question"]);
        Assert.Equal("Single", (string)q["type"]);
        Assert.Single(q["answers"].AsArray());

        // After the maker is closed, the dots work again. Space returns to view mode, and tapping
        // cat.png opens the image.
        player.Run("click QuizMaker.closeButton");
        player.RunUntil(s => !s.Contains("QuizMakerPanel"), 30, "show");
        player.Run("key space", "tap cat.png");
        player.RunUntil(ImageOpen, 30, ShowImage);
    }
}
