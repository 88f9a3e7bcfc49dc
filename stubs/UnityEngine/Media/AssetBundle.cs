// Stand-in for Unity's AssetBundle (a stand-in bundle is a zip file) and for Animation/Animator (no motion): see the README.md at the repository root.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>Zip entries ending in ".unity" are the bundle's scene paths, the other entries its asset names.</summary>
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        string path;
        string[] scenes, assets;
        readonly List<GameObject> made = new List<GameObject>();

        /// <summary>True when a loaded bundle holds this scene path (SceneManager's additive load by path).</summary>
        internal static bool HasScene(string scenePath) => loaded.Any(b => b.scenes.Contains(scenePath));

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            try
            {
                string full = Path.GetFullPath(path);
                if (loaded.Any(b => b.path == full))
                    Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                else
                {
                    using var zip = ZipFile.OpenRead(full);
                    var names = zip.Entries.Where(e => !e.FullName.EndsWith("/")).Select(e => e.FullName).ToArray();
                    var bundle = new AssetBundle
                    {
                        path = full, name = Path.GetFileName(full),
                        scenes = names.Where(n => n.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)).ToArray(),
                        assets = names.Where(n => !n.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)).ToArray(),
                    };
                    loaded.Add(bundle);
                    request.assetBundle = bundle;
                }
            }
            catch (Exception) { Debug.LogError($"Unable to read header from archive file: {path}"); }
            request.Complete();
            return request;
        }

        public string[] GetAllScenePaths() => (string[])scenes.Clone();
        public string[] GetAllAssetNames() => (string[])assets.Clone();

        /// <summary>The asset is a new empty GameObject (a prefab asset, outside any scene) named after the entry.</summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            var request = new AssetBundleRequest();
            if (assets.Contains(name, StringComparer.OrdinalIgnoreCase) && typeof(T).IsAssignableFrom(typeof(GameObject)))
            {
                var go = EngineHost.CreateAsset(Path.GetFileNameWithoutExtension(name));
                made.Add(go);
                request.asset = go;
            }
            request.Complete();
            return request;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (var go in made) Destroy(go);
            made.Clear();
            Destroy(this);
        }
    }

    /// <summary>Legacy animation component: nothing moves.</summary>
    public sealed class Animation : Behaviour
    {
        /// <summary>No clips are imported, so there is nothing to play.</summary>
        public bool Play() => false;
    }

    /// <summary>Animator component: nothing moves.</summary>
    public sealed class Animator : Behaviour { }
}
