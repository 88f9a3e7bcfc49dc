/*
 * Imports a user-picked file into the current scene of a 360 project. A button opens a native file
 * dialog, and the chosen file is copied into the scene's folder under a name unique within that
 * scene. A content entry is then appended to the shared scene data, placed along the camera's
 * current forward direction so it appears where the user is looking. After appending, the project
 * data is saved and the 360 view is asked to reload. If no scene has been uploaded yet, a timed
 * notification is shown instead.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Import360Content : MonoBehaviour
{
    [SerializeField]
    private Button importButton;

    [SerializeField]
    private CurrentSceneIndex currentSceneIndex;

    [SerializeField]
    private GameObject notificationPanel;

    [SerializeField]
    private Transform mainCamera;

    private void Start()
    {
        if (importButton != null)
        {
            importButton.onClick.AddListener(OpenFileDialog);
        }
        
        // The panel starts hidden; ShowNotificationCoroutine makes it visible only while a message
        // is displayed.
        if (notificationPanel != null)
        {
            notificationPanel.SetActive(false);
        }
    }

    private void OpenFileDialog()
    {
        // A sceneIndex of 0 means no scene exists yet, so there is no folder or scenes entry to
        // add content to.
        if (currentSceneIndex.sceneIndex == 0)
        {
            ShowNotification("You need to upload the first scene before doing this");
            return;
        }
        var extensions = new[] {
            new SFB.ExtensionFilter("All Supported", "png", "jpg", "jpeg", "mp3", "wav", "ogg", "glb"),
            new SFB.ExtensionFilter("Image Files", "png", "jpg", "jpeg"),
            new SFB.ExtensionFilter("Audio Files", "mp3", "wav", "ogg"),
            new SFB.ExtensionFilter("3D Models", "glb"),
            new SFB.ExtensionFilter("All Files", "*") 
        };

        // Multiselect is off, so only the first path is used; the length and empty checks below
        // cover a dialog closed without a choice.
        string[] paths = SFB.StandaloneFileBrowser.OpenFilePanel("Select Media", "", extensions, false);

        if (paths.Length > 0 && !string.IsNullOrEmpty(paths[0]))
        {
            string selectedPath = paths[0];
            string selectedFileName = Path.GetFileName(selectedPath);

            UploadAndAddContent(selectedPath, selectedFileName);
        }
    }

    private float[] GetCameraDirectionOnSphere()
    {
        if (mainCamera == null)
        {
            return new float[] { 1f, 0f, 0f };
        }
        
        // Normalizing gives a unit vector, a point on the unit sphere around the viewer, stored as
        // x, y, z. Without a camera, the content is placed along +X.
        Vector3 direction = mainCamera.forward.normalized;
        
        return new float[] { direction.x, direction.y, direction.z };
    }
    
    
    private string GetContentType(string filePath)
    {
        // The extension is lowercased so .MP3 and .mp3 match. Anything that is not audio or .glb
        // becomes Media, including images and files picked through the All Files filter.
        string ext = Path.GetExtension(filePath).ToLower();
        if (ext == ".mp3" || ext == ".wav" || ext == ".ogg") return "Audio";
        if (ext == ".glb") return "Model";
        return "Media";
    }

    private void UploadAndAddContent(string sourcePath, string fileName)
    {
        
        // sceneIndex is 1-based. For sceneIndex 2, files go to folder scene_2 while the data lives
        // in scenes[1].
        string scenePath = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{currentSceneIndex.sceneIndex}");
        if (!Directory.Exists(scenePath)) Directory.CreateDirectory(scenePath);

        int sceneIdx = currentSceneIndex.sceneIndex - 1;
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        fileName = GetUniqueContentName(baseName, extension, sceneIdx);

        string destPath = Path.Combine(scenePath, fileName);
        File.Copy(sourcePath, destPath, true);

        ContentData newContent = new ContentData {
            name = fileName,
            type = GetContentType(sourcePath),
            description = "",
            location = GetCameraDirectionOnSphere(),
            rotations = new float[] { 0, 0, 0 },
            scale = 1f
        };

        // Arrays are fixed-size, so the current content is copied to a list, extended and written
        // back as a new array. Null content is treated as empty.
        var list = new System.Collections.Generic.List<ContentData>(SimulationManager.Instance.scenes[sceneIdx].content ?? new ContentData[0]);
        list.Add(newContent);
        SimulationManager.Instance.scenes[sceneIdx].content = list.ToArray();

        // Saving and reloading come after the array is replaced, so both see the new entry.
        SimulationManager.Instance.SaveToJson();
        
        if (LoadMedia360.Instance != null)
        {
            LoadMedia360.Instance.ReloadContent();
        }
    }

    private string GetUniqueContentName(string baseName, string extension, int sceneIdx)
    {
        var scene = SimulationManager.Instance.scenes[sceneIdx];
        var existingNames = new System.Collections.Generic.HashSet<string>();
        existingNames.Add(scene.sceneName); // 이미 씬에서 쓰는 이름은 피함
        // Names are compared without extensions, so importing photo.png when photo.mp3 exists
        // still counts as a clash.
        if (scene.content != null) foreach (var c in scene.content) existingNames.Add(Path.GetFileNameWithoutExtension(c.name));

        string newName = baseName;
        int count = 2;
        // Suffixes start at 2. If photo and photo_2 are taken, the loop tries photo_2, then
        // photo_3, and returns photo_3 plus the extension.
        while (existingNames.Contains(newName))
        {
            newName = $"{baseName}_{count}";
            count++;
        }
        return newName + extension;
    }

    private void SaveToJson()
    {
        var data = new SimulationData {
            contentName = SimulationManager.Instance.contentName,
            thumbnail = SimulationManager.Instance.thumbnail,
            name = SimulationManager.Instance.simulationName,
            subject = SimulationManager.Instance.subject,
            year = SimulationManager.Instance.year,
            scenes = SimulationManager.Instance.scenes
        };
        string json = JsonUtility.ToJson(data, true);
        File.WriteAllText(Path.Combine(SimulationManager.Instance.folderPath, "info.json"), json);
    }

    // notification 표시 메서드
    private void ShowNotification(string message)
    {
        if (notificationPanel != null)
        {
            // 텍스트 컴포넌트를 찾아서 메시지 설정
            TextMeshProUGUI notificationText = notificationPanel.transform.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>();
            if (notificationText != null)
            {
                // 기존 코루틴이 실행 중이면 중지
                StopAllCoroutines();
                
                // 새 알림 표시 코루틴 시작
                StartCoroutine(ShowNotificationCoroutine(message, notificationText));
            }
        }
    }
    
    private System.Collections.IEnumerator ShowNotificationCoroutine(string message, TextMeshProUGUI notificationText)
    {
        notificationText.text = message;
        notificationPanel.SetActive(true);
        
        // CanvasGroup을 사용하여 페이드 효과 적용
        CanvasGroup canvasGroup = notificationPanel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = notificationPanel.AddComponent<CanvasGroup>();
        }
        
        // Alpha is reset here because an earlier fade leaves it at or near 0.
        canvasGroup.alpha = 1f;
        
        yield return new WaitForSeconds(3f); // 3초 동안 표시
        
        // 페이드 아웃 효과 (0.5초)
        float fadeTime = 0.5f;
        float elapsed = 0f;
        while (elapsed < fadeTime)
        {
            // elapsed can pass fadeTime on the last frame; Mathf.Lerp clamps its t to 0..1, so
            // alpha ends at 0 before the panel is hidden.
            elapsed += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeTime);
            yield return null;
        }
        
        notificationPanel.SetActive(false);
    }
}
