/*
 * Shows one shared context menu at a screen point and routes its four buttons to callbacks
 * supplied by whoever opened it. Callers reach the menu through the static Instance and call Show,
 * which stores the callbacks, shows or hides the unlink button and moves the panel. Each button
 * runs its stored callback and then hides the menu. While the canvas is active, Update hides it
 * when a left press lands on no part of the panel, so a press on a button does not close the menu
 * before the button handles it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class RightClickMenu : MonoBehaviour
{
    [SerializeField] private GameObject menuCanvas;
    [SerializeField] private GameObject menuPanel;
    [SerializeField] private Button deleteButton;
    [SerializeField] private Button renameButton;
    [SerializeField] private Button replaceButton;
    [SerializeField] private Button unlinkButton;

    /// <summary>
    /// Replaced on every Show. A null callback is skipped by the button listeners through ?.Invoke,
    /// and the menu still hides.
    /// </summary>
    private System.Action onDelete;
    private System.Action onRename;
    private System.Action onReplace;
    private System.Action onUnlink;

    /// <summary>
    /// Set by the first instance to wake. Any later instance destroys its own GameObject in Awake.
    /// </summary>
    public static RightClickMenu Instance { get; private set; }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
            // A duplicate returns before wiring its buttons, so only the kept instance has
            // listeners.
            return;
        }
        // Hidden at start so the menu only appears through Show.
        menuCanvas.SetActive(false);

        deleteButton.onClick.AddListener(() =>
        {
            onDelete?.Invoke();
            Hide();
        });

        renameButton.onClick.AddListener(() =>
        {
            onRename?.Invoke();
            Hide();
        });

        replaceButton.onClick.AddListener(() =>
        {
            onReplace?.Invoke();
            Hide();
        });

        unlinkButton.onClick.AddListener(() =>
        {
            onUnlink?.Invoke();
            Hide();
        });
    }

    // Call this to show the menu at position and set actions
    public void Show(Vector2 mousePosition,
        System.Action onDelete,
        System.Action onRename,
        System.Action onReplace,
        System.Action onUnlink = null)
    {
        this.onDelete = onDelete;
        this.onRename = onRename;
        this.onReplace = onReplace;
        this.onUnlink = onUnlink;

        // Only the unlink button depends on its callback; the other three are shown even when
        // their callback is null.
        unlinkButton.gameObject.SetActive(onUnlink != null);

        menuCanvas.SetActive(true);
        RectTransform panelRect = menuPanel.GetComponent<RectTransform>();
        // This places the panel's pivot, not its corner, at the point given.
        panelRect.position = mousePosition;
    }

    public void Hide() {
        menuCanvas.SetActive(false);
    }

    void Update()
    {
        if (!menuCanvas.activeSelf)
            return;

        if (Mouse.current.leftButton.wasPressedThisFrame)
        {
            var pointerData = new PointerEventData(EventSystem.current)
            {
                position = Mouse.current.position.ReadValue()
            };

            var results = new List<RaycastResult>();
            // An empty result list means the press hit no UI at all, which counts as outside and
            // hides the menu.
            EventSystem.current.RaycastAll(pointerData, results);

            bool clickedInsideMenu = false;
            foreach (var result in results)
            {
                // IsChildOf is also true for the panel's own transform, so a press on the panel
                // background counts as inside.
                if (result.gameObject.transform.IsChildOf(menuPanel.transform))
                {
                    clickedInsideMenu = true;
                    break;
                }
            }

            if (!clickedInsideMenu)
            {
                Hide();
            }
        }
    }

    private void OnDestroy()
    {
        // Cleared only when the destroyed object is the registered one, so destroying a duplicate
        // leaves the singleton in place.
        if (Instance == this) 
            Instance = null;
    }
}
