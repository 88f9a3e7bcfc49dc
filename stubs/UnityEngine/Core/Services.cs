// Stand-in for UnityEngine (time, application, scenes and other services): see the README.md at the repository root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }


    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = Path.GetFullPath("PlayerData");
        public static string version { get; internal set; } = "1.0.0";
        public static void Quit() => EngineHost.QuitRequested = true;
        /// <summary>
        /// This stub only prints the URL through the host, while Unity hands it to the system to
        /// open, for example in the default browser.
        /// </summary>
        public static void OpenURL(string url) => EngineHost.Print("OpenURL: " + url);
    }

    public static class Debug
    {
        static string Text(object m) => m?.ToString() ?? "Null";
        public static void Log(object message) => EngineHost.Print(Text(message));
        /// <summary>
        /// Warnings and errors go through the same Print call as Log, so no severity reaches the
        /// host, unlike Unity, which records each message with its log type.
        /// </summary>
        public static void LogWarning(object message) => EngineHost.Print(Text(message));
        public static void LogError(object message) => EngineHost.Print(Text(message));
        public static void LogException(Exception e) => Engine.LogException(e);
    }

    public static class PlayerPrefs
    {
        static JObject data;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static JObject Data
        {
            get
            {
                if (data != null) return data;
                try { data = System.IO.File.Exists(File) ? (JObject)JsonUtility.Load(System.IO.File.ReadAllText(File)) : new JObject(); }
                catch (Exception) { data = new JObject(); }
                return data;
            }
        }
        public static void SetInt(string key, int value) => Data[key] = value;
        public static void SetFloat(string key, float value) => Data[key] = value;
        public static void SetString(string key, string value) => Data[key] = value ?? "";
        public static int GetInt(string key, int defaultValue = 0) => Data[key] is JValue v && v.Type == JTokenType.Integer ? (int)v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data[key] is JValue v && v.Type == JTokenType.Float ? (float)v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data[key] is JValue v && v.Type == JTokenType.String ? (string)v : defaultValue;
        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteKey(string key) => Data.Remove(key);
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, Data.ToString());
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public static class SystemInfo
    {
        static string id;
        public static string deviceUniqueIdentifier => id ??= Convert.ToHexString(
            SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName))).ToLowerInvariant();
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        /// <summary>
        /// Always false in this stub, while in Unity it is true whenever an XR device is
        /// initialized and running.
        /// </summary>
        public static bool isDeviceActive => false;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public int buildIndex => data?.buildIndex ?? -1;
        public string name => data?.name;
        public string path => data?.path;
        public int handle => data?.handle ?? 0;
        public bool Equals(Scene o) => data == o.data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.Equals(b);
        public static bool operator !=(Scene a, Scene b) => !a.Equals(b);
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static void RaiseLoaded(Scene s, LoadSceneMode mode)
        {
            if (sceneLoaded == null) return;
            foreach (Action<Scene, LoadSceneMode> h in sceneLoaded.GetInvocationList())
                try { h(s, mode); } catch (Exception e) { Engine.LogException(e); }
        }
        public static Scene GetActiveScene() => Engine.active.ToScene();
        public static void LoadScene(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            if (!Engine.scenes.ContainsKey(sceneBuildIndex))
            {
                Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            var op = new AsyncOperation();
            Engine.QueueLoad(op, sceneBuildIndex, null);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(string scenePath, LoadSceneMode mode)
        {
            if (!AssetBundle.HasScene(scenePath))
            {
                Debug.LogError($"Scene '{scenePath}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            Engine.QueueLoad(op, -1, scenePath);
            return op;
        }
    }
}
