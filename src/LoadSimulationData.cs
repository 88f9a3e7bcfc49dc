/*
 * Builds two editor lists from SimulationManager.Instance.scenes: one item for each scene, and one
 * for each content entry of the scene selected in the CurrentSceneIndex tracker. The tracker's
 * sceneIndex is 1-based, while the scenes array is 0-based. Each item gets callbacks that select a
 * scene, toggle a hotspot from the selected scene to it, or rename, replace or delete a scene or
 * content entry. These callbacks edit the data in place, move files under the scene_N folders,
 * save with SaveToJson and ask the sky, hotspot and media viewers to reload. Update rebuilds both
 * lists whenever the scene, hotspot or content counts, or the selected index, differ from those
 * recorded after the last build.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.Linq;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Video;
using SFB;

public class LoadSimulationData : MonoBehaviour
{
    [SerializeField] private GameObject sceneItemPrefab;
    [SerializeField] private Transform sceneContentParent;
    [SerializeField] private GameObject contentItemPrefab;
    [SerializeField] private Transform contentContentParent;
    [SerializeField] private GameObject notificationPanel;
    [SerializeField] private CurrentSceneIndex currentSceneIndexTracker;

    /// <summary>
    /// These hold what CacheData recorded after the last build. The index starts at -1 so that it
    /// differs from the 0 read when there is no tracker, which makes the first check after scene
    /// data appears report a change.
    /// </summary>
    private int previousSceneIndex = -1,
                previousSceneCount = 0,
                previousHotspotCount = 0,
                previousContentCount = 0;

    /// <summary>
    /// Keyed by full file path. Where this list replaces, moves or deletes files, ForgetCachedImages
    /// drops their paths, so a new file at the same path is decoded again.
    /// </summary>
    private Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

    void Start() => LoadData();
    /// <summary>
    /// Only counts and the selected index are compared, so edits that keep them, such as replacing
    /// a file, go unseen here; ReplaceScene and ReplaceContent call LoadData themselves.
    /// </summary>
    void Update() { if (HasChanged()) LoadData(); }

    void LoadData()
    {
        // Without scenes nothing is built and CacheData is skipped, so the recorded values stay as
        // they were.
        if (SimulationManager.Instance == null || SimulationManager.Instance.scenes == null) return;
        LoadScenes();
        LoadContent();
        // Recorded after building, so the next Update compares against the lists now on screen.
        CacheData();
    }

    void LoadScenes()
    {
        ClearItems(sceneContentParent);
        // Hotspot toggles are offered only when another scene exists to link to.
        bool allowToggle = SimulationManager.Instance.scenes.Length > 1;
        // The tracker is 1-based, so sceneIndex 1 gives array index 0; with no tracker this is -1
        // and no scene counts as current.
        int currentIndex = currentSceneIndexTracker != null ? currentSceneIndexTracker.sceneIndex - 1 : -1;

        SceneData currentScene = (currentIndex >= 0 && currentIndex < SimulationManager.Instance.scenes.Length)
            ? SimulationManager.Instance.scenes[currentIndex] : null;

        for (int i = 0; i < SimulationManager.Instance.scenes.Length; i++)
        {
            SceneData scene = SimulationManager.Instance.scenes[i];
            // A copy made in each pass: the lambdas below run later, and capturing i itself would
            // give them its final value, the scene count.
            int sceneIndex = i;
            // Target indices are 0-based array positions. With no selected scene, every item is
            // unconnected.
            bool isConnected = currentScene?.hotspots != null && currentScene.hotspots.Any(h => h.targetSceneIndex == sceneIndex);

            GameObject item = Instantiate(sceneItemPrefab, sceneContentParent);
            SceneItemPrefab prefab = item.GetComponent<SceneItemPrefab>();
            // currentIndex is captured at build time; changing the selection changes the tracked
            // index, which makes HasChanged rebuild this list, so toggles start from the selected
            // scene.
            prefab?.Initialize(scene.sceneName, LoadSceneThumbnail(sceneIndex), sceneIndex, currentIndex,
                () => OnSceneClick(sceneIndex),
                (newName) => RenameScene(scene, newName),
                () => ReplaceScene(scene, sceneIndex),
                () => DeleteScene(scene),
                allowToggle, isConnected,
                () => ToggleHotspot(currentIndex, sceneIndex));
        }
    }

    void LoadContent()
    {
        ClearItems(contentContentParent);
        // Old items are cleared first, so with no tracker or an invalid selection the content list
        // is left empty.
        if (currentSceneIndexTracker == null) return;

        int currentIndex = currentSceneIndexTracker.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length) return;

        SceneData scene = SimulationManager.Instance.scenes[currentIndex];
        if (scene.content == null) return;

        // Scene folders are numbered from 1: array index 0 lives in scene_1.
        string sceneFolderPath = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{currentIndex + 1}");

        foreach (var content in scene.content)
        {
            GameObject item = Instantiate(contentItemPrefab, contentContentParent);
            // Items show the name without its extension; the stored name keeps it, and the
            // callbacks work on that stored name.
            item.GetComponent<ContentItemPrefab>()?.Initialize(
                Path.GetFileNameWithoutExtension(content.name),
                LoadContentImage(content, sceneFolderPath),
                content.type,
                (newName) => RenameContent(content, newName),
                () => DeleteContent(content),
                () => ReplaceContent(content));
        }
    }

    Sprite LoadSceneThumbnail(int sceneIndex)
    {
        if (SimulationManager.Instance?.scenes == null || sceneIndex >= SimulationManager.Instance.scenes.Length) return null;

        SceneData scene = SimulationManager.Instance.scenes[sceneIndex];
        // Scenes with no sky file, or an .mp4 sky in any case, get no thumbnail.
        if (string.IsNullOrEmpty(scene.skybox) || Path.GetExtension(scene.skybox).ToLower() == ".mp4") return null;

        string path = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{sceneIndex + 1}", scene.skybox);
        return LoadSprite(path);
    }

    Sprite LoadContentImage(ContentData content, string sceneFolderPath)
    {
        // Only Media entries with an image extension get a sprite; audio, quiz and video entries
        // show none.
        if (string.IsNullOrEmpty(content.name) || content.type != "Media") return null;

        string ext = Path.GetExtension(content.name).ToLower();
        if (ext == ".mp4" || ext == ".webm") return null;

        return LoadSprite(Path.Combine(sceneFolderPath, content.name));
    }

    Sprite LoadSprite(string path)
    {
        // The cache is checked before the disk, so a decoded path keeps its sprite even after the
        // file changes, until ForgetCachedImages removes it.
        if (spriteCache.TryGetValue(path, out Sprite cached)) return cached;
        if (!File.Exists(path)) return null;

        // The 2x2 size is only a start, since LoadImage resizes the texture to the decoded image.
        // A failed decode is destroyed and not cached, so a later call reads the file again.
        Texture2D tex = new Texture2D(2, 2);
        if (!tex.LoadImage(File.ReadAllBytes(path)))
        {
            Destroy(tex);
            return null;
        }

        Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        spriteCache[path] = sprite;
        return sprite;
    }

    void OnSceneClick(int sceneIndex)
    {
        // The index is stored back 1-based, and HasChanged rebuilds both lists on the next frame.
        if (currentSceneIndexTracker != null)
            currentSceneIndexTracker.sceneIndex = sceneIndex + 1;
    }

    void RenameScene(SceneData sceneData, string newName)
    {
        if (SimulationManager.Instance?.scenes == null) return;

        // The position is looked up now, because deletions shift scenes; -1 means the scene is no
        // longer in the array.
        int sceneIndex = System.Array.IndexOf(SimulationManager.Instance.scenes, sceneData);
        if (sceneIndex == -1) return;

        sceneData.sceneName = newName;

        foreach (var scene in SimulationManager.Instance.scenes)
        {
            if (scene.hotspots == null) continue;
            foreach (var hotspot in scene.hotspots.Where(h => h.targetSceneIndex == sceneIndex))
            {
                // The viewer is given the hotspot's old name before it is overwritten.
                LoadHotspot360.Instance?.UpdateHotspotName(hotspot.name, newName);
                hotspot.name = newName;
            }
        }

        SimulationManager.Instance.SaveToJson();
    }

    void ReplaceScene(SceneData sceneData, int sceneIndex)
    {
        if (SimulationManager.Instance?.scenes == null) return;

        // All Files lets any file through; the sky loader treats only .mp4 as video and decodes
        // everything else as an image.
        var extensions = new ExtensionFilter[] {
            new ExtensionFilter("360 Media Files", "png", "jpg", "jpeg", "mp4"),
            new ExtensionFilter("All Files", "*")
        };

        string[] paths = StandaloneFileBrowser.OpenFilePanel("Replace 360 Scene", "", extensions, false);
        if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0])) return;

        // The file keeps its own name inside the scene folder, and an existing file of that name
        // there is overwritten.
        string newSkyboxFile = Path.GetFileName(paths[0]);
        string sceneFolder = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{sceneIndex + 1}");
        // The new file is copied before the old one is deleted, so a failed copy keeps the old sky.
        // The old file is deleted only when the new file has a different name; picking the scene's
        // own file copies and deletes nothing.
        string oldSkyboxPath = Path.Combine(sceneFolder, sceneData.skybox);
        string newSkyboxPath = Path.Combine(sceneFolder, newSkyboxFile);

        if (!SamePath(paths[0], newSkyboxPath)) File.Copy(paths[0], newSkyboxPath, true);
        if (File.Exists(oldSkyboxPath) && !SamePath(oldSkyboxPath, newSkyboxPath)) File.Delete(oldSkyboxPath);
        // Both paths are forgotten: the old one no longer exists, and the new one may have held
        // different content.
        ForgetCachedImages(oldSkyboxPath);
        ForgetCachedImages(newSkyboxPath);

        sceneData.skybox = newSkyboxFile;
        SimulationManager.Instance.SaveToJson();

        // The sky is reloaded only when the replaced scene is the one shown.
        if (currentSceneIndexTracker != null && currentSceneIndexTracker.sceneIndex - 1 == sceneIndex)
            LoadSkybox.Instance?.ReloadSkybox();

        // Counts stay the same, so HasChanged would not notice; the lists are rebuilt here to show
        // the new thumbnail.
        LoadData();
    }

    void DeleteScene(SceneData sceneData)
    {
        if (SimulationManager.Instance?.scenes == null) return;

        int sceneIndex = System.Array.IndexOf(SimulationManager.Instance.scenes, sceneData);
        if (sceneIndex == -1) return;

        string sceneFolder = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{sceneIndex + 1}");
        // The whole folder goes, including the scene's content files.
        if (Directory.Exists(sceneFolder)) Directory.Delete(sceneFolder, true);
        ForgetCachedImages(sceneFolder);

        foreach (var scene in SimulationManager.Instance.scenes)
        {
            if (scene.hotspots != null)
            {
                // Hotspots pointing at the deleted scene are dropped, and those pointing past it
                // move down one. For example, deleting index 1 of four scenes removes target 1,
                // turns 2 into 1 and 3 into 2, and leaves 0 unchanged.
                var list = scene.hotspots.ToList();
                list.RemoveAll(h => h.targetSceneIndex == sceneIndex);
                foreach (var hotspot in list.Where(h => h.targetSceneIndex > sceneIndex))
                    hotspot.targetSceneIndex--;
                scene.hotspots = list.ToArray();
            }
        }

        List<SceneData> scenes = SimulationManager.Instance.scenes.ToList();
        scenes.Remove(sceneData);
        SimulationManager.Instance.scenes = scenes.ToArray();

        // Each later folder moves down one number to match its scene's new index. Deleting index 1
        // of four turns scene_3 into scene_2, then scene_4 into scene_3; working upward means each
        // target name was freed by the step before.
        for (int i = sceneIndex; i < SimulationManager.Instance.scenes.Length; i++)
        {
            string oldFolder = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{i + 2}");
            string newFolder = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{i + 1}");
            if (Directory.Exists(oldFolder)) Directory.Move(oldFolder, newFolder);
            // Images cached under the old folder name belonged to the scene that moved away.
            // Together with the deleted folder, this covers every renumbered path.
            ForgetCachedImages(oldFolder);
        }

        int selectedBefore = currentSceneIndexTracker != null ? currentSceneIndexTracker.sceneIndex : 0;
        // A scene deleted before the selected one moves the selection down with it, so the same
        // scene stays selected.
        if (currentSceneIndexTracker != null && sceneIndex < currentSceneIndexTracker.sceneIndex - 1)
            currentSceneIndexTracker.sceneIndex--;
        // If the selected scene was the last one and is deleted, the selection moves to the new
        // last scene, or to 0 when no scene is left. For example, with three scenes and scene 3
        // selected, deleting it sets 2.
        if (currentSceneIndexTracker != null && currentSceneIndexTracker.sceneIndex - 1 >= SimulationManager.Instance.scenes.Length)
            currentSceneIndexTracker.sceneIndex = SimulationManager.Instance.scenes.Length;

        SimulationManager.Instance.SaveToJson();
        LoadHotspot360.Instance?.ReloadHotspots();
        LoadMedia360.Instance?.ReloadContent();
        // The selected number may now stand for another scene, so the sky is redrawn too. A number
        // that changed above has already redrawn it through the tracker.
        if (currentSceneIndexTracker == null || currentSceneIndexTracker.sceneIndex == selectedBefore)
            LoadSkybox.Instance?.ReloadSkybox();
    }

    void ToggleHotspot(int fromSceneIndex, int toSceneIndex)
    {
        if (SimulationManager.Instance?.scenes == null) return;
        // fromSceneIndex is the selection at build time, and -1 when nothing is selected.
        if (fromSceneIndex < 0 || fromSceneIndex >= SimulationManager.Instance.scenes.Length) return;
        if (fromSceneIndex == toSceneIndex) return;

        SceneData fromScene = SimulationManager.Instance.scenes[fromSceneIndex];
        if (fromScene.hotspots == null) fromScene.hotspots = new HotspotData[0];

        List<HotspotData> hotspots = fromScene.hotspots.ToList();
        // Only the first hotspot with this target is removed, so each toggle adds or removes a
        // single link.
        int existing = hotspots.FindIndex(h => h.targetSceneIndex == toSceneIndex);

        if (existing >= 0)
        {
            hotspots.RemoveAt(existing);
        }
        else
        {
            // New links take the target scene's name and fixed default placement values.
            hotspots.Add(new HotspotData
            {
                name = SimulationManager.Instance.scenes[toSceneIndex].sceneName,
                targetSceneIndex = toSceneIndex,
                icon = "",
                location = new float[] { 0f, 0f, 1f },
                rotations = new float[3],
                scale = 1f
            });
        }

        // The hotspot count changes, so the next Update rebuilds the scene list and refreshes
        // every connected flag.
        fromScene.hotspots = hotspots.ToArray();
        SimulationManager.Instance.SaveToJson();
        LoadHotspot360.Instance?.ReloadHotspots();
    }

    void RenameContent(ContentData contentData, string newName)
    {
        if (SimulationManager.Instance?.scenes == null || currentSceneIndexTracker == null) return;

        int currentIndex = currentSceneIndexTracker.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length) return;

        SceneData scene = SimulationManager.Instance.scenes[currentIndex];
        if (scene.content == null) return;

        // Found by reference in the selected scene. An item left over from another scene after the
        // selection changed is not found, and nothing happens.
        int contentIndex = System.Array.IndexOf(scene.content, contentData);
        if (contentIndex == -1) return;

        string ext = Path.GetExtension(contentData.name);
        string oldName = Path.GetFileNameWithoutExtension(contentData.name);

        // Names are compared without extensions and case-sensitively, against every other item and
        // the scene's own name, with this item left out so that keeping its name is no clash. For
        // example, with items a.png and b.mp3, renaming a.png to b reverts it to a.
        var existingNames = new HashSet<string>(scene.content.Where((_, i) => i != contentIndex).Select(c => Path.GetFileNameWithoutExtension(c.name)))
            { scene.sceneName };

        string finalName = existingNames.Contains(newName) ? oldName : newName;
        // On a clash the lists are rebuilt so the item shows its old name again. The code below
        // then runs with the old name, so newFileName equals the stored name and no file moves.
        if (finalName == oldName && newName != oldName)
        {
            ShowNotification($"Name '{newName}' already exists. Reverted to '{oldName}'");
            LoadData();
        }

        string newFileName = finalName + ext;
        string sceneFolder = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{currentIndex + 1}");
        string oldPath = Path.Combine(sceneFolder, contentData.name);
        string newPath = Path.Combine(sceneFolder, newFileName);

        // The extension is kept, so only the base name changes on disk.
        if (File.Exists(oldPath) && contentData.name != newFileName)
        {
            File.Move(oldPath, newPath);
            ForgetCachedImages(oldPath);
            ForgetCachedImages(newPath);
        }

        // The viewer gets the old stored name before it is replaced.
        LoadMedia360.Instance?.UpdateContentName(contentData.name, newFileName);
        contentData.name = newFileName;
        SimulationManager.Instance.SaveToJson();
    }

    void ReplaceContent(ContentData contentData)
    {
        if (SimulationManager.Instance?.scenes == null || currentSceneIndexTracker == null) return;

        int currentIndex = currentSceneIndexTracker.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length) return;

        string[] paths = StandaloneFileBrowser.OpenFilePanel("Replace Content", "", GetFilterForContentType(contentData.type), false);
        if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0])) return;

        // The item keeps its base name but takes the chosen file's extension. For example,
        // replacing intro.png with clip.mp4 stores intro.mp4, and intro.png is then deleted
        // because the paths differ.
        string newFile = Path.GetFileNameWithoutExtension(contentData.name) + Path.GetExtension(paths[0]);
        string sceneFolder = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{currentIndex + 1}");
        string oldPath = Path.Combine(sceneFolder, contentData.name);
        string newPath = Path.Combine(sceneFolder, newFile);

        // As for a scene's sky: copied first, and the item's own file is neither copied nor deleted.
        if (!SamePath(paths[0], newPath)) File.Copy(paths[0], newPath, true);
        if (File.Exists(oldPath) && !SamePath(oldPath, newPath)) File.Delete(oldPath);
        ForgetCachedImages(oldPath);
        ForgetCachedImages(newPath);

        contentData.name = newFile;
        SimulationManager.Instance.SaveToJson();
        LoadMedia360.Instance?.ReloadContent();
        // The content count is unchanged, so the lists are rebuilt here rather than by HasChanged.
        LoadData();
    }

    void DeleteContent(ContentData contentData)
    {
        if (SimulationManager.Instance?.scenes == null || currentSceneIndexTracker == null) return;

        int currentIndex = currentSceneIndexTracker.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length) return;

        SceneData scene = SimulationManager.Instance.scenes[currentIndex];
        if (scene.content == null) return;

        string filePath = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{currentIndex + 1}", contentData.name);
        if (File.Exists(filePath)) File.Delete(filePath);
        ForgetCachedImages(filePath);

        // The entry is removed by reference, and the lower content count makes the next Update
        // rebuild the list.
        scene.content = scene.content.Where(c => c != contentData).ToArray();
        SimulationManager.Instance.SaveToJson();
        LoadMedia360.Instance?.ReloadContent();
    }

    /// <summary>
    /// Drops the images cached for a file, or for every file in a folder, from this list and from
    /// the sky and image viewer, so each shows the file now on disk.
    /// </summary>
    void ForgetCachedImages(string path)
    {
        ForgetPaths(spriteCache, path);
        LoadSkybox.Instance?.ForgetCachedImages(path);
        MediaContentDisplayer.Instance?.ForgetCachedImages(path);
    }

    /// <summary>Removes from a cache keyed by full path the given file, or every file in the given folder.</summary>
    public static void ForgetPaths<T>(Dictionary<string, T> cache, string path)
    {
        // The separator is appended so that a folder such as scene_1 does not also match scene_10.
        // Keys are copied with ToList first, because removing entries while enumerating a
        // dictionary's keys throws.
        foreach (string key in cache.Keys.Where(k => k == path || k.StartsWith(path + Path.DirectorySeparatorChar)).ToList())
            cache.Remove(key);
    }

    /// <summary>
    /// Whether two paths name the same file. Case is ignored, as on Windows, so a name that differs
    /// only in case is never deleted after being copied over.
    /// </summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), System.StringComparison.OrdinalIgnoreCase);

    string GetFilterForContentType(string contentType)
    {
        // Returns a comma-separated extension list; any type other than Audio or Quiz, Media
        // included, gets the image and video list.
        return contentType switch
        {
            "Audio" => "mp3,wav,ogg",
            "Quiz" => "json",
            _ => "png,jpg,jpeg,mp4,webm"
        };
    }

    void ClearItems(Transform parent)
    {
        if (parent == null) return;
        // Destroy takes effect at the end of the frame, so the children stay in place while this
        // loop runs.
        foreach (Transform child in parent)
            Destroy(child.gameObject);
    }

    void ShowNotification(string message)
    {
        // The text is found by the child name Text (TMP); without it, no message is shown.
        TextMeshProUGUI text = notificationPanel?.transform.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>();
        if (text != null)
        {
            // This component starts no other coroutine, so stopping them all only cuts short an
            // earlier message and lets the new one run its full time.
            StopAllCoroutines();
            StartCoroutine(NotificationHelper.Show(notificationPanel, text, message, 3f, 0.5f));
        }
    }

    bool HasChanged()
    {
        if (SimulationManager.Instance?.scenes == null) return false;

        int sceneCount = SimulationManager.Instance.scenes.Length;
        // Counts are summed over all scenes, with a missing array counting 0. An edit that removes
        // and adds equal numbers between two frames goes unnoticed.
        int hotspotCount = SimulationManager.Instance.scenes.Sum(s => s.hotspots?.Length ?? 0);
        int contentCount = SimulationManager.Instance.scenes.Sum(s => s.content?.Length ?? 0);
        int sceneIdx = currentSceneIndexTracker != null ? currentSceneIndexTracker.sceneIndex : 0;

        return sceneCount != previousSceneCount || hotspotCount != previousHotspotCount
            || contentCount != previousContentCount || sceneIdx != previousSceneIndex;
    }

    void CacheData()
    {
        if (SimulationManager.Instance?.scenes == null) return;
        // This must measure exactly as HasChanged does, or every frame would report a change and
        // rebuild.
        previousSceneCount = SimulationManager.Instance.scenes.Length;
        previousHotspotCount = SimulationManager.Instance.scenes.Sum(s => s.hotspots?.Length ?? 0);
        previousContentCount = SimulationManager.Instance.scenes.Sum(s => s.content?.Length ?? 0);
        previousSceneIndex = currentSceneIndexTracker != null ? currentSceneIndexTracker.sceneIndex : 0;
    }
}
