/*
 * Turns the new-simulation form into a folder under Content in the app's persistent data path,
 * then opens scene 2. One click builds the folder, copies icons and any chosen thumbnail into it,
 * writes the form's values to info.json, and mirrors the same values into SimulationManager for
 * the next scene. When no thumbnail was chosen, it asks ScreenshotManager for one. The form is
 * cleared before the fade so it starts empty next time.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;
using TMPro;

public class CreateSimulation : MonoBehaviour
{
    [SerializeField]
    private Button createButton;

    [SerializeField]
    private NewSimulationForm simulationForm;

    /// <summary>
    /// Seconds the fade runs; TransitionToScene also waits exactly this long before the scene load
    /// starts.
    /// </summary>
    [SerializeField]
    private float fadeDuration = 0.5f;

    void Start()
    {
        // The button may be unassigned; then nothing on this component starts a creation.
        if (createButton != null)
        {
            createButton.onClick.AddListener(OnCreateButtonClicked);
        }
    }

    void OnCreateButtonClicked()
    {
        // Clicks pass through the fade, so the button is off until the scene changes; a second
        // click would create another simulation from the cleared form and open that one.
        createButton.interactable = false;
        CreateNewSimulation();
    }

    void CreateNewSimulation()
    {
        // The Exists check only skips the call when Content is already there, since
        // CreateDirectory also builds any missing parent folders.
        string contentFolder = Path.Combine(Application.persistentDataPath, "Content");
        if (!Directory.Exists(contentFolder))
        {
            Directory.CreateDirectory(contentFolder);
        }

        string simulationName = simulationForm.GetName();
        string timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
        
        // Characters not allowed in a file name, path separators among them, become '_', so the
        // folder stays one level under Content.
        string sanitizedName = string.Join("_", simulationName.Split(Path.GetInvalidFileNameChars()));
        
        // For a name "Cells/Plants", the sanitized part is "Cells_Plants", and the folder is that
        // plus "_" and the yyyyMMdd_HHmmss timestamp. contentName stores this folder name, while
        // name keeps the text as typed.
        string simulationFolderName = $"{sanitizedName}_{timestamp}";
        string simulationPath = Path.Combine(contentFolder, simulationFolderName);
        Directory.CreateDirectory(simulationPath);

        // Copy default icons to the simulation folder
        if (IconsManager.Instance != null)
        {
            // Icons are copied only when an IconsManager exists; otherwise the folder gets none.
            IconsManager.Instance.InitializeIcons(simulationPath);
        }

        // Handle thumbnail
        string thumbnailFileName = "";
        string selectedThumbnail = NewSimulationForm.SelectedThumbnailPath;
        if (!string.IsNullOrEmpty(selectedThumbnail) && File.Exists(selectedThumbnail))
        {
            // The copy is always named "default" plus the lowercased extension, e.g. "Photo.PNG"
            // becomes "default.png". An existing file of that name is overwritten.
            string extension = Path.GetExtension(selectedThumbnail).ToLower();
            string newFileName = "default" + extension;
            string destPath = Path.Combine(simulationPath, newFileName);
            File.Copy(selectedThumbnail, destPath, true);
            thumbnailFileName = newFileName;
            // The picked path is static on NewSimulationForm, so it is cleared once used; if the
            // file was missing it stays set.
            NewSimulationForm.ClearSelectedThumbnail();
        }

        SimulationData data = new SimulationData
        {
            contentName = simulationFolderName,
            thumbnail = thumbnailFileName,
            name = simulationName,
            subject = simulationForm.GetSubject(),
            year = simulationForm.GetYear(),
            owner = SessionManager.Instance?.OwnerId ?? "",
            topics = simulationForm.GetTopics(),
            scenes = new SceneData[] { } 
        };

        // Written pretty-printed; scenes is an empty array rather than null.
        string jsonString = JsonUtility.ToJson(data, true);
        File.WriteAllText(Path.Combine(simulationPath, "info.json"), jsonString);

        // Update the SimulationManager singleton if it exists
        UpdateSimulationManager(simulationPath, data);

        // Generate thumbnail from screenshot if no thumbnail was selected
        if (string.IsNullOrEmpty(thumbnailFileName))
        {
            // Runs whenever no file was copied, which includes a chosen path that no longer
            // exists.
            ScreenshotManager.RequestScreenshot();
        }

        simulationForm.ClearForm();
        StartCoroutine(TransitionToScene(2));
    }

    private void UpdateSimulationManager(string folderPath, SimulationData data)
    {
        // Without the singleton, the files on disk are the only record of the new simulation.
        if (SimulationManager.Instance == null)
        {
            return;
        }

        // Update the SimulationManager with the new simulation data
        SimulationManager.Instance.folderPath = folderPath;
        SimulationManager.Instance.contentName = data.contentName;
        SimulationManager.Instance.thumbnail = data.thumbnail;
        SimulationManager.Instance.simulationName = data.name;
        SimulationManager.Instance.subject = data.subject;
        SimulationManager.Instance.year = data.year;
        SimulationManager.Instance.key = data.key;
        SimulationManager.Instance.version = data.version;
        SimulationManager.Instance.owner = data.owner;
        SimulationManager.Instance.topics = data.topics;
        SimulationManager.Instance.scenes = data.scenes;

        
    }

    IEnumerator TransitionToScene(int sceneIndex)
    {
        // Waiting fadeDuration lets the screen be covered before the load begins.
        FadeCanvas.Instance.FadeIn(fadeDuration);
        yield return new WaitForSeconds(fadeDuration);


        AsyncOperation loadOperation = SceneManager.LoadSceneAsync(sceneIndex);


        // Polls once per frame until the load reports done.
        while (!loadOperation.isDone)
        {
            yield return null;
        }
    }

    void OnDestroy()
    {
        if (createButton != null)
        {
            createButton.onClick.RemoveListener(OnCreateButtonClicked);
        }
    }
}
