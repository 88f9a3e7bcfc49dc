// Stand-in for the content and upload servers: see README.md.
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Servers;

/// <summary>The body of POST /upload/init, as UploadManager sends it.</summary>
public sealed class UploadInit
{
    public string contentName, name, subject, key, version, owner, thumbnail;
    public int year;
    public string[] topics;
}

/// <summary>An entry of GET /contents (the app's ServerSimulation); contents.json holds the list.</summary>
public sealed class Sim
{
    public string name, thumbnail;
    public Meta metadata;
    public long size;
}

public sealed class Meta
{
    public string contentName, name, subject, year, key, version, owner, size, createdAt;
    public string[] topics;
}

static class Content
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/check/pc", (HttpRequest r, Store s) =>
        {
            var v = s.Read("version.json", new JsonObject());
            string version = (string)v["version"], file = (string)v["file"];
            return Results.Json(new { platform = "pc", version, file, download = $"{r.Scheme}://{r.Host}/download/{Uri.EscapeDataString(file ?? "")}" });
        });

        app.MapGet("/contents", (Store s) => Results.Json(Contents(s), Json.Opts));

        app.MapGet("/modules", (Store s) =>
            Results.Json(s.Read("modules.json", new JsonArray()).Where(m => (bool?)m["active"] == true)));

        app.MapGet("/modules/all", (HttpRequest r, Store s) =>
            s.Bearer(r) == null ? Json.Err(401, "Unauthorized") : Results.Json(s.Read("modules.json", new JsonArray())));

        app.MapGet("/download/{name}", (string name, Store s) =>
        {
            string path = Path.Combine(s.Files, name);
            return name == Path.GetFileName(name) && File.Exists(path)
                ? Results.File(path, "application/octet-stream")
                : Json.Err(404, "File not found");
        });

        app.MapPost("/upload/init", async (HttpRequest r, Store s) =>
        {
            var user = s.Bearer(r);
            if (user == null) return Json.Err(401, "Unauthorized");
            var init = await Json.Body<UploadInit>(r);
            if (string.IsNullOrWhiteSpace(init?.contentName)) return Json.Err(400, "contentName is required");
            // A student may only upload a simulation that is theirs (or no one's yet), as the app checks too.
            var stored = string.IsNullOrEmpty(init.key) ? null : Contents(s).Find(c => c.metadata.key == init.key);
            if (user.IsStudent && new[] { init.owner, stored?.metadata.owner }.Any(o => !string.IsNullOrEmpty(o) && o != user.OwnerId))
                return Json.Err(403, "You can only upload your own simulations");
            string token = Store.NewToken();
            lock (s) s.Uploads[token] = (init, user);
            return Results.Json(new { success = true, token });
        });

        app.MapPost("/upload/package", async (HttpRequest r, Store s) =>
        {
            string token = r.Query["token"];
            (UploadInit init, User user) up;
            lock (s)
                if (token == null || !s.Uploads.Remove(token, out up)) return Json.Err(400, "Unknown upload token");
            var body = new MemoryStream();
            await r.Body.CopyToAsync(body);
            try { using var zip = new ZipArchive(body, ZipArchiveMode.Read, true); }
            catch (InvalidDataException) { return Json.Err(400, "The package is not a zip file"); }

            var i = up.init;
            lock (s)
            {
                var list = Contents(s);
                string key = string.IsNullOrEmpty(i.key) ? Guid.NewGuid().ToString("N") : i.key;
                var old = list.Find(c => c.metadata.key == key);
                string version = ((int.TryParse(old?.metadata.version, out int v) ? v : 0) + 1).ToString();
                string blob = Regex.Replace(key, "[^A-Za-z0-9_-]", "_") + ".zip";
                File.WriteAllBytes(Path.Combine(s.Files, blob), body.ToArray());
                var sim = new Sim
                {
                    name = blob,
                    size = body.Length,
                    thumbnail = string.IsNullOrEmpty(i.thumbnail) ? "" : "data:image/jpeg;base64," + i.thumbnail,
                    metadata = new Meta
                    {
                        contentName = i.contentName, name = i.name, subject = i.subject, year = i.year.ToString(),
                        key = key, version = version, owner = string.IsNullOrEmpty(i.owner) ? up.user.OwnerId : i.owner,
                        size = body.Length.ToString(), topics = i.topics ?? [],
                        createdAt = old?.metadata.createdAt ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    },
                };
                if (old != null) list[list.IndexOf(old)] = sim; else list.Add(sim);
                s.Write("contents.json", list);
                return Results.Json(new { success = true, key, version });
            }
        });
    }

    static List<Sim> Contents(Store s) => s.Read("contents.json", new List<Sim>());
}
