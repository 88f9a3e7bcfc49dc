/*
 * Shows an image from a scene folder in a canvas panel, with a caption taken from the scene data.
 * DisplayMedia closes the other displayers and starts LoadAndDisplayMedia. That coroutine takes
 * the sprite from spriteCache or decodes the file into it, sizes the image to the picture's aspect
 * ratio, and fills the caption. It then waits a frame before enabling the canvas and opening the
 * panel. PreloadAll fills the same cache ahead of time, and OnPanelClosed disables the canvas
 * again after the base class closes the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.Collections;
using System.Collections.Generic;

public class MediaContentDisplayer : ContentDisplayerBase
{
    [SerializeField] Canvas canvas;
    [SerializeField] GameObject contentDisplayerPanel;
    [SerializeField] Button closeButton;
    [SerializeField] Image displayImage;
    [SerializeField] TextMeshProUGUI descriptionText;

    public static MediaContentDisplayer Instance { get; private set; }

    /// <summary>
    /// Sprites keyed by full file path and shared by DisplayMedia and PreloadAll, so an image
    /// decoded once is reused by both; entries are removed only through ForgetCachedImages.
    /// </summary>
    Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

    protected override GameObject Panel => contentDisplayerPanel;

    void Awake()
    {
        // A second instance destroys itself and returns before adding listeners, so the first one
        // keeps the static Instance.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        BaseAwake();

        // The canvas stays disabled until an image has been loaded and prepared.
        if (canvas != null) canvas.enabled = false;
        closeButton?.onClick.AddListener(ClosePanel);
    }

    void Update() => BaseUpdate();

    public void DisplayMedia(string contentName, int sceneIndex, Transform mediaTransform)
    {
        // Only one content panel is shown at a time, so the model and quiz displayers are closed
        // first.
        ModelContentDisplayer.Instance?.Close();
        QuizDisplayer.Instance?.CloseQuiz();
        currentMediaTransform = mediaTransform;
        SetInitialDistance();
        StartCoroutine(LoadAndDisplayMedia(contentName, sceneIndex));
    }

    IEnumerator LoadAndDisplayMedia(string contentName, int sceneIndex)
    {
        // sceneIndex is one-based and names the folder, so 2 gives folderPath/scene_2/contentName;
        // the same string is the cache key.
        string path = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{sceneIndex}", contentName);

        if (!spriteCache.TryGetValue(path, out Sprite sprite))
        {
            // A missing file ends the coroutine without showing anything.
            if (!File.Exists(path)) yield break;

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(path));
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            spriteCache[path] = sprite;
        }

        if (displayImage != null)
        {
            displayImage.sprite = sprite;
            RectTransform imageRect = displayImage.GetComponent<RectTransform>();
            if (imageRect != null)
            {
                // Keeps the rect's height and sets its width from the texture's aspect ratio: a
                // 400-unit-tall rect showing an 800x600 texture becomes 533.3 wide.
                float newWidth = imageRect.rect.height * (sprite.texture.width / (float)sprite.texture.height);
                imageRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newWidth);
            }
        }

        if (descriptionText != null)
            descriptionText.text = GetContentDescription(contentName, sceneIndex);

        yield return null;

        canvas?.gameObject.SetActive(true);
        if (canvas != null) canvas.enabled = true;
        OpenPanel();
    }

    public IEnumerator PreloadAll()
    {
        if (SimulationManager.Instance?.scenes == null) yield break;

        for (int i = 0; i < SimulationManager.Instance.scenes.Length; i++)
        {
            SceneData scene = SimulationManager.Instance.scenes[i];
            if (scene.content == null) continue;

            foreach (var content in scene.content)
            {
                if (content.type != "Media") continue;

                string extension = Path.GetExtension(content.name).ToLower();
                // Video files are skipped because only images are decoded into sprites here.
                if (extension == ".mp4" || extension == ".webm") continue;

                // Array index i maps to folder scene_{i+1}, matching the one-based sceneIndex that
                // DisplayMedia uses, so both produce the same cache keys.
                string path = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{i + 1}", content.name);
                if (File.Exists(path) && !spriteCache.ContainsKey(path))
                {
                    Texture2D texture = new Texture2D(2, 2);
                    texture.LoadImage(File.ReadAllBytes(path));
                    spriteCache[path] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    // Yields a frame after each decoded file so preloading is spread over frames;
                    // missing or already cached files cost no frame.
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Drops the sprites cached for a file or folder the app replaced or moved.
    /// </summary>
    public void ForgetCachedImages(string path) => LoadSimulationData.ForgetPaths(spriteCache, path);

    string GetContentDescription(string contentName, int sceneIndex)
    {
        if (SimulationManager.Instance == null) return "";

        // Converts the one-based sceneIndex to an array index: sceneIndex 1 reads scenes[0], and
        // anything out of range gives an empty caption.
        int idx = sceneIndex - 1;
        if (idx < 0 || idx >= SimulationManager.Instance.scenes.Length) return "";

        var scene = SimulationManager.Instance.scenes[idx];
        if (scene.content == null) return "";

        // The first content entry whose name matches supplies the caption.
        foreach (var content in scene.content)
            if (content.name == contentName) return content.description;

        return "";
    }

    protected override void OnPanelClosed()
    {
        base.OnPanelClosed();
        // Hides the whole canvas after the base class's own close handling.
        if (canvas != null) canvas.enabled = false;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        closeButton?.onClick.RemoveListener(ClosePanel);
    }
}
