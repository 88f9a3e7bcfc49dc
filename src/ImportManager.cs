using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

/// <summary>
/// Manages the import menu visibility and input blocking.
/// Opens with the I key, closes via X button.
/// </summary>
public class ImportManager : MonoBehaviour
{
    public static ImportManager Instance { get; private set; }

    [SerializeField] private GameObject importMenuPanel;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button quizMakerButton;

    /// <summary>
    /// Tracks whether this component currently holds an input block, so the block is released once.
    /// </summary>
    private bool isMenuOpen = false;

    public bool IsMenuOpen => isMenuOpen;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        importMenuPanel?.SetActive(false);

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(CloseImportMenu);
        }

        if (quizMakerButton != null)
        {
            quizMakerButton.onClick.AddListener(OnQuizMakerButtonClick);
        }
    }

    void Update()
    {
        // If the menu was closed externally, make sure we release the input block.
        if (isMenuOpen && (importMenuPanel == null || !importMenuPanel.activeSelf))
        {
            InputBlocker.UnblockInput();
            isMenuOpen = false;
        }

        // The release check above runs first, so a block is freed even after editor mode ends.
        if (EditorManager.Instance == null || !EditorManager.Instance.IsEditorMode)
            return;

        if (InputBlocker.IsInputBlocked)
            return;

        if (Keyboard.current?.iKey.wasPressedThisFrame ?? false)
        {
            OpenImportMenu();
        }
    }

    void OpenImportMenu()
    {
        if (importMenuPanel == null)
            return;

        EditorManager.Instance?.ShowEditorObjectForMenu();

        importMenuPanel.SetActive(true);
        InputBlocker.BlockInput();
        isMenuOpen = true;
    }

    public void CloseImportMenu()
    {
        if (importMenuPanel == null)
            return;

        importMenuPanel.SetActive(false);
        // Guarded so that closing an already closed menu, as after an import, does not call
        // UnblockInput a second time.
        if (isMenuOpen)
        {
            InputBlocker.UnblockInput();
            isMenuOpen = false;
        }

        EditorManager.Instance?.HideEditorObjectIfPending();
    }

    void OnQuizMakerButtonClick()
    {
        CloseImportMenu();
        QuizMaker.Instance?.OpenQuizMaker();
    }

    void OnDestroy()
    {
        // Clears the shared reference only if it still points at this instance.
        if (Instance == this)
            Instance = null;

        closeButton?.onClick.RemoveListener(CloseImportMenu);
        quizMakerButton?.onClick.RemoveListener(OnQuizMakerButtonClick);
    }
}
