/*
 * Keeps a per-content scale factor for the loaded simulation, read from and written back to
 * ModelScale.json in its folder. A single instance persists across scenes. LoadForSimulation must
 * run first to set the file path; until then SetScale changes memory only. Names with no entry
 * scale by 1.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;

public class ModelScale : MonoBehaviour
{
    public static ModelScale Instance { get; private set; }

    private string currentPath;
    private Dictionary<string, float> scales = new Dictionary<string, float>();

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // A later copy destroys itself, so the first instance is kept.
            Destroy(gameObject);
        }
    }

    public void LoadForSimulation(string simulationFolder)
    {
        currentPath = Path.Combine(simulationFolder, "ModelScale.json");
        // Cleared first, so a folder without the file starts empty instead of keeping the previous
        // simulation's scales.
        scales.Clear();

        if (!File.Exists(currentPath))
            return;

        string json = File.ReadAllText(currentPath);
        ModelScaleData data = JsonUtility.FromJson<ModelScaleData>(json);

        if (data.entries == null)
            return;

        // If a name appears twice in the file, its last scale wins.
        foreach (ModelScaleEntry e in data.entries)
            scales[e.name] = e.scale;
    }

    public float GetScale(string contentName)
    {
        if (!scales.ContainsKey(contentName))
            return 1f;

        return scales[contentName];
    }

    public void SetScale(string contentName, float scale)
    {
        scales[contentName] = scale;
        // Every change rewrites the whole file.
        Save();
    }

    private void Save()
    {
        if (string.IsNullOrEmpty(currentPath))
            return;

        ModelScaleData data = new ModelScaleData();
        data.entries = new List<ModelScaleEntry>();

        foreach (KeyValuePair<string, float> kvp in scales)
        {
            data.entries.Add(new ModelScaleEntry
            {
                name = kvp.Key,
                scale = kvp.Value
            });
        }

        string json = JsonUtility.ToJson(data, true);
        File.WriteAllText(currentPath, json);
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}

/// <summary>
/// Wrapper for the entries, because JsonUtility cannot serialize a Dictionary or a top-level list.
/// </summary>
[System.Serializable]
public class ModelScaleData
{
    public List<ModelScaleEntry> entries;
}

[System.Serializable]
public class ModelScaleEntry
{
    public string name;
    public float scale;
}
