/*
 * Drives one row in a list of scenes: title, thumbnail, hotspot icon and buttons for select,
 * rename, replace, delete and hotspot toggle. Initialize stores the caller's callbacks and wires
 * the buttons to small handlers that forward to them. The same callbacks go to a
 * RightClickDetector found among the children, for its context menu. Renaming swaps the title
 * label for an input field until the text is submitted. Listeners added in Initialize are removed
 * again in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SceneItemPrefab : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TMP_InputField titleInput;
    [SerializeField] private Image thumbnailImage;
    [SerializeField] private Button itemButton;
    [SerializeField] private Button renameButton;
    [SerializeField] private Button replaceButton;
    [SerializeField] private Button deleteButton;
    [SerializeField] private Button hotspotButton;
    [SerializeField] private Image hotspotIcon;
    [SerializeField] private Sprite linkedSprite;
    [SerializeField] private Sprite unlinkedSprite;

    private Action<string> onRename;
    private Action onReplace;
    private Action onDelete;
    private Action onSelect;
    private Action onHotspotToggle;

    private static readonly Color LinkedColor = Color.white;
    /// <summary>
    /// Unlinked hotspots draw at half opacity.
    /// </summary>
    private static readonly Color UnlinkedColor = new Color(1, 1, 1, 0.5f);

    public void Initialize(string title, Sprite thumbnail, int sceneIndex, int currentSceneIndex,
                          Action onSelect, Action<string> onRename, Action onReplace, Action onDelete,
                          bool canDelete, bool hasHotspot, Action onHotspotToggle)
    {
        this.onSelect = onSelect;
        this.onRename = onRename;
        this.onReplace = onReplace;
        this.onDelete = onDelete;
        this.onHotspotToggle = onHotspotToggle;

        if (titleText != null) titleText.text = title;
        if (titleInput != null)
        {
            titleInput.text = title;
            // The input field stays hidden until a rename starts.
            titleInput.gameObject.SetActive(false);
        }

        SetThumbnail(thumbnail);

        // When deletion is not allowed the button stays visible and is only made non-interactable.
        if (deleteButton != null) deleteButton.interactable = canDelete;

        bool isCurrentScene = sceneIndex == currentSceneIndex;
        // The row for the current scene gets no hotspot button, and its icon is left as it was.
        hotspotButton?.gameObject.SetActive(!isCurrentScene);
        if (!isCurrentScene)
            SetHotspotVisual(hasHotspot);

        itemButton?.onClick.AddListener(HandleSelect);
        renameButton?.onClick.AddListener(StartRename);
        replaceButton?.onClick.AddListener(HandleReplace);
        deleteButton?.onClick.AddListener(HandleDelete);
        hotspotButton?.onClick.AddListener(HandleHotspotToggle);
        titleInput?.onSubmit.AddListener(FinishRename);
        RightClickDetector rightClickDetector = GetComponentInChildren<RightClickDetector>();
        if (rightClickDetector != null)
        {
            // The menu's delete follows canDelete, as the delete button does.
            rightClickDetector.OnDelete = canDelete ? onDelete : null;
            // Rename from the menu goes through StartRename, so it opens the same inline field;
            // the other entries call the callbacks directly.
            rightClickDetector.OnRename = StartRename;
            rightClickDetector.OnReplace = onReplace;
            rightClickDetector.OnUnlink = onHotspotToggle;
        }
    }

    public void SetThumbnail(Sprite thumbnail)
    {
        if (thumbnailImage == null) return;
        thumbnailImage.sprite = thumbnail;
        // Without a sprite the image stays as a faint white placeholder at 0.2 alpha.
        thumbnailImage.color = thumbnail != null ? Color.white : new Color(1, 1, 1, 0.2f);
    }

    public void SetHotspotVisual(bool connected)
    {
        if (hotspotIcon == null) return;
        hotspotIcon.sprite = connected ? linkedSprite : unlinkedSprite;
        hotspotIcon.color = connected ? LinkedColor : UnlinkedColor;
    }

    private void HandleSelect() => onSelect?.Invoke();
    private void HandleReplace() => onReplace?.Invoke();
    private void HandleDelete() => onDelete?.Invoke();
    private void HandleHotspotToggle() => onHotspotToggle?.Invoke();

    private void StartRename()
    {
        // Renaming does nothing unless both the label and the field are assigned.
        if (titleText == null || titleInput == null) return;
        titleText.gameObject.SetActive(false);
        titleInput.gameObject.SetActive(true);
        // Activating and selecting the field puts the caret in it, so typing starts at once.
        titleInput.ActivateInputField();
        titleInput.Select();
    }

    private void FinishRename(string newName)
    {
        if (titleText == null || titleInput == null) return;
        titleInput.gameObject.SetActive(false);
        titleText.gameObject.SetActive(true);
        // The callback runs before the label changes; the label then shows the field's text as
        // submitted.
        onRename?.Invoke(newName);
        titleText.text = titleInput.text;
    }

    private void OnDestroy()
    {
        // Removes exactly the handlers added in Initialize; the callbacks given to the right-click
        // detector are left in place.
        itemButton?.onClick.RemoveListener(HandleSelect);
        renameButton?.onClick.RemoveListener(StartRename);
        replaceButton?.onClick.RemoveListener(HandleReplace);
        deleteButton?.onClick.RemoveListener(HandleDelete);
        hotspotButton?.onClick.RemoveListener(HandleHotspotToggle);
        titleInput?.onSubmit.RemoveListener(FinishRename);
    }
}
