// Stand-in for glTFast's GltfImport (reads .glb with SharpGLTF; builds a GameObject per node, no meshes): see the README.md at the repository root.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;

namespace GLTFast
{
    public class GltfImport : IDisposable
    {
        ModelRoot model;

        /// <summary>Reads a local glTF/GLB file (file:// stripped) in the background; false when it is missing or invalid.</summary>
        public async Task<bool> Load(string uri)
        {
            string path = uri != null && uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? uri.Substring(7) : uri;
            string problem = await Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(path)) path = Uri.UnescapeDataString(path ?? "");
                    if (!File.Exists(path)) return "file not found: " + path;
                    model = ModelRoot.Load(path, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix });
                    return null;
                }
                catch (Exception e) { return e.Message; }
            });
            if (problem != null) Debug.LogError("Loading glTF failed: " + problem); // back on the caller's (main) thread
            return problem == null;
        }

        /// <summary>Creates a GameObject per node of the main scene under parent (names, local TRS and hierarchy kept;
        /// glTF's right-handed axes turned into Unity's left-handed ones by mirroring x).</summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            var scene = model?.DefaultScene ?? model?.LogicalScenes.FirstOrDefault();
            if (scene == null) return Task.FromResult(false);
            foreach (var node in scene.VisualChildren) Create(node, parent);
            return Task.FromResult(true);
        }

        static void Create(Node node, Transform parent)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? $"Node-{node.LogicalIndex}" : node.Name);
            go.transform.SetParent(parent, false);
            var t = node.LocalTransform.GetDecomposed();
            go.transform.localPosition = new Vector3(-t.Translation.X, t.Translation.Y, t.Translation.Z);
            go.transform.localRotation = new Quaternion(t.Rotation.X, -t.Rotation.Y, -t.Rotation.Z, t.Rotation.W);
            go.transform.localScale = new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z);
            foreach (var child in node.VisualChildren) Create(child, go.transform);
        }

        public void Dispose() => model = null;
    }
}
