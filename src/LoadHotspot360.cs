/*
 * Spawns a labelled dot for each hotspot of the current scene on the surface of the inherited
 * sphere and turns clicks and drags on those dots into scene changes and saved positions. Start
 * runs the base setup and then LoadHotspots; OnClick and OnDragEnd look up the HotspotData whose
 * name equals the dot's GameObject name in SimulationManager's current scene. Scene numbers in
 * currentSceneIndex are 1-based, while array positions and targetSceneIndex are 0-based. Edits to
 * a hotspot's location or icon are written straight into the shared scene data and saved to JSON
 * at once.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

public class LoadHotspot360 : SphericalContentBase
{
    public static LoadHotspot360 Instance { get; private set; }

    [SerializeField] private GameObject hotspotPrefab;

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
        LoadHotspots();
    }

    void Update()
    {
        BaseUpdate();
    }

    // ---- SphericalContentBase hooks ----

    protected override void OnClick(Transform root)
    {
        // The dot's GameObject name is its key into the scene's hotspot list.
        HandleHotspotClick(root.name);
    }

    protected override void OnDragEnd(string itemName, Vector3 worldPosition)
    {
        SaveHotspotPosition(itemName, worldPosition);
    }

    // ---- Name-update helpers used by the right-click context menu ----

    public void UpdateHotspotName(string oldName, string newName)
    {
        if (itemParent == null)
            return;

        foreach (Transform child in itemParent)
        {
            // Only the first child with the old name is renamed; the scene data itself is not
            // changed here.
            if (child.name != oldName)
                continue;

            child.name = newName;

            TextMeshProUGUI textComponent = child.GetComponentInChildren<TextMeshProUGUI>();
            if (textComponent != null)
                textComponent.text = newName;

            break;
        }
    }

    // ---- Hotspot-specific loading / interaction ----

    void HandleHotspotClick(string hotspotName)
    {
        if (SimulationManager.Instance == null || currentSceneIndex == null)
            return;

        // Converts the 1-based scene number to an array position before the bounds check.
        int currentIndex = currentSceneIndex.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length)
            return;

        SceneData currentScene = SimulationManager.Instance.scenes[currentIndex];
        if (currentScene.hotspots == null)
            return;

        foreach (HotspotData hotspot in currentScene.hotspots)
        {
            // With duplicate names, the first matching hotspot wins.
            if (hotspot.name == hotspotName)
            {
                // targetSceneIndex is 0-based, so a target of 2 sets scene number 3.
                currentSceneIndex.sceneIndex = hotspot.targetSceneIndex + 1;
                return;
            }
        }
    }

    void LoadHotspots()
    {
        if (SimulationManager.Instance?.scenes == null || currentSceneIndex == null || sphere == null)
            return;

        int sceneIndex = currentSceneIndex.sceneIndex;
        if (sceneIndex <= 0 || sceneIndex > SimulationManager.Instance.scenes.Length)
            return;

        SceneData currentScene = SimulationManager.Instance.scenes[sceneIndex - 1];
        if (currentScene.hotspots == null)
            return;

        foreach (HotspotData hotspot in currentScene.hotspots)
        {
            // Hotspots with a missing, short or zero-length direction are skipped rather than
            // placed at the center.
            if (hotspot.location == null || hotspot.location.Length < 3)
                continue;

            // Example: location (0, 0, 2) normalizes to (0, 0, 1), so with a sphereRadius of 10
            // the dot is created 10 units along +Z from the sphere's center.
            Vector3 worldDir = new Vector3(hotspot.location[0], hotspot.location[1], hotspot.location[2]);
            if (worldDir.magnitude == 0)
                continue;

            // Saved directions are relative to the sphere's center, as the drag's save stores them.
            GameObject dot = Instantiate(hotspotPrefab, sphere.transform.position + worldDir.normalized * sphereRadius, Quaternion.identity, itemParent);
            // Naming the dot after the hotspot is what lets OnClick and OnDragEnd find its data
            // later.
            dot.name = hotspot.name;

            TextMeshProUGUI textComponent = dot.GetComponentInChildren<TextMeshProUGUI>();
            if (textComponent != null)
                textComponent.text = hotspot.name;

            dot.GetComponentInChildren<IconCycler>()?.Initialize(hotspot.icon, iconName =>
            {
                // HotspotData is a reference type, since its fields are assigned through the
                // foreach variable, so this writes into the scene data held by SimulationManager
                // before saving.
                hotspot.icon = iconName;
                SimulationManager.Instance.SaveToJson();
            });
        }
    }

    void SaveHotspotPosition(string hotspotName, Vector3 worldPosition)
    {
        if (SimulationManager.Instance == null || currentSceneIndex == null)
            return;

        int currentIndex = currentSceneIndex.sceneIndex - 1;
        if (currentIndex < 0 || currentIndex >= SimulationManager.Instance.scenes.Length)
            return;

        SceneData currentScene = SimulationManager.Instance.scenes[currentIndex];
        if (currentScene.hotspots == null)
            return;

        // Dots are spawned as children of itemParent (not the sphere), so
        // worldPosition is a world-space coordinate — convert to a unit
        // direction relative to the sphere's center before saving.
        Vector3 sphereCenter = sphere.transform.position;
        // Example: a drop at (3, 0, 4) with the center at the origin saves the direction (0.6, 0,
        // 0.8).
        Vector3 worldDirection = (worldPosition - sphereCenter).normalized;

        foreach (HotspotData hotspot in currentScene.hotspots)
        {
            if (hotspot.name != hotspotName)
                continue;

            // A new array replaces the old one instead of being edited in place.
            hotspot.location = new float[] { worldDirection.x, worldDirection.y, worldDirection.z };
            SimulationManager.Instance.SaveToJson();
            return;
        }
    }

    public void ReloadHotspots()
    {
        StartCoroutine(ReloadWithDelay());
    }

    /// <summary>
    /// Reload without delay. Rebuilds the hotspot dot set for the current scene.
    /// </summary>
    public IEnumerator DoReload()
    {
        // Records the scene being rebuilt in the inherited loadedSceneIndex, keeping the previous
        // value when no CurrentSceneIndex is set.
        loadedSceneIndex = currentSceneIndex != null ? currentSceneIndex.sceneIndex : loadedSceneIndex;
        ClearItems();
        LoadHotspots();
        // Yields once so callers can run the rebuild as a coroutine step.
        yield return null;
    }

    protected override IEnumerator ReloadWithDelay()
    {
        // Waits half a second before clearing and reloading the dots.
        yield return new WaitForSeconds(0.5f);
        ClearItems();
        LoadHotspots();
    }
}
