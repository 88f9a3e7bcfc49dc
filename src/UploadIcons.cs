/*
 * Lets the user pick PNG files with the native file dialog and copies them into the icons folder
 * of the open simulation. Nothing happens without a simulation folder. Each icon that copies is
 * dropped from IconsManager's cache, and then the simulation's icons are reloaded.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using SFB;

public class UploadIcons : MonoBehaviour
{
    [SerializeField] private Button importButton;

    void Start()
    {
        importButton?.onClick.AddListener(OnImportClicked);
    }

    void OnImportClicked()
    {
        // Checked before the dialog opens, so no dialog appears without a simulation folder.
        if (SimulationManager.Instance == null || 
            string.IsNullOrEmpty(SimulationManager.Instance.folderPath))
        {
            return;
        }

        var extensions = new[] {
            new ExtensionFilter("Image Files", "png"),
            new ExtensionFilter("All Files", "*")
        };

        string[] paths = StandaloneFileBrowser.OpenFilePanel("Select Icons", "", extensions, true);

        if (paths == null || paths.Length == 0) return;

        string simFolder = SimulationManager.Instance.folderPath;
        string iconsDir = Path.Combine(simFolder, "icons");

        if (!Directory.Exists(iconsDir))
        {
            Directory.CreateDirectory(iconsDir);
        }

        foreach (string sourcePath in paths)
        {
            if (string.IsNullOrEmpty(sourcePath)) continue;
            // The "All Files" filter lets any file be chosen, but only .png files, in any letter
            // case, are copied.
            if (Path.GetExtension(sourcePath).ToLowerInvariant() != ".png") continue;

            string fileName = Path.GetFileName(sourcePath);
            string destPath = Path.Combine(iconsDir, fileName);

            // Same-named files overwrite existing icons, and their cached images are dropped. A file
            // that cannot be copied, such as one already in the folder or a locked one, is skipped.
            try
            {
                File.Copy(sourcePath, destPath, true);
                IconsManager.Instance?.ForgetIcon(simFolder, fileName);
            }
            catch (IOException e)
            {
                Debug.LogWarning($"Icon {fileName} not copied: {e.Message}");
            }
        }

        // Reloaded once after the loop, even when every file was skipped.
        IconsManager.Instance?.LoadForSimulation(simFolder);
    }

    void OnDestroy()
    {
        importButton?.onClick.RemoveListener(OnImportClicked);
    }
}
