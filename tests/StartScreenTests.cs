/*
 * Drives a separate player process with text commands and checks what it prints, against local
 * servers that each test starts and disposes. The helpers wrap that output. Until fails the test
 * on any "timeout" in the printed text. Value and Result read the "= " line that a call prints.
 * NextRefreshToken polls until the refresh token changes. Post sends JSON straight to the server,
 * with an optional bearer token. The tests cover the update check and download, teacher and
 * student sign-in, token refresh and logout, and the rules of the login form.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Tests;

public class StartScreenTests
{
    [Fact]
    public void UnreachableUpdateServerLeadsToLogin()
    {
        // A port that takes connections and never answers keeps the check pending until it is closed.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint below.
        listener.Start();
        var accepted = new List<Socket>();
        // Accepted sockets are kept so they can be closed later. The empty catch ends the loop
        // quietly once Stop makes the accept call throw.
        _ = Task.Run(async () => { try { while (true) accepted.Add(await listener.AcceptSocketAsync()); } catch { } });

        using var player = new PlayerProcess($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        // While the connection hangs, the status reads Checking and the login panel must not
        // appear yet.
        string checking = player.Run("until Preload.statusText Checking 10", "show");
        Assert.DoesNotContain("timeout", checking);
        Assert.DoesNotContain("LoginPanel", checking);

        listener.Stop();
        // The list is copied because the accept loop may still add to it. Close(0) drops each
        // connection at once, so the player's pending request fails instead of waiting.
        foreach (var socket in accepted.ToArray()) socket.Close(0);
        string shown = player.Run("until Preload.loginButton Login 20", "show");
        Assert.DoesNotContain("timeout", shown);
        Assert.Contains("LoginPanel", shown);
        Assert.DoesNotContain("LoadingPanel", shown);
    }

    static readonly HttpClient Http = new();
    const string Teacher = "teacher@school.example";

    /// <summary>
    /// Any "timeout" in the printed text fails the test, so every until in the commands has to be
    /// met.
    /// </summary>
    static string Until(PlayerProcess p, params string[] commands)
    {
        string printed = p.Run(commands);
        Assert.DoesNotContain("timeout", printed);
        return printed;
    }

    /// <summary>What `call TARGET METHOD` printed as its result.</summary>
    static string Value(PlayerProcess p, string target, string method) => Result(p.Run($"call {target} {method}"), p);

    static string Result(string printed, PlayerProcess p)
    {
        // Multiline lets ^ and $ match at each line, so the first line starting with "= " is taken
        // from the printed text. Without one, the whole process output becomes the failure
        // message.
        var m = Regex.Match(printed, @"^= (.*)$", RegexOptions.Multiline);
        Assert.True(m.Success, p.Output);
        return m.Groups[1].Value.Trim();
    }

    /// <summary>
    /// Repeats the get_RefreshToken call and a short wait until the result differs from old, with
    /// 90 as the RunUntil limit. The result can be the text "null", as after logout.
    /// </summary>
    static string NextRefreshToken(PlayerProcess p, string old) =>
        Result(p.RunUntil(s => Result(s, p) != old, 90, "call SessionManager get_RefreshToken", "wait .25"), p);

    static async Task<HttpStatusCode> Post(string url, object body, string bearer = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (bearer != null) request.Headers.Authorization = new("Bearer", bearer);
        // Only the status code is returned; the response body is ignored.
        return (await Http.SendAsync(request)).StatusCode;
    }

    [Fact]
    public async Task UpdateCheckOffersNewerVersionAndRemembersSkip()
    {
        await using var servers = await Servers.Start();
        // A player with no version override gets no offer and reaches the login button directly.
        using (var same = new PlayerProcess(servers.Url))
            Assert.Contains("LoginPanel", Until(same, "until Preload.loginButton Login 20", "show Canvas"));

        string data;
        // Claiming version 0.9.0 makes the server's v1.0.0 newer, so the update panel must appear.
        using (var old = new PlayerProcess(servers.Url, null, "--version", "0.9.0"))
        {
            data = old.DataDir;
            string offer = Until(old, "until Preload.statusText \"Update available: v1.0.0\" 20", "show UpdateTrigger");
            Assert.Contains("\"Update\"", offer);
            Assert.Contains("\"Skip\"", offer);
            Until(old, "click Preload.skipVersionButton", "until Preload.loginButton Login 10");
        }

        // Reusing the first run's data directory checks that the skip was stored there and
        // suppresses the automatic offer.
        using var again = new PlayerProcess(servers.Url, data, "--version", "0.9.0");
        Until(again, "until Preload.loginButton Login 20");
        Assert.DoesNotContain("Update available", again.Show());
        // The check button offers even the skipped version.
        Until(again, "click Preload.checkUpdateButton", "until Preload.statusText \"Update available: v1.0.0\" 20");
    }

    [Fact]
    public async Task UpdateSavesInstallerAndInstalls()
    {
        await using var servers = await Servers.Start();
        // The installer is served from the server's files folder. Renaming it to ".away" makes the
        // download fail, and renaming it back restores it.
        string installer = Path.Combine(servers.DataDir, "files", "VR360-Setup-1.0.0.exe"), away = installer + ".away";
        using var player = new PlayerProcess(servers.Url, null, "--version", "0.9.0");
        Until(player, "until Preload.statusText Update 20");

        File.Move(installer, away);
        string failed = Until(player, "click Preload.updateButton", "until Preload.updateStatusText \"Download failed. Try again.\" 20", "show UpdateTrigger");
        // After a failed download the update button must stay clickable, so the user can retry.
        Assert.DoesNotContain("interactable=false", failed);

        File.Move(away, installer);
        Until(player, "click Preload.updateButton", "until Preload.updateStatusText Installing... 20");
        // The installer is saved into the player's data directory and must match the served file
        // byte for byte.
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(Path.Combine(player.DataDir, "VR360-Setup-1.0.0.exe")));
        player.WaitFor("explorer.exe");
    }

    [Fact]
    public async Task TeacherSignsInAndContentIsFetched()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url).SignIn();
        string menu = player.Show();
        Assert.Contains("Welcome Back Ms Rivera!", menu);
        Assert.Contains("scene: 1", menu);
        // Listed only by /modules/all, which needs the new token.
        Assert.Contains("Rainforest", menu);
        Assert.Equal("True", Value(player, "GetContent", "get_IsLoaded"));

        // Answers that are not JSON fail the update check and the content fetch, and sign-in goes on.
        await using var broken = await Servers.Answering(("/check/pc", ""), ("/contents", ""));
        using var other = new PlayerProcess(broken.Url);
        Until(other, "until Preload.loginButton Login 20", $"type Preload.emailInput {Teacher}", "type Preload.passwordInput password",
            "click Preload.loginButton", "until Preload.loadingErrorText \"Failed to fetch simulations\" 20", "until Dashboard.usernameText Welcome 30");
    }

    [Fact]
    public async Task StudentIdSignsInWithEmptyPassword()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url);
        // "7_1" is accepted with the password field left empty, which the form refuses for the IDs
        // tried in LoginFormRulesAndRememberMeAndEnter.
        Until(player, "until Preload.loginButton Login 20", "type Preload.emailInput 7_1", "click Preload.loginButton",
            "until Dashboard.usernameText \"Welcome Back Ada\" 30");
        Assert.Equal("True", Value(player, "SessionManager", "get_IsStudent"));
    }

    [Fact]
    public async Task RefreshReplacesTokenPairAndLogoutEndsSession()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url).SignIn();
        string oldRefresh = Value(player, "SessionManager", "get_RefreshToken"), oldToken = Value(player, "SessionManager", "get_Token");

        // Timescale 100 speeds up the game clock so the token refresh comes soon. It is set back
        // to 1 once the new refresh token appears.
        player.Run("timescale 100");
        string refresh = NextRefreshToken(player, oldRefresh);
        player.Run("timescale 1");
        string token = Value(player, "SessionManager", "get_Token");
        Assert.NotEqual(oldToken, token);
        // The new access token must work, and the old refresh token must be refused once the pair
        // has been replaced.
        Assert.Equal(HttpStatusCode.OK, await Post(servers.Url + "/auth/web-token", new { }, token));
        Assert.Equal(HttpStatusCode.Unauthorized, await Post(servers.Url + "/auth/refresh", new { refreshToken = oldRefresh }));

        player.Run("click LogOutButton");
        // Logging out clears the refresh token, so the polled value becomes "null". The server
        // then also refuses the last token.
        Assert.Equal("null", NextRefreshToken(player, refresh));
        Until(player, "until Preload.loginButton Login 20");
        Assert.Equal("False", Value(player, "SessionManager", "get_IsLoggedIn"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Post(servers.Url + "/auth/refresh", new { refreshToken = refresh }));
    }

    [Fact]
    public async Task RefusedRefreshEndsSession()
    {
        await using var servers = await Servers.Start();
        using var player = new PlayerProcess(servers.Url).SignIn();
        string refresh = Value(player, "SessionManager", "get_RefreshToken");
        // Revoking the refresh token on the server, behind the player's back, makes its next
        // refresh fail.
        Assert.Equal(HttpStatusCode.OK, await Post(servers.Url + "/auth/logout", new { refreshToken = refresh }));

        // The printed length is passed to WaitFor as the starting point, so only text that comes
        // after it counts.
        int from = player.Run("timescale 100").Length;
        player.WaitFor("Token refresh failed", from);
        Assert.Equal("False", Value(player, "SessionManager", "get_IsLoggedIn"));
    }

    [Fact]
    public async Task LoginFormRulesAndRememberMeAndEnter()
    {
        await using var servers = await Servers.Start();
        string data;
        using (var player = new PlayerProcess(servers.Url))
        {
            data = player.DataDir;
            Until(player, "until Preload.loginButton Login 20");
            // A non-student ID needs a password; an empty field in between shows the other message.
            foreach (string id in new[] { "_7", "7_", "a_1", "7_1_2", Teacher })
            {
                Assert.Contains("\"Email or ID is empty!\"", player.Run("type Preload.emailInput", "click Preload.loginButton", "show Preload.loginErrorText"));
                string shown = player.Run($"type Preload.emailInput {id}", "click Preload.loginButton", "show LoginPanel");
                Assert.Contains("\"Password is empty!\"", shown);
                Assert.DoesNotContain("interactable=false", shown);
            }

            // The button must be disabled right after the click and enabled again in the text from
            // "> until" on, once the error shows.
            string wrong = Until(player, "click Preload.rememberMeToggle", "type Preload.passwordInput wrong", "click Preload.loginButton",
                "show Preload.loginButton", "until Preload.loginErrorText \"Invalid email or password\" 20", "show Preload.loginButton");
            Assert.Contains("interactable=false", wrong);
            Assert.DoesNotContain("interactable=false", wrong[wrong.IndexOf("> until")..]);
            // After 3.5 seconds the error message must have been cleared.
            Assert.DoesNotContain("Invalid", player.Run("wait 3.5", "show Preload.loginErrorText"));
        }

        // The same data directory shows that Remember Me stored the email, which the field shows
        // on the next start.
        using var next = new PlayerProcess(servers.Url, data);
        Until(next, "until Preload.loginButton Login 20");
        Assert.Contains($"input=\"{Teacher}\"", next.Show("Preload.emailInput"));
        // Enter in the email field moves to the password, there it checks it, and then submits.
        Assert.DoesNotContain("empty", next.Run($"type Preload.emailInput {Teacher}", "key enter", "show Preload.loginErrorText"));
        Assert.Contains("\"Password is empty!\"", next.Run("key enter", "show Preload.loginErrorText"));
        // Enter again while that login is pending sends no second one.
        Until(next, "type Preload.passwordInput wrong", "key enter", "key enter", "until Preload.loginErrorText Invalid 20");
        Until(next, "type Preload.passwordInput password", "key enter", "until Dashboard.usernameText Welcome 30");
        // The double Enter above must have produced only one failed login in the whole output.
        Assert.Single(Regex.Matches(next.Output, "Login failed:"));
    }
}
