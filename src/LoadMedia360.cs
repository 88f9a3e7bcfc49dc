/*
 * Places one dot per content entry of the current scene on the inherited sphere, choosing the
 * prefab from the entry's type. Clicks go to the displayer that matches the entry's type, and drag
 * ends are saved as a direction. Start runs the base setup and then LoadContent; OnClick and
 * OnDragEnd find the ContentData whose name equals the dot's GameObject name. Dots are labelled
 * with the name minus its extension, while the full name stays the key. Position and icon changes
 * are written into SimulationManager's scene data and saved to JSON immediately, and DoReload or
 * ReloadContent rebuild the set.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

public class LoadMedia360 : SphericalContentBase
{
    public static LoadMedia360 Instance { get; private set; }

    [SerializeField] private GameObject mediaPrefab;
    [SerializeField] private GameObject audioPrefab;
    [SerializeField] private GameObject quizPrefab;
    [SerializeField] private GameObject modelPrefab;
    /// <summary>
    /// When a displayer is left unassigned, clicks on content of its type do nothing.
    /// </summary>
    [SerializeField] private MediaContentDisplayer mediaContentDisplayer;
    [SerializeField] private ModelContentDisplayer modelContentDisplayer;

    void Awake()
    {
        // Only the first instance keeps the static reference; a later one destroys its own
        // GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void Start()
    {
        BaseStart();
        LoadContent();
    }

    void Update()
    {
        BaseUpdate();
    }

    // ---- SphericalContentBase hooks ----

    protected override void OnClick(Transform root)
    {
        // The dot's full GameObject name, extension included, is the lookup key.
        HandleContentClick(root.name, root);
    }

    protected override void OnDragEnd(string itemName, Vector3 worldPosition)
    {
        SaveDotPosition(itemName, worldPosition);
    }

    // ---- Name-update helpers used by the right-click context menu ----

    public void UpdateContentName(string oldName, string newName)
    {
        if (itemParent == null)
            return;

        foreach (Transform child in itemParent)
        {
            if (child.name != oldName)
                continue;

            child.name = newName;

            TextMeshProUGUI textComponent = child.GetComponentInChildren<TextMeshProUGUI>();
            // The label drops the extension; a new name "intro.mp4" shows as "intro", matching how
            // LoadContent labels dots.
            if (textComponent != null)
                textComponent.text = Path.GetFileNameWithoutExtension(newName);

            break;
        }
    }

    // ---- Content-specific loading / interaction ----

    void HandleContentClick(string contentName, Transform contentTransform)
    {
        if (SimulationManager.Instance == null)
            return;

        // Converts the 1-based scene number to an array position; the displayers still receive the
        // 1-based number.
        int currentIndex = currentSceneIndex.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length)
            return;

        SceneData currentScene = SimulationManager.Instance.scenes[currentIndex];
        if (currentScene.content == null)
            return;

        foreach (ContentData content in currentScene.content)
        {
            if (content.name != contentName)
                continue;

            // A type outside these four cases finds its entry but does nothing, though LoadContent
            // still drew it with the media prefab.
            switch (content.type)
            {
                case "Media":
                    mediaContentDisplayer?.DisplayMedia(contentName, currentSceneIndex.sceneIndex, contentTransform);
                    break;

                case "Audio":
                    // Passes the first Image and Slider found under this dot to the audio player.
                    AudioContentPlayer.Instance?.OnAudioClick(contentName, currentSceneIndex.sceneIndex,
                        contentTransform.GetComponentInChildren<Image>(),
                        contentTransform.GetComponentInChildren<Slider>());
                    break;

                case "Model":
                    modelContentDisplayer?.DisplayModel(contentName, currentSceneIndex.sceneIndex, contentTransform);
                    break;

                case "Quiz":
                    QuizDisplayer.Instance?.DisplayQuiz(contentName, currentSceneIndex.sceneIndex, contentTransform);
                    break;
            }

            // Stops at the first entry with this name, whatever its type.
            return;
        }
    }

    void LoadContent()
    {
        if (SimulationManager.Instance?.scenes == null || currentSceneIndex == null || sphere == null)
            return;

        int sceneIndex = currentSceneIndex.sceneIndex;
        if (sceneIndex <= 0 || sceneIndex > SimulationManager.Instance.scenes.Length)
            return;

        SceneData currentScene = SimulationManager.Instance.scenes[sceneIndex - 1];
        if (currentScene.content == null)
            return;

        foreach (ContentData content in currentScene.content)
        {
            // Entries without a usable direction are not drawn.
            if (content.location == null || content.location.Length < 3)
                continue;

            Vector3 worldDir = new Vector3(content.location[0], content.location[1], content.location[2]);
            if (worldDir.magnitude == 0)
                continue;

            // Any type not listed in GetPrefab uses the media prefab, so this skip happens only
            // when the chosen prefab field is unassigned.
            GameObject prefab = GetPrefab(content.type);
            if (prefab == null)
                continue;

            // Saved directions are relative to the sphere's center, as SaveDotPosition stores them.
            GameObject dot = Instantiate(prefab, sphere.transform.position + worldDir.normalized * sphereRadius, Quaternion.identity, itemParent);

            // The full name stays on the GameObject as the lookup key; only the label loses the
            // extension.
            dot.name = content.name;
            string displayName = Path.GetFileNameWithoutExtension(content.name);
            TextMeshProUGUI textComponent = dot.GetComponentInChildren<TextMeshProUGUI>();
            if (textComponent != null)
                textComponent.text = displayName;

            dot.GetComponentInChildren<IconCycler>()?.Initialize(content.icon, iconName =>
            {
                // ContentData is a reference type, since its fields are set through the foreach
                // variable, so the icon change lands in the shared scene data that SaveToJson
                // writes.
                content.icon = iconName;
                SimulationManager.Instance.SaveToJson();
            });
        }
    }

    void SaveDotPosition(string contentName, Vector3 worldPosition)
    {
        if (SimulationManager.Instance == null || currentSceneIndex == null)
            return;

        int currentIndex = currentSceneIndex.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length)
            return;

        SceneData currentScene = SimulationManager.Instance.scenes[currentIndex];
        if (currentScene.content == null)
            return;

        // Dots are spawned as children of itemParent (not the sphere), so
        // worldPosition is a world-space coordinate — convert to a unit
        // direction relative to the sphere's center before saving.
        Vector3 sphereCenter = sphere.transform.position;
        // Example: with the center at (0, 1, 0), a drop at (0, 1, 5) saves the direction (0, 0,
        // 1).
        Vector3 worldDirection = (worldPosition - sphereCenter).normalized;

        foreach (ContentData content in currentScene.content)
        {
            if (content.name != contentName)
                continue;

            // Matches by name; with duplicate names, only the first entry moves.
            content.location = new float[] { worldDirection.x, worldDirection.y, worldDirection.z };
            SimulationManager.Instance.SaveToJson();
            return;
        }
    }

    GameObject GetPrefab(string contentType)
    {
        // Unknown or null types fall back to the media prefab.
        return contentType switch
        {
            "Audio" => audioPrefab,
            "Quiz" => quizPrefab,
            "Model" => modelPrefab,
            _ => mediaPrefab // "Media" and fallback
        };
    }

    public void ReloadContent()
    {
        // Rebuilds after the half-second wait in ReloadWithDelay.
        StartCoroutine(ReloadWithDelay());
    }

    /// <summary>
    /// Reload without delay. Rebuilds the content dot set for the current scene.
    /// </summary>
    public IEnumerator DoReload()
    {
        // Records the scene being rebuilt in the inherited loadedSceneIndex, keeping the previous
        // value when no CurrentSceneIndex is set.
        loadedSceneIndex = currentSceneIndex != null ? currentSceneIndex.sceneIndex : loadedSceneIndex;
        ClearItems();
        LoadContent();
        // Yields once so callers can run the rebuild as a coroutine step.
        yield return null;
    }

    protected override IEnumerator ReloadWithDelay()
    {
        // Waits half a second before clearing and reloading the dots.
        yield return new WaitForSeconds(0.5f);
        ClearItems();
        LoadContent();
    }
}
