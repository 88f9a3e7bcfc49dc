using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;
using StbImageWriteSharp;

namespace Tests;

/// <summary>
/// Test media (images, sound, models) and simulation folders written the way the app saves them.
/// </summary>
public static class Fixtures
{
    static byte[] Pixels(int w, int h) =>
        Enumerable.Range(0, w * h * 4).Select(i => (byte)(i % 4 == 3 ? 255 : i * 7 % 256)).ToArray();

    public static string Png(string dir, string name, int w = 64, int h = 32)
    {
        string path = Path.Combine(dir, name);
        using var stream = File.Create(path);
        new ImageWriter().WritePng(Pixels(w, h), w, h, ColorComponents.RedGreenBlueAlpha, stream);
        return path;
    }

    public static string Jpg(string dir, string name, int w = 64, int h = 32)
    {
        string path = Path.Combine(dir, name);
        using var stream = File.Create(path);
        new ImageWriter().WriteJpg(Pixels(w, h), w, h, ColorComponents.RedGreenBlueAlpha, stream, 90);
        return path;
    }

    /// <summary>A silent 16-bit mono WAV of the given length.</summary>
    public static string Wav(string dir, string name, double seconds = 1, int rate = 8000)
    {
        string path = Path.Combine(dir, name);
        int data = (int)(seconds * rate) * 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8.ToArray()); w.Write(36 + data); w.Write("WAVEfmt "u8.ToArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
        w.Write((short)2); w.Write((short)16); w.Write("data"u8.ToArray()); w.Write(data);
        w.Write(new byte[data]);
        return path;
    }

    /// <summary>A GLB whose default scene holds one node per name, side by side.</summary>
    public static string Glb(string dir, string name, params string[] nodes)
    {
        var model = ModelRoot.CreateModel();
        var scene = model.UseScene("Scene");
        for (int i = 0; i < nodes.Length; i++)
            scene.CreateNode(nodes[i]).LocalTransform = new SharpGLTF.Transforms.AffineTransform(null, null, new Vector3(i, 0, 0));
        string path = Path.Combine(dir, name);
        model.SaveGLB(path);
        return path;
    }

    /// <summary>Reads a JSON file.</summary>
    public static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path));

    /// <summary>Reads the info.json of a simulation folder.</summary>
    public static JsonNode Info(string folder) => Json(Path.Combine(folder, "info.json"));

    /// <summary>
    /// Writes persistentDataPath/Content/&lt;folder&gt; as the app saves a simulation: scene_N folders
    /// each with a PNG sky named after the scene, hotspots from every scene to every other, and
    /// info.json. Returns the folder.
    /// </summary>
    public static string Simulation(string dataDir, string folder, string name, params string[] scenes)
    {
        string root = Path.Combine(dataDir, "Content", folder);
        Directory.CreateDirectory(Path.Combine(root, "icons"));
        var sceneData = scenes.Select((scene, i) =>
        {
            string sceneDir = Path.Combine(root, $"scene_{i + 1}");
            Directory.CreateDirectory(sceneDir);
            Png(sceneDir, scene + ".png", 128, 64);
            return new
            {
                sceneName = scene, skybox = scene + ".png", projection = "",
                hotspots = scenes.Select((target, j) => (target, j)).Where(t => t.j != i).Select(t => new
                {
                    name = t.target, targetSceneIndex = t.j, icon = "",
                    location = new[] { MathF.Sin(t.j), 0f, MathF.Cos(t.j) }, rotations = new float[3], scale = 1f,
                }).ToArray(),
                content = Array.Empty<object>(),
            };
        }).ToArray();
        var info = new
        {
            contentName = folder, thumbnail = "", name, subject = "Science", year = 7, key = "", version = "",
            owner = "user:1", icons = Array.Empty<string>(), topics = new[] { "Earth" }, scenes = sceneData,
        };
        File.WriteAllText(Path.Combine(root, "info.json"), JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));
        return root;
    }
}
