// Stand-in for the app's four servers (content, sign-in, upload, classroom sessions): see README.md.
using System.Text.Json;

namespace Servers;

/// <summary>Starts the stand-in servers in this process; Program.cs and tests share it.</summary>
public static class ServerHost
{
    /// <summary>
    /// Serves all four services on <paramref name="url"/> (port 0 picks a free port; several URLs may be
    /// joined with ';') from <paramref name="dataDir"/>, which is filled from the seed when empty or missing.
    /// The returned app is started; dispose it to stop it.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string dataDir, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Services.AddSingleton(new Store(dataDir));
        var app = builder.Build();
        app.Urls.Clear();
        foreach (var u in url.Split(';', StringSplitOptions.RemoveEmptyEntries)) app.Urls.Add(u);
        app.UseWebSockets();
        Content.Map(app);
        Auth.Map(app);
        Sessions.Map(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>The first address the started app listens on, e.g. "http://127.0.0.1:40123".</summary>
    public static string Url(this WebApplication app) => app.Urls.First();
}

/// <summary>A user of users.json; password, identifier and classroom stay on the server.</summary>
public sealed class User
{
    public int id, school_id, role;
    public string email, username, subject, password, identifier, classroom;
    public bool IsStudent => role == 5;
    /// <summary>The owner string the app writes into a simulation's info.json.</summary>
    public string OwnerId => (IsStudent ? "student:" : "user:") + id;
}

/// <summary>The data folder (files/, users.json, version.json, modules.json, contents.json) and the tokens.</summary>
public sealed class Store
{
    public readonly string Dir, Files;
    public readonly List<User> Users;
    public readonly Dictionary<string, (UploadInit init, User user)> Uploads = new();
    readonly Dictionary<string, User> access = new(), refresh = new();

    public Store(string dir)
    {
        Dir = Path.GetFullPath(dir);
        Files = Path.Combine(Dir, "files");
        if (!Directory.Exists(Dir) || !Directory.EnumerateFileSystemEntries(Dir).Any())
        {
            string seed = Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location), "seed");
            foreach (var f in Directory.GetFiles(seed, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Dir, Path.GetRelativePath(seed, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        }
        Directory.CreateDirectory(Files);
        Users = Read("users.json", new List<User>());
    }

    public T Read<T>(string file, T fallback)
    {
        string path = Path.Combine(Dir, file);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json.Opts) : fallback;
    }

    public void Write(string file, object value) =>
        File.WriteAllText(Path.Combine(Dir, file), JsonSerializer.Serialize(value, Json.Opts));

    public static string NewToken() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>A new token pair for <paramref name="u"/>: {token, refreshToken}, plus the user when asked.</summary>
    public IResult Issue(User u, bool withUser)
    {
        string token = NewToken(), refreshToken = NewToken();
        lock (this) { access[token] = u; refresh[refreshToken] = u; }
        var user = new { u.id, u.email, u.username, u.school_id, u.subject, u.role };
        return withUser ? Results.Json(new { token, refreshToken, user }) : Results.Json(new { token, refreshToken });
    }

    public User FindToken(string token)
    {
        lock (this) return token != null && access.TryGetValue(token, out var u) ? u : null;
    }

    /// <summary>The user of the request's "Authorization: Bearer T" header, or null.</summary>
    public User Bearer(HttpRequest r)
    {
        string h = r.Headers.Authorization;
        return h != null && h.StartsWith("Bearer ") ? FindToken(h[7..].Trim()) : null;
    }

    /// <summary>Removes a refresh token and returns its user, or null when it was unknown.</summary>
    public User Revoke(string refreshToken)
    {
        lock (this) return refreshToken != null && refresh.Remove(refreshToken, out var u) ? u : null;
    }
}

static class Json
{
    public static readonly JsonSerializerOptions Opts = new(JsonSerializerOptions.Web) { IncludeFields = true };

    public static IResult Err(int status, string error) => Results.Json(new { error }, statusCode: status);

    /// <summary>The request body as T, or null when it is not JSON of that shape.</summary>
    public static async Task<T> Body<T>(HttpRequest r) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(r.Body, Opts); }
        catch (JsonException) { return null; }
    }
}
