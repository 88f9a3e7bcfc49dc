/*
 * Backs a form for creating a simulation: a name, subject and year dropdowns, topic toggles, and a
 * thumbnail picked through a native file dialog. Getters read the current inputs and return empty
 * text, 0 or no topics when a field is unset. The chosen thumbnail path is static, so
 * SelectedThumbnailPath can still be read after the form is gone, until ClearSelectedThumbnail or
 * ClearForm resets it. A preview sprite is built from the picked file.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SFB;

public class NewSimulationForm : MonoBehaviour
{
    [Header("Input Fields")]
    [SerializeField] private TMP_InputField nameInput;
    [SerializeField] private TMP_Dropdown subjectInput;
    [SerializeField] private TMP_Dropdown yearInput;

    [Header("Topics")]
    [SerializeField] private Toggle[] topicToggles;

    [Header("Thumbnail")]
    [SerializeField] private Button thumbnailButton;
    [SerializeField] private Image thumbnailPreview;
    [SerializeField] private GameObject thumbnailPreviewObject;

    [Header("Actions")]
    [SerializeField] private Button resetButton;

    private static string selectedThumbnailPath;

    public static string SelectedThumbnailPath => selectedThumbnailPath;

    /// <summary>
    /// The preview sprite made by LoadPreview; it and its texture are released when replaced or
    /// cleared.
    /// </summary>
    private Sprite previewSprite;

    /// <summary>
    /// Matched by position to topicToggles: toggle i selects label i, and entries beyond the
    /// shorter array are ignored.
    /// </summary>
    public static readonly string[] TopicLabels =
    {
        "People, Culture & Society",
        "English, Texts & Communication",
        "Geography, Place & Environment",
        "History, Time & Change",
        "Science, Systems & Nature",
        "Ethics, Civics & Futures"
    };

    public static void ClearSelectedThumbnail()
    {
        selectedThumbnailPath = null;
    }

    private void Start()
    {
        thumbnailButton?.onClick.AddListener(OnThumbnailClicked);
        resetButton?.onClick.AddListener(ClearForm);

        if (thumbnailPreviewObject != null)
            thumbnailPreviewObject.SetActive(false);
    }

    private void OnThumbnailClicked()
    {
        var extensions = new[]
        {
            new ExtensionFilter("Image Files", "png", "jpg", "jpeg"),
            new ExtensionFilter("All Files", "*")
        };

        // The final false allows only one file, so only the first path is used.
        string[] paths = StandaloneFileBrowser.OpenFilePanel("Select Thumbnail", "", extensions, false);

        // Cancelling gives no path or an empty one, and the previous selection stays.
        if (paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
            return;

        // The path is stored even if the preview below cannot decode the file.
        selectedThumbnailPath = paths[0];
        LoadPreview(paths[0]);
    }

    private void LoadPreview(string path)
    {
        if (thumbnailPreview == null || thumbnailPreviewObject == null)
            return;

        byte[] data = System.IO.File.ReadAllBytes(path);
        // 2×2 is only an initial size; LoadImage resizes the texture to the decoded image.
        Texture2D texture = new Texture2D(2, 2);

        if (texture.LoadImage(data))
        {
            // The old preview is released only after a successful decode, so an unreadable file
            // leaves it showing.
            ReleasePreview();
            thumbnailPreview.sprite = previewSprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                Vector2.one * 0.5f
            );
            thumbnailPreviewObject.SetActive(true);
        }
        else
        {
            // A failed decode destroys the texture here, since no sprite refers to it.
            Destroy(texture);
        }
    }

    public string GetName()
    {
        return nameInput != null ? nameInput.text : "";
    }

    public string GetSubject()
    {
        // Returns the selected option's text, not its index.
        return subjectInput != null ? subjectInput.options[subjectInput.value].text : "";
    }

    public int GetYear()
    {
        // Option text that is not a whole number, such as "Year 7", gives 0.
        if (yearInput != null && int.TryParse(yearInput.options[yearInput.value].text, out int year))
            return year;

        return 0;
    }

    public string[] GetTopics()
    {
        var selected = new System.Collections.Generic.List<string>();

        if (topicToggles != null)
        {
            for (int i = 0; i < topicToggles.Length && i < TopicLabels.Length; i++)
            {
                if (topicToggles[i] != null && topicToggles[i].isOn)
                    selected.Add(TopicLabels[i]);
            }
        }

        return selected.ToArray();
    }

    public void ClearForm()
    {
        if (nameInput != null) nameInput.text = "";
        // Resets each dropdown to its first option.
        if (subjectInput != null) subjectInput.value = 0;
        if (yearInput != null) yearInput.value = 0;

        if (topicToggles != null)
        {
            foreach (var toggle in topicToggles)
            {
                if (toggle != null) toggle.isOn = false;
            }
        }

        selectedThumbnailPath = null;

        if (thumbnailPreviewObject != null)
            thumbnailPreviewObject.SetActive(false);
        ReleasePreview();
    }

    private void ReleasePreview()
    {
        if (previewSprite == null) return;
        // The texture is destroyed separately, because destroying a sprite does not free its
        // texture.
        Destroy(previewSprite.texture);
        Destroy(previewSprite);
    }

    private void OnDestroy()
    {
        thumbnailButton?.onClick.RemoveListener(OnThumbnailClicked);
        resetButton?.onClick.RemoveListener(ClearForm);
    }
}
