/*
 * Shows a glTF model from a scene folder on a canvas placed in front of the camera and lets the
 * user spin it by dragging the mouse. DisplayModel resets rotation, scale and background, reads
 * the stored scale for the content from ModelScale, opens the panel and starts LoadGLBModel.
 * LoadGLBModel imports the file asynchronously under modelContainer. The gltfImport field is
 * shared between loading and ClearLoadedModel, and a load whose importer was replaced or released
 * stops before adding anything to the scene. While the panel is open, Update keeps the canvas
 * turned toward the camera, handles dragging and shows the editor-only scale and background
 * controls.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using GLTFast;
using System.IO;
using System.Threading.Tasks;
using TMPro;

public class ModelContentDisplayer : ContentDisplayerBase
{
    [SerializeField] GameObject displayerCanvas;
    [SerializeField] GameObject displayerPanel;
    [SerializeField] Button closeButton;
    [SerializeField] Transform modelContainer;
    /// <summary>
    /// Degrees of yaw per pixel of horizontal mouse drag.
    /// </summary>
    [SerializeField] float rotationSpeed = 0.3f;
    [SerializeField] TMP_InputField scaleInput;
    [SerializeField] float minScale = 0.1f;
    [SerializeField] float maxScale = 10f;
    [SerializeField] Toggle backgroundToggle;
    [SerializeField] Image backgroundImage;
    /// <summary>
    /// Distance from the camera, in world units, at which the canvas is placed when a model opens.
    /// </summary>
    [SerializeField] float spawnDistance = 0.4f;

    GameObject loadedModel;
    GltfImport gltfImport;
    bool isDragging;
    Vector2 lastMousePosition;
    /// <summary>
    /// Accumulated yaw applied to modelContainer; reset to zero for each new model.
    /// </summary>
    float modelYRotation;
    float currentScale = 1f;
    string currentContentName;

    public static ModelContentDisplayer Instance { get; private set; }

    protected override GameObject Panel => displayerPanel;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        BaseAwake();

        if (displayerCanvas != null) displayerCanvas.SetActive(false);
        closeButton?.onClick.AddListener(ClosePanel);
        scaleInput?.onSubmit.AddListener(OnScaleSubmit);
        backgroundToggle?.onValueChanged.AddListener(isOn =>
        {
            if (backgroundImage != null) backgroundImage.enabled = isOn;
        });
    }

    void Update()
    {
        BaseUpdate();
        // Facing, dragging and editor controls run only while open; ClosePanel clears isOpen
        // before its animation, so they stop during the shrink.
        if (!isOpen) return;

        FaceCamera();
        HandleModelInteraction();
        UpdateEditorControls();
    }

    protected override void OnEscapePressed()
    {
        // Escape pressed while typing in the scale field does not close the panel.
        if (scaleInput != null && scaleInput.isFocused) return;
        ClosePanel();
    }

    void UpdateEditorControls()
    {
        bool isEditorMode = EditorManager.Instance != null && EditorManager.Instance.IsEditorMode;
        // The scale field and background toggle are shown only in editor mode, checked again every
        // frame.
        scaleInput?.gameObject.SetActive(isEditorMode);
        backgroundToggle?.gameObject.SetActive(isEditorMode);
    }

    void OnScaleSubmit(string value)
    {
        if (!float.TryParse(value, out float newScale)) return;

        // Unparsable text changes nothing; values outside minScale..maxScale are clamped and
        // written back, so entering 25 with the defaults gives 10 and the field shows 10.00.
        currentScale = Mathf.Clamp(newScale, minScale, maxScale);
        scaleInput.text = currentScale.ToString("F2");
        ApplyModelScale();

        // The clamped scale is stored per content name, and DisplayModel reads it back the next
        // time that content opens.
        if (ModelScale.Instance != null && !string.IsNullOrEmpty(currentContentName))
            ModelScale.Instance.SetScale(currentContentName, currentScale);
    }

    void ApplyModelScale()
    {
        if (loadedModel != null) loadedModel.transform.localScale = Vector3.one * currentScale;
    }

    void FaceCamera()
    {
        if (mainCamera == null || displayerCanvas == null) return;

        Vector3 dirToCanvas = displayerCanvas.transform.position - mainCamera.transform.position;
        // Zeroing y keeps the canvas upright, turning it only about the vertical axis; the length
        // check skips LookRotation when the camera is almost directly above or at the canvas.
        dirToCanvas.y = 0;
        if (dirToCanvas.sqrMagnitude > 0.001f)
            displayerCanvas.transform.rotation = Quaternion.LookRotation(dirToCanvas);
    }

    void PositionInFrontOfCamera()
    {
        if (mainCamera == null || displayerCanvas == null) return;

        Vector3 camForward = mainCamera.transform.forward;

        // Unlike FaceCamera, this uses the full camera forward, including pitch, for both position
        // and facing.
        displayerCanvas.transform.position = mainCamera.transform.position + camForward * spawnDistance;
        displayerCanvas.transform.rotation = Quaternion.LookRotation(camForward);
    }

    public void DisplayModel(string contentName, int sceneIndex, Transform mediaTransform)
    {
        MediaContentDisplayer.Instance?.Close();
        QuizDisplayer.Instance?.CloseQuiz();
        currentContentName = contentName;
        currentMediaTransform = mediaTransform;
        SetInitialDistance();

        // The previous model and importer are released before the new one is set up.
        ClearLoadedModel();
        modelYRotation = 0f;
        // Falls back to scale 1 when there is no ModelScale instance.
        currentScale = ModelScale.Instance?.GetScale(contentName) ?? 1f;

        if (modelContainer != null)
        {
            modelContainer.localRotation = Quaternion.identity;
            modelContainer.localScale = Vector3.one;
        }

        if (scaleInput != null) scaleInput.text = currentScale.ToString("F2");

        if (backgroundToggle != null)
        {
            backgroundToggle.isOn = true;
            if (backgroundImage != null) backgroundImage.enabled = true;
        }

        string path = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{sceneIndex}", contentName);
        // A missing file logs an error and returns before the canvas is shown or the panel opened.
        if (!File.Exists(path))
        {
            Debug.LogError($"Model not found: {path}");
            return;
        }

        displayerCanvas?.SetActive(true);
        PositionInFrontOfCamera();
        OpenPanel();
        // The load continues asynchronously, so the panel is already open before the model
        // appears.
        LoadGLBModel(path);
    }

    async void LoadGLBModel(string path)
    {
        GltfImport import = gltfImport = new GltfImport();

        if (!await import.Load("file://" + path))
        {
            Debug.LogError($"Failed to load GLB: {path}");
            return;
        }
        // Closing the panel or opening another model while this one loads releases or replaces
        // its importer; the load is then dropped.
        if (import != gltfImport) return;

        // A fresh root with identity transform receives the imported scene. Scale goes on this
        // root while drag rotation goes on modelContainer, so the two do not overwrite each other.
        loadedModel = new GameObject("LoadedModel");
        loadedModel.transform.SetParent(modelContainer, false);
        loadedModel.transform.localPosition = Vector3.zero;
        loadedModel.transform.localRotation = Quaternion.identity;
        loadedModel.transform.localScale = Vector3.one;

        await import.InstantiateMainSceneAsync(loadedModel.transform);
        if (import != gltfImport) return;
        // The stored scale is applied only once the scene has been instantiated under the root.
        ApplyModelScale();

        // A legacy Animation component is played if present; otherwise the first Animator found is
        // enabled.
        var animation = loadedModel.GetComponentInChildren<Animation>();
        if (animation != null)
        {
            animation.Play();
        }
        else
        {
            var animator = loadedModel.GetComponentInChildren<Animator>();
            if (animator != null) animator.enabled = true;
        }
    }

    void HandleModelInteraction()
    {
        if (modelContainer == null) return;
        if (scaleInput != null && scaleInput.isFocused) return;

        Mouse mouse = Mouse.current;
        if (mouse == null) return;

        if (mouse.leftButton.wasPressedThisFrame)
        {
            isDragging = true;
            lastMousePosition = mouse.position.ReadValue();
        }

        if (mouse.leftButton.wasReleasedThisFrame)
        {
            isDragging = false;
        }

        // Dragging rotates only about Y. Moving the mouse 100 pixels right at speed 0.3 lowers
        // modelYRotation by 30 degrees, and the position is re-read each frame so the delta is per
        // frame.
        if (isDragging && mouse.leftButton.isPressed)
        {
            Vector2 deltaMouse = mouse.position.ReadValue() - lastMousePosition;
            modelYRotation -= deltaMouse.x * rotationSpeed;
            modelContainer.localRotation = Quaternion.Euler(0f, modelYRotation, 0f);
            lastMousePosition = mouse.position.ReadValue();
        }
    }

    protected override void ClosePanel()
    {
        // State is cleared at once so Update stops handling input. The canvas, model and container
        // transform are reset only when the shrink animation finishes.
        isOpen = false;
        isDragging = false;
        currentMediaTransform = null;
        currentContentName = null;

        StartCoroutine(AnimatePanel(Vector3.one, Vector3.zero, () =>
        {
            displayerPanel?.SetActive(false);
            displayerCanvas?.SetActive(false);
            ClearLoadedModel();
            if (modelContainer != null)
            {
                modelContainer.localRotation = Quaternion.identity;
                modelContainer.localScale = Vector3.one;
            }
        }));
    }

    void ClearLoadedModel()
    {
        if (loadedModel != null)
        {
            Destroy(loadedModel);
            loadedModel = null;
        }
        // Disposing the importer and nulling the field make any load still in progress discard its
        // result.
        gltfImport?.Dispose();
        gltfImport = null;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        closeButton?.onClick.RemoveListener(ClosePanel);
        scaleInput?.onSubmit.RemoveListener(OnScaleSubmit);
        ClearLoadedModel();
    }
}
