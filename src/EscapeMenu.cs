/*
 * Opens and closes an escape menu with the Escape key by growing its panel from zero scale to full
 * and shrinking it back with an eased coroutine. The panel's scale doubles as the open state: any
 * nonzero scale counts as open, while the outer object hides or shows the whole menu. Buttons go
 * back to a menu scene, close the menu or quit. Listeners are added in Awake and removed in
 * OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class EscapeMenu : MonoBehaviour
{
    [SerializeField] private GameObject escapeMenuObject;
    [SerializeField] private GameObject escapeMenuPanel;
    [SerializeField] private Button backToMenuButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private Button quitButton;
    [SerializeField] private float animationDuration = 0.3f;
    [SerializeField] private int targetSceneIndex = 1;

    /// <summary>
    /// True while AnimatePanel runs, so Update ignores Escape until the current animation ends.
    /// </summary>
    private bool isAnimating;

    void Awake()
    {
        if (escapeMenuObject != null)
            escapeMenuObject.SetActive(false);

        if (escapeMenuPanel != null)
        {
            // The panel stays active at zero scale, so Update's scale check reads it as closed
            // while the outer object keeps it hidden.
            escapeMenuPanel.SetActive(true);
            escapeMenuPanel.transform.localScale = Vector3.zero;
        }

        if (backToMenuButton != null)
            backToMenuButton.onClick.AddListener(OnBackToMenu);

        if (cancelButton != null)
            cancelButton.onClick.AddListener(CloseMenu);

        if (quitButton != null)
            quitButton.onClick.AddListener(OnQuitApplication);
    }

    void Update()
    {
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame && !isAnimating)
        {
            // With no panel assigned, Escape always takes the open path.
            if (escapeMenuPanel != null && escapeMenuPanel.transform.localScale != Vector3.zero)
            {
                CloseMenu();
            }
            else
            {
                OpenMenu();
            }
        }
    }

    private void OpenMenu()
    {
        if (escapeMenuObject != null)
            escapeMenuObject.SetActive(true);

        // Stops a running close so its completion callback cannot deactivate the object that was
        // just reopened.
        StopAllCoroutines();
        StartCoroutine(AnimatePanel(Vector3.zero, Vector3.one));
    }

    private void CloseMenu()
    {
        StopAllCoroutines();
        // Shrinks from the current scale, so a close started by the cancel button mid-open has no
        // jump.
        StartCoroutine(AnimatePanel(escapeMenuPanel != null ? escapeMenuPanel.transform.localScale : Vector3.one, Vector3.zero, () =>
        {
            if (escapeMenuObject != null)
                escapeMenuObject.SetActive(false);
        }));
    }

    private void OnBackToMenu()
    {
        if (EditorManager.Instance != null)
            EditorManager.Instance.SetViewMode();

        // UnblockInput is called until IsInputBlocked is false, so no block remains when the scene
        // changes.
        while (InputBlocker.IsInputBlocked)
            InputBlocker.UnblockInput();

        SceneManager.LoadScene(targetSceneIndex);
    }

    private void OnQuitApplication()
    {
        Application.Quit();
    }

    private System.Collections.IEnumerator AnimatePanel(Vector3 from, Vector3 to, System.Action onComplete = null)
    {
        isAnimating = true;

        float elapsed = 0f;
        while (elapsed < animationDuration)
        {
            // Unscaled time keeps the animation running when Time.timeScale is zero.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / animationDuration);
            // Ease-out cubic: at t = 0.5, 1 - 0.5³ = 0.875, so most of the change happens early.
            float easedT = 1f - Mathf.Pow(1f - t, 3f);

            if (escapeMenuPanel != null)
                escapeMenuPanel.transform.localScale = Vector3.Lerp(from, to, easedT);

            yield return null;
        }

        // Sets the exact end scale, which also covers an animationDuration of zero or less, where
        // the loop never runs.
        if (escapeMenuPanel != null)
            escapeMenuPanel.transform.localScale = to;

        isAnimating = false;
        onComplete?.Invoke();
    }

    private void OnDestroy()
    {
        if (backToMenuButton != null)
            backToMenuButton.onClick.RemoveListener(OnBackToMenu);

        if (cancelButton != null)
            cancelButton.onClick.RemoveListener(CloseMenu);

        if (quitButton != null)
            quitButton.onClick.RemoveListener(OnQuitApplication);
    }
}
