// Stand-in for the classroom session server (a WebSocket at "/"): see README.md.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

/// <summary>One WebSocket: a teacher's dashboard or a student's headset.</summary>
sealed class Conn(WebSocket ws)
{
    public readonly WebSocket Ws = ws;
    public User User;
    /// <summary>The session this teacher runs, or that this headset joined.</summary>
    public Session Session;
    /// <summary>The last send queued; each send waits for the one queued before it.</summary>
    Task sent = Task.CompletedTask;

    /// <summary>Queues a string as it is, anything else as JSON, behind the sends queued before it, so the
    /// socket gets them in the order queued; a closed socket drops it. Call under the sessions lock.</summary>
    public Task Send(object msg) =>
        sent = SendAfter(sent, msg is string s ? Encoding.UTF8.GetBytes(s) : JsonSerializer.SerializeToUtf8Bytes(msg));

    async Task SendAfter(Task before, byte[] bytes)
    {
        await before;
        try { if (Ws.State == WebSocketState.Open) await Ws.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
    }
}

sealed class Session(Conn teacher, string classroom)
{
    public readonly Conn Teacher = teacher;
    public readonly string Classroom = classroom;
    public readonly List<Conn> Joined = [];
}

static class Sessions
{
    public static void Map(WebApplication app)
    {
        var sessions = new Dictionary<string, Session>(); // by classroom; also the lock for all session state
        app.Map("/", async (HttpContext ctx, Store s) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Json.Err(400, "Only WebSocket connections are served here");
            var c = new Conn(await ctx.WebSockets.AcceptWebSocketAsync());
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            var buffer = new byte[8192];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var got = await c.Ws.ReceiveAsync(buffer, stop.Token);
                    if (got.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, got.Count);
                    if (!got.EndOfMessage) continue;
                    Task sent;
                    lock (sessions) sent = Deliver(Handle(c, Encoding.UTF8.GetString(text.ToArray()), s, sessions));
                    await sent;
                    text.SetLength(0);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            var outbox = new List<(Conn, object)>();
            Task left;
            lock (sessions) { Leave(c, sessions, outbox); left = Deliver(outbox); }
            await left;
            if (c.Ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await c.Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default); } catch (WebSocketException) { }
            return Results.Empty;
        });
    }

    /// <summary>Queues each message on its socket; called under the sessions lock, so every socket gets
    /// the messages in the order the lock let them be made.</summary>
    static Task Deliver(List<(Conn to, object msg)> outbox) => Task.WhenAll(outbox.Select(o => o.to.Send(o.msg)));

    static string Str(JsonObject m, string key) => m?[key] is JsonValue v && v.TryGetValue(out string x) ? x : null;

    /// <summary>Applies one message and returns what to send to whom. Call under the sessions lock.</summary>
    static List<(Conn, object)> Handle(Conn c, string text, Store s, Dictionary<string, Session> sessions)
    {
        var outbox = new List<(Conn, object)>();
        void Error(string message) => outbox.Add((c, new { type = "error", message }));
        JsonObject m;
        try { m = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { m = null; }
        string type = Str(m, "type"), classroom = Str(m, "classroom")?.Trim();
        if (type == "auth")
        {
            c.User = s.FindToken(Str(m, "token"));
            if (c.User == null) Error("Invalid token"); else outbox.Add((c, new { type = "authenticated" }));
            return outbox;
        }
        if (c.User == null) { Error("Not authenticated"); return outbox; }
        var own = c.Session?.Teacher == c ? c.Session : null;
        switch (type)
        {
            case "start_session":
                if (c.User.IsStudent) { Error("Only teachers can start a session"); break; }
                if (string.IsNullOrEmpty(classroom)) { Error("Classroom is required"); break; }
                if (sessions.TryGetValue(classroom, out var other) && other != own) { Error($"A session is already running for classroom {classroom}"); break; }
                Leave(c, sessions, outbox);
                sessions[classroom] = c.Session = new Session(c, classroom);
                var students = s.Users.Where(u => u.IsStudent && u.classroom == classroom).Select(u => new { u.id, u.username });
                outbox.Add((c, new { type = "session_created", school = c.User.school_id.ToString(), classroom, students, joined = Array.Empty<object>() }));
                break;
            case "command":
                if (own == null) { Error("No session started"); break; }
                outbox.AddRange(own.Joined.Select(h => (h, (object)text)));
                break;
            case "end_session":
                if (own == null) { Error("No session started"); break; }
                Leave(c, sessions, outbox);
                break;
            case "join":
                if (!c.User.IsStudent) { Error("Only students can join a session"); break; }
                if (classroom == null || !sessions.TryGetValue(classroom, out var session)) { Error($"No session for classroom {classroom}"); break; }
                if (c.User.classroom != classroom) { Error($"You are not in classroom {classroom}"); break; }
                if (c.Session != session) Leave(c, sessions, outbox);
                if (!session.Joined.Contains(c)) session.Joined.Add(c);
                c.Session = session;
                outbox.Add((session.Teacher, Update("student_joined", c, session)));
                outbox.Add((c, new { type = "joined", classroom }));
                break;
            case "message":
                if (c.Session == null || own != null) { Error("Not in a session"); break; }
                outbox.Add((c.Session.Teacher, new { type = "student_message", c.User.id, c.User.username, data = m["data"]?.DeepClone() }));
                break;
            default:
                Error(m == null ? "Invalid message" : $"Unknown message type: {type}");
                break;
        }
        return outbox;
    }

    /// <summary>A teacher leaving ends their session (the headsets get session_ended); a headset leaving
    /// is reported to the teacher. Call under the sessions lock.</summary>
    static void Leave(Conn c, Dictionary<string, Session> sessions, List<(Conn, object)> outbox)
    {
        var session = c.Session;
        if (session == null) return;
        c.Session = null;
        if (session.Teacher == c)
        {
            sessions.Remove(session.Classroom);
            foreach (var h in session.Joined) { h.Session = null; outbox.Add((h, new { type = "session_ended" })); }
        }
        else if (session.Joined.Remove(c))
            outbox.Add((session.Teacher, Update("student_left", c, session)));
    }

    /// <summary>student_joined / student_left for <paramref name="c"/>, with everyone joined now.</summary>
    static object Update(string type, Conn c, Session session) => new
    {
        type, c.User.id, c.User.username,
        joined = session.Joined.Select(j => new { j.User.id, j.User.username }).ToArray(),
    };
}
