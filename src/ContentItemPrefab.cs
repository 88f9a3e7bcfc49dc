/*
 * Drives one content entry in a list. Initialize stores the rename, delete and replace callbacks,
 * shows the title, picks a thumbnail, and wires the buttons, the title input's submit event and
 * any RightClickDetector child to those actions. Renaming swaps the title label for the input
 * field, and submitting swaps them back. OnDestroy removes the button and submit listeners that
 * Initialize added.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ContentItemPrefab : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TMP_InputField titleInput;

    [SerializeField] private Image thumbnailImage;
    [SerializeField] private Button renameButton;
    [SerializeField] private Button deleteButton;
    [SerializeField] private Button replaceButton;
    [SerializeField] private Sprite quizSprite;
    [SerializeField] private Sprite audioSprite;

    private System.Action<string> onRename;
    private System.Action onDelete;
    private System.Action onReplace;

    public void Initialize(string title, Sprite thumbnail, string contentType, System.Action<string> onRename, System.Action onDelete, System.Action onReplace)
    {
        this.onRename = onRename;
        this.onDelete = onDelete;
        this.onReplace = onReplace;

        if (titleText != null)
            titleText.text = title;
        if (titleInput != null)
        {
            titleInput.text = title;
            // The input stays hidden until StartRename, so the label is what shows at first.
            titleInput.gameObject.SetActive(false); // Hide input initially
        }

        SetThumbnail(thumbnail, contentType);

        // Setup button listeners
        if (renameButton != null)
            renameButton.onClick.AddListener(StartRename);
        
        if (deleteButton != null)
            deleteButton.onClick.AddListener(HandleDelete);

        if (replaceButton != null)
            replaceButton.onClick.AddListener(HandleReplace);

        // Setup input field listener
        if (titleInput != null)
            titleInput.onSubmit.AddListener(FinishRename);

        // Setup right-click detector on prefab root
        RightClickDetector rightClickDetector = GetComponentInChildren<RightClickDetector>();
        if (rightClickDetector != null)
        {
            rightClickDetector.OnDelete = onDelete;
            rightClickDetector.OnRename = StartRename;
            rightClickDetector.OnReplace = onReplace;
        }
    }

    /// <summary>
    /// With no sprite, "Audio" and "Quiz" get their built-in shapes. Any other type gets no sprite
    /// and a fully transparent colour, so an empty Image is not drawn as a white box.
    /// </summary>
    private void SetThumbnail(Sprite thumbnail, string contentType)
    {
        if (thumbnailImage == null)
            return;

        if (thumbnail != null)
        {
            thumbnailImage.sprite = thumbnail;
            thumbnailImage.color = Color.white;
            FitThumbnail(thumbnail);
        }
        else
        {
            // Use simple shapes for quiz and audio, none for video
            thumbnailImage.sprite = contentType == "Audio" ? audioSprite : contentType == "Quiz" ? quizSprite : null;
            thumbnailImage.color = thumbnailImage.sprite != null ? Color.white : new Color(1, 1, 1, 0);
        }
    }

    /// <summary>
    /// Keeps the aspect ratio inside the parent. For example, a 200x100 container and a 400x100
    /// texture give aspect 4. The width of 400 is too wide, so the image becomes 200x50. The aspect
    /// is taken from the whole texture, not from the sprite's rect.
    /// </summary>
    private void FitThumbnail(Sprite sprite)
    {
        RectTransform container = thumbnailImage.transform.parent.GetComponent<RectTransform>();
        RectTransform imageRect = thumbnailImage.GetComponent<RectTransform>();

        if (container == null || imageRect == null)
            return;

        float containerWidth = container.rect.width;
        float containerHeight = container.rect.height;

        // Calculate aspect ratio and fit within container
        float imageAspect = (float)sprite.texture.width / sprite.texture.height;

        float newWidth = containerHeight * imageAspect;
        float newHeight = containerHeight;

        // If width exceeds container, scale down based on width
        if (newWidth > containerWidth)
        {
            newWidth = containerWidth;
            newHeight = containerWidth / imageAspect;
        }

        imageRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newWidth);
        imageRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newHeight);
    }
    /// <summary>
    /// ActivateInputField gives the field keyboard focus, so the user can type at once.
    /// </summary>
    private void StartRename()
    {
        if (titleText == null || titleInput == null)
            return;

        titleText.gameObject.SetActive(false);
        titleInput.gameObject.SetActive(true);
        titleInput.ActivateInputField();
        titleInput.Select();
    }

    /// <summary>
    /// The callback gets the submitted text before the label is updated from the input field.
    /// </summary>
    private void FinishRename(string newName)
    {
        if (titleText == null || titleInput == null)
            return;

        titleInput.gameObject.SetActive(false);
        titleText.gameObject.SetActive(true);

        // Trigger rename callback
        onRename?.Invoke(newName);

        // Update displayed title
        titleText.text = titleInput.text;
    }

    private void HandleDelete()
    {
        onDelete?.Invoke();
    }

    private void HandleReplace()
    {
        onReplace?.Invoke();
    }

    void OnDestroy()
    {
        renameButton?.onClick.RemoveListener(StartRename);
        deleteButton?.onClick.RemoveListener(HandleDelete);
        replaceButton?.onClick.RemoveListener(HandleReplace);
        titleInput?.onSubmit.RemoveListener(FinishRename);
    }
}
