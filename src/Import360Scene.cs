/*
 * Lets the user pick a 360 image or MP4 video from disk, copies it into a new numbered scene
 * folder under SimulationManager's folderPath, and appends a SceneData for it to the scene list.
 * Start wires the button to OpenFileDialog, which filters by extension and passes the chosen file
 * to UploadAndAddScene. That method links the new scene and every existing scene with hotspots in
 * both directions, saves to JSON, closes the import menu and switches currentSceneIndex to the new
 * scene. ShowNotification reports the outcome.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.Collections.Generic;
using SFB;

/// <summary>
/// Handles importing media files (images and videos) for 360 viewing.
/// Videos must be in H.264 MP4 format for Unity compatibility.
/// </summary>
public class Import360Scene : MonoBehaviour
{
    [SerializeField] private Button importButton;
    [SerializeField] private CurrentSceneIndex currentSceneIndex;
    [SerializeField] private GameObject notificationPanel;
    [SerializeField] private TextMeshProUGUI notificationText;
    /// <summary>
    /// Direction source for newly created hotspots; when left unassigned, GetCameraDirection falls
    /// back to +X.
    /// </summary>
    [SerializeField] private Transform mainCamera;

    void Start()
    {
        if (importButton != null)
        {
            importButton.onClick.AddListener(OpenFileDialog);
        }

        if (notificationPanel != null)
        {
            // The panel starts hidden; ShowNotification brings it up for each message.
            notificationPanel.SetActive(false);
        }
    }

    void OpenFileDialog()
    {
        var extensions = new[]
        {
            new ExtensionFilter("360 Media Files", "png", "jpg", "jpeg", "mp4"),
            new ExtensionFilter("Image Files", "png", "jpg", "jpeg"),
            new ExtensionFilter("Video Files (H.264)", "mp4"),
            new ExtensionFilter("All Files", "*"),
        };

        // Single selection (last argument false), so only the first path is ever used; an empty
        // result or an empty first entry is treated as a cancel below.
        string[] paths = StandaloneFileBrowser.OpenFilePanel("Select 360 Scene Media", "", extensions, false);

        if (paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
        {
            return;
        }

        string sourcePath = paths[0];
        string fileName = Path.GetFileName(sourcePath);
        // Lower-cased so that, for example, ".MOV" matches the rejected list below; any other
        // extension, including ones let through by the All Files filter, goes on to import.
        string extension = Path.GetExtension(sourcePath).ToLower();

        // Warn about non-MP4 video formats
        if (extension == ".webm" || extension == ".mov" || extension == ".avi" || extension == ".mkv")
        {
            ShowNotification($"Unsupported format: {extension}. Please use MP4 (H.264) for videos.");
            return;
        }

        UploadAndAddScene(sourcePath, fileName);
    }

    void UploadAndAddScene(string sourcePath, string fileName)
    {
        // Scene numbers in currentSceneIndex are 1-based, so with 3 existing scenes the new one is
        // number 4, stored in folder scene_4 and at array position 3.
        int newSceneIndex = SimulationManager.Instance.scenes.Length + 1;
        string sceneFolderName = $"scene_{newSceneIndex}";
        string destFolderPath = Path.Combine(SimulationManager.Instance.folderPath, sceneFolderName);

        if (!Directory.Exists(destFolderPath))
        {
            Directory.CreateDirectory(destFolderPath);
        }

        string destPath = Path.Combine(destFolderPath, fileName);
        // A file of the same name already in that folder is overwritten.
        File.Copy(sourcePath, destPath, true);

        float[] worldDirection = GetCameraDirection();

        // Build hotspots
        List<HotspotData> newSceneHotspots = new List<HotspotData>();
        // Gives the new scene one hotspot per existing scene, named after it and targeting its
        // 0-based position, all placed at the camera's current direction.
        for (int i = 0; i < SimulationManager.Instance.scenes.Length; i++)
        {
            newSceneHotspots.Add(new HotspotData
            {
                name = SimulationManager.Instance.scenes[i].sceneName,
                targetSceneIndex = i,
                location = worldDirection,
                rotations = new float[] { 0, 0, 0 },
                scale = 1.0f
            });
        }

        SceneData newScene = new SceneData
        {
            sceneName = Path.GetFileNameWithoutExtension(fileName),
            skybox = fileName,
            hotspots = newSceneHotspots.ToArray(),
            content = new ContentData[] { }
        };

        List<SceneData> updatedScenes = new List<SceneData>(SimulationManager.Instance.scenes);
        updatedScenes.Add(newScene);

        HotspotData newHotspot = new HotspotData
        {
            name = newScene.sceneName,
            targetSceneIndex = newSceneIndex - 1,
            location = worldDirection,
            rotations = new float[] { 0, 0, 0 },
            scale = 1.0f
        };

        // Count - 1 skips the scene just added, so only the older scenes get a hotspot back to the
        // new one; with 3 old scenes, scenes 0 to 2 each gain a hotspot whose targetSceneIndex is
        // 3.
        for (int i = 0; i < updatedScenes.Count - 1; i++)
        {
            List<HotspotData> updatedHotspots = new List<HotspotData>(updatedScenes[i].hotspots);
            updatedHotspots.Add(newHotspot);
            updatedScenes[i].hotspots = updatedHotspots.ToArray();
        }

        // The array is replaced only after every hotspot list is rebuilt, then persisted.
        SimulationManager.Instance.scenes = updatedScenes.ToArray();
        SimulationManager.Instance.SaveToJson();

        ImportManager.Instance?.CloseImportMenu();

        // Switches the view to the new scene by its 1-based number.
        currentSceneIndex.sceneIndex = newSceneIndex;

        ShowNotification($"Imported 360 {(IsVideoFile(fileName) ? "video" : "image")}: {fileName}");
    }

    float[] GetCameraDirection()
    {
        if (mainCamera == null)
        {
            return new float[] { 1f, 0f, 0f };
        }

        Vector3 dir = mainCamera.forward.normalized;
        // Returned as a plain float triple, the same shape LoadHotspot360 reads back as a
        // direction.
        return new float[] { dir.x, dir.y, dir.z };
    }

    bool IsVideoFile(string fileName)
    {
        string ext = Path.GetExtension(fileName).ToLower();
        // Only .mp4 counts as video; every other extension is reported as an image.
        return ext == ".mp4";
    }

    void ShowNotification(string message)
    {
        if (notificationPanel != null && notificationText != null)
        {
            // Stops any notification still running, and any other coroutine on this component, so
            // a new message restarts the display instead of overlapping it.
            StopAllCoroutines();
            StartCoroutine(NotificationHelper.Show(notificationPanel, notificationText, message, 3f, 0.5f));
        }
    }

    void OnDestroy()
    {
        if (importButton != null)
        {
            importButton.onClick.RemoveListener(OpenFileDialog);
        }
    }
}
