/*
 * Loads the simulation list and the module list from the content server and keeps them on one
 * persistent instance. A fetch runs the two requests one after the other, using the session token
 * if there is one. Only after both does it mark the content loaded and raise OnContentUpdated.
 * Module topics are not taken from the deserialized objects. ExtractTopics reads them again from
 * the raw response text, matched to each module by its key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

public class GetContent : MonoBehaviour
{
    public List<ServerSimulation> Simulations { get; private set; } = new List<ServerSimulation>();
    public List<ModuleMetadata> Modules { get; private set; } = new List<ModuleMetadata>();
    public static GetContent Instance { get; private set; }
    public bool IsLoaded { get; private set; }
    public bool IsFetching { get; private set; }

    [SerializeField] private string serverUrl = "https://content-server.example";

    public event Action OnContentUpdated;
    public event Action<string> OnContentFailed;

    private void Awake()
    {
        // A second copy, such as one in a reloaded scene, destroys its whole GameObject so the
        // first instance stays the only one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void FetchAll()
    {
        // Ignored while a fetch is in progress, so two fetches never overlap.
        if (IsFetching) return;
        StartCoroutine(FetchAllCoroutine());
    }

    public void Refresh()
    {
        if (IsFetching) return;
        StartCoroutine(FetchAllCoroutine());
    }

    private IEnumerator FetchAllCoroutine()
    {
        IsFetching = true;
        // A missing session manager or empty token means the requests go out without an
        // Authorization header.
        string token = SessionManager.Instance?.Token;

        yield return StartCoroutine(FetchSimulations(token));
        yield return StartCoroutine(FetchModules(token));

        // Reached even when one or both requests failed; those failures are reported only through
        // OnContentFailed, and a failed list keeps its previous contents.
        IsLoaded = true;
        IsFetching = false;
        OnContentUpdated?.Invoke();
    }

    private IEnumerator FetchSimulations(string token)
    {
        using var www = UnityWebRequest.Get($"{serverUrl}/contents");
        www.timeout = 15;
        if (!string.IsNullOrEmpty(token))
            www.SetRequestHeader("Authorization", $"Bearer {token}");

        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.Success)
        {
            // The body is expected to be a bare JSON list; JsonUtility cannot read a top-level
            // array, so it is wrapped below as the items field of an object.
            string json = www.downloadHandler.text;
            ServerResponse response;
            // A body that is not a JSON list, such as empty text, fails the fetch like a failed
            // request.
            try { response = JsonUtility.FromJson<ServerResponse>("{\"items\":" + json + "}"); }
            catch (ArgumentException) { OnContentFailed?.Invoke("Failed to fetch simulations"); yield break; }
            Simulations = response.items ?? new List<ServerSimulation>();
        }
        else
        {
            OnContentFailed?.Invoke("Failed to fetch simulations");
        }
    }

    private IEnumerator FetchModules(string token)
    {
        // With a token the full module list is requested; without one, the plain path.
        string suffix = string.IsNullOrEmpty(token) ? "/modules" : "/modules/all";

        using var www = UnityWebRequest.Get(serverUrl + suffix);
        www.timeout = 15;
        if (!string.IsNullOrEmpty(token))
            www.SetRequestHeader("Authorization", $"Bearer {token}");

        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.Success)
        {
            string json = www.downloadHandler.text;
            ModuleMetadataList response;
            // Same wrapping as for simulations, so a bare list becomes the items field.
            try { response = JsonUtility.FromJson<ModuleMetadataList>("{\"items\":" + json + "}"); }
            catch (ArgumentException) { OnContentFailed?.Invoke("Failed to fetch modules"); yield break; }
            Modules = response.items ?? new List<ModuleMetadata>();
            // Each module's topics are replaced by what ExtractTopics finds in the raw text, or an
            // empty array when its key or topics list cannot be found.
            for (int i = 0; i < Modules.Count; i++)
            {
                Modules[i].topics = ExtractTopics(json, Modules[i].key);
            }
        }
        else
        {
            OnContentFailed?.Invoke("Failed to fetch modules");
        }
    }

    /// <summary>
    /// Reads the string entries of one module's "topics" array straight from the JSON text.
    /// </summary>
    private string[] ExtractTopics(string json, string key)
    {
        // Only this module's own object is searched: the one whose "key" field has exactly this
        // value, from its opening brace to its closing one.
        Match keyField = string.IsNullOrEmpty(key)
            ? Match.Empty
            : Regex.Match(json, "\"key\"\\s*:\\s*\"" + Regex.Escape(key) + "\"");
        if (!keyField.Success) return new string[0];

        // The object is taken to start at the nearest '{' before the key and end at the first '}'
        // after it. Example: for {"key":"a","topics":["x","y"]} the section is
        // {"key":"a","topics":["x","y"] and topicsRaw becomes "x","y".
        int objectStart = json.LastIndexOf('{', keyField.Index);
        string section = json.Substring(objectStart, json.IndexOf('}', keyField.Index) - objectStart);
        // The label is only found when written with no space before the colon.
        int topicsStart = section.IndexOf("\"topics\":");
        if (topicsStart < 0) return new string[0];

        int bracketOpen = section.IndexOf("[", topicsStart);
        int bracketClose = bracketOpen < 0 ? -1 : section.IndexOf("]", bracketOpen);
        if (bracketOpen < 0 || bracketClose < 0) return new string[0];

        string topicsRaw = section.Substring(bracketOpen + 1, bracketClose - bracketOpen - 1).Trim();
        if (string.IsNullOrEmpty(topicsRaw)) return new string[0];

        List<string> topics = new List<string>();
        bool inString = false;
        int start = -1;
        // Toggles at each unescaped quote; each closing quote adds the characters since the
        // opening one, so "x","y" yields x and y, and the commas and spaces between entries are
        // skipped. An escaped quote does not toggle, and its backslash stays in the topic.
        for (int i = 0; i < topicsRaw.Length; i++)
        {
            if (topicsRaw[i] == '"')
            {
                if (i == 0 || topicsRaw[i - 1] != '\\')
                {
                    if (!inString)
                    {
                        inString = true;
                        start = i + 1;
                    }
                    else
                    {
                        topics.Add(topicsRaw.Substring(start, i - start));
                        inString = false;
                    }
                }
            }
        }

        return topics.ToArray();
    }
}
