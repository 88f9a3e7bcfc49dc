/*
 * Drives the Player's menu with scripted commands against an in-process server, with Socket
 * standing in for student headsets and for a second teacher. Socket signs in over HTTP, opens a
 * WebSocket at the server root and authenticates with the returned token. From then on a
 * background loop collects each complete text message, and WaitFor searches those by substring.
 * Values extracts the lines beginning with "= " that `call` commands print, in order, so colours
 * and rectangles can be compared. Tests that restart the Player pass the first run's data folder
 * to the second run to check what a restart keeps.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tests;

public class MenuTests
{
    /// <summary>
    /// The message a headset sends once its download is done, which the dashboard shows as
    /// "(Downloaded)" beside that student.
    /// </summary>
    const string Report = "{\"type\":\"message\",\"data\":{\"type\":\"content_downloaded\"}}";

    /// <summary>
    /// Starts a Player signed in to the menu. Passing dir reuses an earlier data folder, otherwise
    /// a new temp folder is made.
    /// </summary>
    static PlayerProcess Menu(Servers s, string dir = null) => new PlayerProcess(s.Url, dir).SignIn();

    [Fact]
    public async Task ClassroomSessionWithHeadsets()
    {
        await using var servers = await Servers.Start();
        using var player = Menu(servers);
        // Starting classroom 7 lists its three students by name only, before any headset has
        // joined.
        string started = player.Run("click MenuManager.tabs[2].button", "click Dashboard.startVRSessionButton",
            "type Dashboard.classroomInput 7", "click Dashboard.startSessionButton", "until Dashboard.studentContent Ada 30",
            "show Dashboard.studentContent");
        Assert.DoesNotContain("timeout", started);
        Assert.Contains("\"Ben\"", started);
        Assert.Contains("\"Cleo\"", started);

        await using var ada = await Socket.Headset(servers.Url, "7_1", "");
        var ben = await Socket.Headset(servers.Url, "7_2", "ben");
        // Two headsets joining must mark both as Joined while the third student stays plain.
        string joined = player.Run("until Dashboard.studentContent/#1 Ben (Joined) 30", "show Dashboard.studentContent");
        Assert.DoesNotContain("timeout", joined);
        Assert.Contains("\"Ada (Joined)\"", joined);
        Assert.Contains("\"Cleo\"", joined);

        // Pushing content locks the dropdown on the chosen module and keeps Jump In disabled. Each
        // joined headset must receive a download_content command naming the module type, blob and
        // key.
        string pushed = player.Run("select Dashboard.contentDropdown 1", "click Dashboard.pushContentButton", "show Dashboard.studentSessionPanel");
        Assert.Contains("ContentDropdown option=\"[Module] Volcano\" interactable=false", pushed);
        Assert.Contains("Label \"[Module] Volcano\"", pushed);
        Assert.Contains("JumpInButton interactable=false", pushed);
        foreach (var h in new[] { ada, ben })
        {
            var cmd = JsonNode.Parse(await h.WaitFor("download_content"));
            Assert.Equal("module", (string)cmd["data"]["contentType"]);
            Assert.Equal("volcano.bundle", (string)cmd["data"]["blobName"]);
            Assert.Equal("mod-volcano", (string)cmd["data"]["key"]);
        }

        // Jump In stays off until every joined student has reported the download.
        await ada.Send(Report);
        // After only the first report, Jump In is still disabled.
        string one = player.Run("until Dashboard.studentContent Ada (Joined) (Downloaded) 30", "show Dashboard.jumpInButton");
        Assert.DoesNotContain("timeout", one);
        Assert.Contains("JumpInButton interactable=false", one);
        await ben.Send(Report);
        string all = player.Run("until Dashboard.studentContent/#1 Ben (Joined) (Downloaded) 30", "show Dashboard.jumpInButton");
        Assert.DoesNotContain("timeout", all);
        Assert.DoesNotContain("interactable=false", all);
        // A student joining after the reports holds Jump In back until they leave again.
        var cleo = await Socket.Headset(servers.Url, "7_3", "cleo");
        // A third headset joining after both reports disables Jump In again.
        Assert.Contains("JumpInButton interactable=false", player.Run("until Dashboard.studentContent/#2 Cleo (Joined) 30", "show Dashboard.jumpInButton"));
        await cleo.DisposeAsync();
        // Leaving reaches the dashboard asynchronously, so `show` is repeated until Jump In is
        // enabled once more.
        player.RunUntil(o => !o.Contains("interactable=false"), 30, "show Dashboard.jumpInButton");

        player.Run("click Dashboard.jumpInButton");
        // Jump In sends a start action to every headset that is still joined.
        Assert.Contains("\"action\":\"start\"", await ada.WaitFor("\"start\""));
        Assert.Contains("\"action\":\"start\"", await ben.WaitFor("\"start\""));

        await ben.DisposeAsync();
        // After the second headset disconnects, its entry drops back to the bare name.
        player.RunUntil(o => o.Contains("Text (TMP) \"Ben\""), 30, "show Dashboard.studentContent");

        // Ending the session notifies the remaining headset and returns the tab to its start
        // button, with the session panel gone.
        string ended = player.Run("click Dashboard.endSessionButton", "show MenuManager.tabs[2].content");
        await ada.WaitFor("session_ended");
        Assert.Contains("StartVRSessionButton", ended);
        Assert.DoesNotContain("StudentSessionPanel", ended);
    }

    [Fact]
    public async Task StartFormIgnoresBlankAndShowsServerErrorFor3Seconds()
    {
        await using var servers = await Servers.Start();
        // Another teacher's socket starts classroom 7 first, so the Player's own start meets the
        // server's already-running error.
        await using var other = await Socket.Open(servers.Url, "/auth/login", new { email = "teacher@school.example", password = "password" });
        await other.Send("{\"type\":\"start_session\",\"classroom\":\"7\"}");
        await other.WaitFor("session_created");
        using var player = Menu(servers);

        // A classroom of only spaces sends nothing: no field is disabled and no loading text
        // appears.
        string blank = player.Run("click MenuManager.tabs[2].button", "click Dashboard.startVRSessionButton",
            "type Dashboard.classroomInput    ", "click Dashboard.startSessionButton", "show Dashboard.startSessionPanel");
        Assert.DoesNotContain("interactable=false", blank);
        Assert.DoesNotContain("SessionLoadingText", blank);

        string error = player.Run("type Dashboard.classroomInput 7", "click Dashboard.startSessionButton",
            "until Dashboard.sessionLoadingText already running 30", "show Dashboard.startSessionPanel");
        Assert.DoesNotContain("timeout", error);
        Assert.Contains("\"A session is already running for classroom 7\"", error);
        Assert.Contains("ClassroomInput input=\"7\" interactable=false", error);
        Assert.Contains("StartSessionButton interactable=false", error);

        // Once about three seconds have passed, the error text is cleared and the form is usable
        // again, and no session panel has opened.
        string reset = player.Run("wait 3.5", "show Dashboard.startSessionPanel");
        Assert.DoesNotContain("interactable=false", reset);
        Assert.DoesNotContain("already running", reset);
        Assert.DoesNotContain("StudentSessionPanel", player.Show());
    }

    [Fact]
    public async Task PortalAndHelpOpenTheirPages()
    {
        await using var servers = await Servers.Start();
        using var player = Menu(servers);
        // The offset is taken before the click so WaitFor ignores earlier output. WaitFor returns
        // the index just past the matched text, and the token is read from there: at least 16
        // lowercase hex characters ending the line.
        int from = player.Output.Length;
        player.Send("click Dashboard.managementButton");
        int at = player.WaitFor("OpenURL: https://portal.example/auto-login?token=", from);
        Assert.Matches(@"^[0-9a-f]{16,}\r?\n", player.Output[at..]);
        Assert.Contains("OpenURL: https://help.example\n", player.Run("click Dashboard.helpButton").Replace("\r", ""));
    }

    [Fact]
    public async Task TabsShowOneContentWithItsMark()
    {
        string[] names = { "Library", "Create", "Classroom", "Settings" };
        await using var servers = await Servers.Start();
        using var player = Menu(servers);
        // The order 0, 3, 1, 2, 0 visits every tab and also returns to the first.
        foreach (int i in new[] { 0, 3, 1, 2, 0 })
        {
            // The marks animate; read them until the clicked tab's mark has grown to its full width.
            player.Run($"click MenuManager.tabs[{i}].button");
            // The first "= " value is the clicked tab's mark. The next tab's mark, with (i + 1) %
            // 4 so tab 3 wraps to tab 0, is read alongside to check it shrank to 0 width while
            // both keep height 80.
            string shown = player.RunUntil(o => Values(o).FirstOrDefault()?.Contains("width:6.00,") == true, 10, "show MenuCanvas",
                $"call MenuManager.tabs[{i}].mark get_rect", $"call MenuManager.tabs[{(i + 1) % 4}].mark get_rect");
            var lines = shown.Split('\n').Select(l => l.Trim()).ToList();
            for (int j = 0; j < 4; j++)
            {
                // For each tab, these two exact trimmed lines must appear only when it is the
                // clicked one.
                Assert.Equal(i == j, lines.Contains(names[j] + "Content alpha=0"));
                Assert.Equal(i == j, lines.Contains(names[j] + "TabButton"));
            }
            Assert.Contains("width:6.00, height:80.00", shown);
            Assert.Contains("width:0.00, height:80.00", shown);
        }
    }

    [Fact]
    public async Task ThemeRecoloursAndIsRemembered()
    {
        await using var servers = await Servers.Start();
        string[] colours = { "call ThemeChanger.backgroundImages[0] get_color", "call ThemeChanger.primaryTexts[0] get_color",
            "call ThemeChanger.accentImages[0] get_color", "call MenuManager.tabs[3].image get_color", "call MenuManager.tabs[0].image get_color" };
        string dir;
        using (var player = Menu(servers))
        {
            dir = player.DataDir;
            // Opening the settings tab first, the five colour calls print values in order, so the
            // light-mode result is compared as a whole array.
            string dark = player.Run(colours.Prepend("click MenuManager.tabs[3].button").ToArray());
            Assert.Contains("= RGBA(0.120, 0.120, 0.140, 1.000)", dark);
            Assert.Contains("= RGBA(0.118, 0.161, 0.231, 0.150)", dark);
            string light = player.Run(colours.Prepend("click ThemeChanger.lightModeToggle").ToArray());
            Assert.Equal(new[] { "RGBA(0.950, 0.950, 0.970, 1.000)", "RGBA(0.100, 0.100, 0.100, 1.000)",
                "RGBA(0.200, 0.400, 0.900, 1.000)", "RGBA(1.000, 1.000, 1.000, 1.000)", "RGBA(1.000, 1.000, 1.000, 0.150)" }, Values(light));
            // Finish quits the Player and waits for it to exit, so the second run starts on the
            // finished data folder.
            player.Finish();
        }
        using var again = Menu(servers, dir);
        // The restarted Player must show light mode on and dark mode off, with the first and last
        // colours matching light mode.
        string shown = again.Run(colours.Prepend("click MenuManager.tabs[3].button").Append("show SettingsContent").ToArray());
        Assert.Contains("DarkModeToggle [off]", shown);
        Assert.Contains("LightModeToggle [on]", shown);
        Assert.Equal("RGBA(0.950, 0.950, 0.970, 1.000)", Values(shown)[0]);
        Assert.Equal("RGBA(1.000, 1.000, 1.000, 0.150)", Values(shown)[4]);
    }

    /// <summary>
    /// `call` output lines start with "= ". Returns the text after that marker, trimmed, in output
    /// order, so index 0 is the first call.
    /// </summary>
    static string[] Values(string output) =>
        output.Split('\n').Where(l => l.StartsWith("= ")).Select(l => l[2..].Trim()).ToArray();

    [Fact]
    public async Task SettingsSetAutoCloseAndRememberWindowMode()
    {
        await using var servers = await Servers.Start();
        string dir = PlayerProcess.TempDir();
        string sim = Fixtures.Simulation(dir, "Trip", "Trip", "Sky");
        Fixtures.Png(Path.Combine(sim, "scene_1"), "pic.png", 32, 32);
        var info = Fixtures.Info(sim);
        info["scenes"][0]["content"] = JsonNode.Parse("[{\"name\":\"pic.png\",\"icon\":\"\",\"type\":\"Media\",\"description\":\"A picture\",\"location\":[0,0,1],\"rotations\":[0,0,0],\"scale\":1}]");
        File.WriteAllText(Path.Combine(sim, "info.json"), info.ToJsonString());
        // Opens the simulation from the library, taps its media item until its description shows,
        // then drags the mouse across the screen.
        string[] open = { "click MenuManager.tabs[0].button", "until GetSimulation.listParent Trip 20", "click SimulationPrefab",
            "until pic.png pic 30", "tap pic.png", "until MediaContentDisplayer.descriptionText A picture 20",
            "mouse 100 100", "press", "mouse 300 100", "mouse 500 100", "release" };
        string[] back = { "key escape", "until EscapeMenu.backToMenuButton Back 10", "click EscapeMenu.backToMenuButton",
            "until Dashboard.usernameText Welcome 30", "click MenuManager.tabs[3].button" };

        using (var player = Menu(servers, dir))
        {
            Assert.DoesNotContain("timeout", player.Run(open));
            // With the settings the first run starts with, the displayer panel goes away on its
            // own after the drag, so `show` is repeated until it is gone.
            player.RunUntil(o => !o.Contains("ContentDisplayerPanel"), 10, "show MediaContentDisplayer.canvas");

            // Second visit of the menu: its toggle still reaches the setting in use.
            string off = player.Run(back.Concat(new[] { "click AutoCloseToggle", "select WindowModeDropdown 1", "show SettingsContent" })
                .Concat(open).Append("wait 1").Append("show MediaContentDisplayer.canvas").ToArray());
            Assert.DoesNotContain("timeout", off);
            Assert.Contains("AutoCloseToggle [off]", off);
            Assert.Contains("Label \"Windowed\"", off);
            // After auto close is switched off, the same steps plus a one-second wait must still
            // show the description. Only the last `show` is searched.
            Assert.Contains("DescriptionText \"A picture\"", off[off.LastIndexOf("> show")..]);
            player.Finish();
        }
        // Window mode is stored in PlayerPrefs.json in the data folder. The restarted Player must
        // keep Windowed while auto close reads as on again.
        Assert.Contains("\"WindowMode\": 1", File.ReadAllText(Path.Combine(dir, "PlayerPrefs.json")));

        using var again = Menu(servers, dir);
        string shown = again.Run("click MenuManager.tabs[3].button", "show SettingsContent");
        Assert.Contains("WindowModeDropdown option=\"Windowed\"", shown);
        Assert.Contains("Label \"Windowed\"", shown);
        Assert.Contains("AutoCloseToggle [on]", shown);
    }

    [Fact]
    public async Task SceneButtonFadesIntoItsScene()
    {
        await using var servers = await Servers.Start();
        using var player = Menu(servers);
        string leaving = player.Run("click SceneTransition.sceneButtons[0].button", "show FadeCanvas");
        Assert.Contains("scene: 1", leaving);
        // Right after the click the fade image may be printed with or without a partial alpha,
        // depending on how far the fade has run.
        Assert.Matches(@"FadeImage( alpha=0\.\d+)?\r?\n", leaving);
        // Repeats `show` until the login scene is up and the fade is fully clear, then checks the
        // menu is gone.
        string arrived = player.RunUntil(o => o.Contains("LoginPanel") && o.Contains("FadeImage alpha=0\n"), 30, "show");
        Assert.Contains("scene: 0", arrived);
        Assert.DoesNotContain("MenuCanvas", arrived);
    }

    /// <summary>A WebSocket to the session server, signed in over HTTP: a student's headset or another teacher.</summary>
    sealed class Socket : IAsyncDisposable
    {
        readonly ClientWebSocket ws = new();
        readonly List<string> got = new();
        Task reading;

        public static async Task<Socket> Open(string url, string login, object creds)
        {
            using var http = new HttpClient();
            // Logs in over HTTP at the given path with the given credentials, and the token from
            // the reply authenticates the socket.
            var res = await http.PostAsJsonAsync(url + login, creds);
            res.EnsureSuccessStatusCode();
            string token = JsonNode.Parse(await res.Content.ReadAsStringAsync())["token"].ToString();
            var s = new Socket();
            // Same host and port with the ws scheme, at the root path.
            await s.ws.ConnectAsync(new Uri(url.Replace("http://", "ws://") + "/"), default);
            // Read starts before auth is sent, so the authenticated reply lands in got for WaitFor
            // to find.
            s.reading = s.Read();
            await s.Send(JsonSerializer.Serialize(new { type = "auth", token }));
            await s.WaitFor("authenticated");
            return s;
        }

        public static async Task<Socket> Headset(string url, string id, string password)
        {
            // Student login with an identifier and password, then a join to classroom 7, waiting
            // for the joined reply.
            var s = await Open(url, "/auth/student-login", new { identifier = id, password });
            await s.Send("{\"type\":\"join\",\"classroom\":\"7\"}");
            await s.WaitFor("\"type\":\"joined\"");
            return s;
        }

        async Task Read()
        {
            // Fragments are gathered in text until EndOfMessage, then stored as one UTF-8 message
            // and the stream is emptied. The loop ends on a close frame, or quietly when the
            // socket fails or is disposed.
            var buffer = new byte[8192];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await ws.ReceiveAsync(buffer, default);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    lock (got) got.Add(Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                }
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        }

        /// <summary>
        /// Each call sends json as one complete text message.
        /// </summary>
        public Task Send(string json) => ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default);

        public async Task<string> WaitFor(string text, int seconds = 30)
        {
            // Polls every 50 ms and returns the first message so far containing text. Earlier
            // messages are never removed, so waiting twice for the same text returns the same
            // message.
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; await Task.Delay(50))
                lock (got) { var m = got.FirstOrDefault(x => x.Contains(text)); if (m != null) return m; }
            lock (got) throw new Xunit.Sdk.XunitException($"'{text}' not received; got:\n{string.Join("\n", got)}");
        }

        public async ValueTask DisposeAsync()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Only the output side is closed, and only while open, with a 10-second limit. A
            // WebSocket error here is ignored.
            try { if (ws.State == WebSocketState.Open) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token); } catch (WebSocketException) { }
            // Waits up to 10 seconds for the read loop to end before disposing the socket under
            // it.
            await Task.WhenAny(reading ?? Task.CompletedTask, Task.Delay(10000));
            ws.Dispose();
        }
    }
}
