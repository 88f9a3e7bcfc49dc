/*
 * Shows one simulation in a list: either one installed locally or one that only the server offers.
 * Initialize sets up the local case with a delete button, plus an update button when the server's
 * integer version is higher. InitializeServerOnly shows the download overlay instead. Clicking
 * update or download hands this item to GetSimulation, which reports back through UpdateProgress
 * and OnDownloadComplete. Deleting removes the simulation's folder and then asks for the list to
 * be rebuilt. Thumbnail sprites this item creates are destroyed with it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;

public class SimulationPrefab : MonoBehaviour
{
    [Header("Item Content")]
    [SerializeField] private Image thumbnailImage;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private Button updateButton;
    [SerializeField] private Button deleteButton;

    [Header("Download Content")]
    [SerializeField] private GameObject downloadBG;
    [SerializeField] private Image downloadIcon;

    [Header("Loading Content")]
    [SerializeField] private GameObject loadingParent;
    [SerializeField] private Image loadingBar;
    [SerializeField] private Image loadingProgress;
    [SerializeField] private TextMeshProUGUI loadingPercentageText;

    private SimulationData localData;
    private ServerSimulation serverData;
    private GetSimulation getSimulation;
    /// <summary>
    /// True for an item built by InitializeServerOnly; it decides whether TriggerDownload acts and
    /// which controls a failed download restores.
    /// </summary>
    private bool isServerOnly;
    /// <summary>
    /// Folder removed, with everything in it, by the delete button.
    /// </summary>
    private string localFolderPath;
    /// <summary>
    /// When set, called after a delete in place of GetSimulation.RefreshSimulations.
    /// </summary>
    private Action onDeleteRefresh;
    /// <summary>
    /// The thumbnail sprite this item made; it and its texture are destroyed with the item.
    /// </summary>
    private Sprite loadedThumbnail;

    public void Initialize(SimulationData local, string thumbnailPath, string folderPath,
                          ServerSimulation server, GetSimulation manager, Action onDelete = null)
    {
        localData = local;
        serverData = server;
        getSimulation = manager;
        isServerOnly = false;
        localFolderPath = folderPath;
        onDeleteRefresh = onDelete;

        if (titleText != null) titleText.text = local.name;

        // An empty path leaves the thumbnail image as set in the prefab.
        if (!string.IsNullOrEmpty(thumbnailPath))
        {
            LoadThumbnail(thumbnailPath);
        }

        if (downloadIcon != null) downloadIcon.gameObject.SetActive(false);
        if (deleteButton != null)
        {
            deleteButton.gameObject.SetActive(true);
            deleteButton.onClick.AddListener(OnDeleteClicked);
        }

        CheckUpdateAvailability();
        if (updateButton != null) updateButton.onClick.AddListener(OnUpdateClicked);
    }

    public void InitializeServerOnly(ServerSimulation server, GetSimulation manager)
    {
        serverData = server;
        getSimulation = manager;
        isServerOnly = true;

        if (titleText != null) titleText.text = server.metadata.name;

        // The server thumbnail is a base64 string, decoded by LoadBase64Thumbnail.
        if (!string.IsNullOrEmpty(server.thumbnail))
        {
            LoadBase64Thumbnail(server.thumbnail);
        }

        if (downloadIcon != null) downloadIcon.gameObject.SetActive(true);
        if (updateButton != null) updateButton.gameObject.SetActive(false);
        if (deleteButton != null) deleteButton.gameObject.SetActive(false);
        if (downloadBG != null) downloadBG.SetActive(true);
        if (loadingParent != null) loadingParent.SetActive(false);
    }

    public void TriggerDownload()
    {
        // Items with a local copy ignore this; they change through the update button instead.
        if (!isServerOnly) return;
        OnDownloadClicked();
    }

    private void CheckUpdateAvailability()
    {
        bool updateAvailable = false;

        // Versions are compared only when the server knows this simulation and the local copy has
        // a key.
        if (serverData != null && !string.IsNullOrEmpty(localData.key))
        {
            // Versions are whole numbers, and text that does not parse counts as 0. Example: local
            // "3" and server "4" show the button; a server "4.1" parses as 0 and shows none.
            int localVersion = int.TryParse(localData.version, out int lv) ? lv : 0;
            int serverVersion = int.TryParse(serverData.metadata.version, out int sv) ? sv : 0;
            updateAvailable = serverVersion > localVersion;
        }

        if (updateButton != null)
        {
            updateButton.gameObject.SetActive(updateAvailable);
        }

        if (downloadBG != null) downloadBG.SetActive(false);
        if (loadingParent != null) loadingParent.SetActive(false);
    }

    private void OnUpdateClicked()
    {
        if (updateButton != null) updateButton.gameObject.SetActive(false);
        if (loadingParent != null) loadingParent.SetActive(true);
        // The manager gets this item so it can drive the progress bar and report the result.
        getSimulation.DownloadUpdate(localData, serverData, this);
    }

    private void OnDownloadClicked()
    {
        if (downloadBG != null) downloadBG.SetActive(false);
        if (downloadIcon != null) downloadIcon.gameObject.SetActive(false);
        if (loadingParent != null) loadingParent.SetActive(true);
        getSimulation.DownloadNew(serverData, this);
    }

    private void OnDeleteClicked()
    {
        try
        {
            if (Directory.Exists(localFolderPath))
            {
                // The delete is recursive, taking files and subfolders.
                Directory.Delete(localFolderPath, true);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to delete simulation: {ex.Message}");
            // On failure the error is logged and no refresh happens, so the item stays listed.
            return;
        }

        if (onDeleteRefresh != null)
            onDeleteRefresh();
        else if (getSimulation != null)
            getSimulation.RefreshSimulations();
    }

    public void UpdateProgress(float progress, string message = null)
    {
        // progress runs from 0 to 1 and sets the bar's fill directly.
        if (loadingProgress != null) loadingProgress.fillAmount = progress;
        if (loadingPercentageText != null)
        {
            // The percentage is truncated, not rounded: 0.456 shows 45%.
            int percent = (int)(progress * 100);
            if (message != null)
                loadingPercentageText.text = $"{message} {percent}%";
            else
                loadingPercentageText.text = $"Downloading... {percent}%";
        }
    }

    public void OnDownloadComplete(bool success)
    {
        // On success only the loading bar is hidden; controls come back just on failure, so the
        // same action can be tried again.
        if (loadingParent != null) loadingParent.SetActive(false);

        if (!success)
        {
            if (isServerOnly)
            {
                if (downloadBG != null) downloadBG.SetActive(true);
                if (downloadIcon != null) downloadIcon.gameObject.SetActive(true);
            }
            else if (updateButton != null)
            {
                updateButton.gameObject.SetActive(true);
            }
        }
    }

    private void LoadThumbnail(string path)
    {
        if (thumbnailImage == null) return;
        // LoadImage replaces the 2x2 starting size with the image's own size; if it returns false,
        // no sprite is made.
        Texture2D texture = new Texture2D(2, 2);
        if (texture.LoadImage(File.ReadAllBytes(path)))
        {
            thumbnailImage.sprite = loadedThumbnail = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);
        }
    }

    private void LoadBase64Thumbnail(string base64Data)
    {
        if (thumbnailImage == null) return;
        try
        {
            // Expects a data URI such as "data:image/png;base64,..." and decodes the part after
            // the first comma; a string with no comma, or bad base64, throws and is logged below.
            byte[] bytes = Convert.FromBase64String(base64Data.Split(',')[1]);
            Texture2D texture = new Texture2D(2, 2);
            if (texture.LoadImage(bytes))
            {
                thumbnailImage.sprite = loadedThumbnail = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to load thumbnail: {e.Message}");
        }
    }

    public void SetThumbnail(Sprite sprite)
    {
        // A sprite set here belongs to the caller: it is not stored in loadedThumbnail, so it is
        // not destroyed with this item. A null sprite keeps the current one.
        if (thumbnailImage != null && sprite != null) thumbnailImage.sprite = sprite;
    }

    public void OnDownloadStarted()
    {
        // Shows the same loading state as a clicked download, without starting a download itself.
        if (downloadBG != null) downloadBG.SetActive(false);
        if (downloadIcon != null) downloadIcon.gameObject.SetActive(false);
        if (loadingParent != null) loadingParent.SetActive(true);
    }

    private void OnDestroy()
    {
        if (updateButton != null) updateButton.onClick.RemoveListener(OnUpdateClicked);
        if (deleteButton != null) deleteButton.onClick.RemoveListener(OnDeleteClicked);
        if (loadedThumbnail != null)
        {
            // The texture is destroyed as well, because destroying a sprite does not free the
            // texture it was made from.
            Destroy(loadedThumbnail.texture);
            Destroy(loadedThumbnail);
        }
    }
}
