/*
 * Holds the open simulation's metadata and scenes in a single instance that persists across scene
 * loads. LoadSimulationData copies the fields from info.json in folderPath, and SaveToJson writes
 * them back, so folderPath must be set before either call. With no path, or no file when loading,
 * nothing changes. The serializable classes below give the JSON layout that JsonUtility reads and
 * writes.
 */
using UnityEngine;
using System.IO;

public class SimulationManager : MonoBehaviour
{
    private static SimulationManager instance;
    public static SimulationManager Instance => instance;

    public string folderPath;
    public string contentName;
    public string thumbnail;
    /// <summary>
    /// Stored in the JSON under the key name.
    /// </summary>
    public string simulationName;
    public string subject;
    public int year;
    public string key;
    public string version;
    public string owner;
    public string[] icons;
    public string[] topics;
    public SceneData[] scenes;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // A later copy destroys itself, so the first instance keeps its data.
            Destroy(gameObject);
        }
    }

    public void LoadSimulationData()
    {
        if (string.IsNullOrEmpty(folderPath))
            return;

        string filePath = Path.Combine(folderPath, "info.json");

        if (!File.Exists(filePath))
            return;

        string json = File.ReadAllText(filePath);
        // Keys missing from the file come back as defaults (null or 0) and still overwrite the
        // current fields.
        SimulationData data = JsonUtility.FromJson<SimulationData>(json);

        contentName = data.contentName;
        thumbnail = data.thumbnail;
        simulationName = data.name;
        subject = data.subject;
        year = data.year;
        key = data.key;
        version = data.version;
        owner = data.owner;
        icons = data.icons;
        topics = data.topics;
        scenes = data.scenes;
    }

    public void SaveToJson()
    {
        if (string.IsNullOrEmpty(folderPath))
            return;

        SimulationData data = new SimulationData
        {
            contentName = this.contentName,
            thumbnail = this.thumbnail,
            name = this.simulationName,
            subject = this.subject,
            year = this.year,
            key = this.key,
            version = this.version,
            owner = this.owner,
            icons = this.icons,
            topics = this.topics,
            scenes = this.scenes
        };

        string json = JsonUtility.ToJson(data, true);
        // Overwrites info.json in full with the current fields.
        File.WriteAllText(Path.Combine(folderPath, "info.json"), json);
    }
}

/// <summary>
/// Field names are the JSON keys, since JsonUtility maps them by name.
/// </summary>
[System.Serializable]
public class SimulationData
{
    public string contentName;
    public string thumbnail;
    public string name;
    public string subject;
    public int year;
    public string key;
    public string version;
    public string owner;
    public string[] icons;
    public string[] topics;
    public SceneData[] scenes;
}

[System.Serializable]
public class SceneData
{
    public string sceneName;
    public string skybox;
    public string projection;
    public HotspotData[] hotspots;
    public ContentData[] content;
}

[System.Serializable]
public class HotspotData
{
    public string name;
    public int targetSceneIndex;
    public string icon;
    public float[] location;
    public float[] rotations;
    public float scale;
}

[System.Serializable]
public class ContentData
{
    public string name;
    public string icon;
    public string type;
    public string description;
    public float[] location;
    public float[] rotations;
    public float scale;
}
