using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// One quiz answer. A single click asks listeners to change its checked state, and a double click
/// edits its text inline.
/// </summary>
public class QuizOptionToggle : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private Toggle toggle;
    [SerializeField] private TextMeshProUGUI labelText;
    [SerializeField] private TMP_InputField inputField;
    [SerializeField] private float doubleClickThreshold = 0.5f;

    private float lastClickTime = 0f;
    private bool isEditMode = false;

    /// <summary>
    /// Raised when the option's text changes via inline edit.
    /// </summary>
    public event System.Action OnLabelChanged;

    /// <summary>
    /// Raised when the toggle itself is clicked (single-click, outside edit mode).
    /// Parameters: this toggle, and the requested new checked state.
    /// </summary>
    public event System.Action<QuizOptionToggle, bool> OnToggleClicked;

    // Track the last input field value so we detect every keystroke change
    private string lastInputValue = "";

    void Awake()
    {
        if (toggle == null)
            toggle = GetComponent<Toggle>();

        if (labelText == null)
            labelText = GetComponentInChildren<TextMeshProUGUI>();

        if (inputField == null)
            inputField = GetComponentInChildren<TMP_InputField>();

        // Attach forwarder to LabelText so single-click on the outer label area
        // (which overlaps the InputField child's bounds) toggles the checkbox
        if (labelText != null)
        {
            labelText.raycastTarget = true;
            labelText.gameObject.SetActive(true);

            var forwarder = labelText.gameObject.AddComponent<LabelClickForwarder>();
            forwarder.SetTarget(this);
        }

        if (inputField != null)
        {
            inputField.gameObject.SetActive(false);
            inputField.onValueChanged.AddListener(OnInputValueChanged);
            inputField.onEndEdit.AddListener(OnInputEndEdit);
        }

        if (toggle != null)
        {
            // The Toggle ignores direct input. Its state changes only through SetChecked or code
            // that sets isOn.
            toggle.isOn = false;
            toggle.interactable = false;
        }

        // Enable raycast on parent background
        var bg = transform.Find("Background")?.GetComponent<Image>();
        if (bg != null)
            bg.raycastTarget = true;
    }

    void Update()
    {
        // Allow Enter key to exit edit mode
        if (isEditMode && Keyboard.current != null && Keyboard.current.enterKey.wasPressedThisFrame)
        {
            ExitEditMode();
        }
    }

    private void OnInputValueChanged(string value)
    {
        // Comparing with the last value skips events where the text did not actually change, such
        // as a programmatic set through SetLabel.
        if (value != lastInputValue)
        {
            lastInputValue = value;
            OnLabelChanged?.Invoke();
        }
    }

    private void OnInputEndEdit(string value)
    {
        // Exit edit mode when focus is lost
        if (isEditMode)
        {
            ExitEditMode();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // If in edit mode, do nothing
        if (isEditMode)
            return;

        float currentTime = Time.time;

        // Check if this is a double-click
        if (currentTime - lastClickTime < doubleClickThreshold && lastClickTime > 0)
        {
            // Double-click detected - enter edit mode
            EnterEditMode();
            return;
        }

        // Single click - toggle the checkbox state
        // We raise an event instead of toggling ourselves to avoid
        // the MultipleChoiceToggleGroup firing before our value updates.
        // The group will respond via the OnToggleClicked event.
        bool currentState = toggle.isOn;
        OnToggleClicked?.Invoke(this, !currentState);

        lastClickTime = currentTime;
    }

    private void EnterEditMode()
    {
        if (inputField == null || labelText == null)
            return;

        isEditMode = true;

        // Track current label so we detect changes on exit
        lastInputValue = labelText.text;

        // Copy current text to input field
        inputField.text = labelText.text;

        // Switch display
        labelText.gameObject.SetActive(false);
        inputField.gameObject.SetActive(true);

        // Activate input field and focus
        inputField.ActivateInputField();
    }

    private void ExitEditMode()
    {
        if (inputField == null || labelText == null)
            return;

        isEditMode = false;

        // Copy text back to label
        labelText.text = inputField.text;

        // Switch back
        inputField.gameObject.SetActive(false);
        labelText.gameObject.SetActive(true);

        // Reset double-click tracking so the next click is treated as a fresh single-click
        lastClickTime = 0f;
    }

    public void SetLabel(string label)
    {
        // Keep tracking in sync so this programmatic set isn't mistaken for a user edit
        lastInputValue = label;

        if (labelText != null)
            labelText.text = label;

        if (inputField != null)
            inputField.text = label;
    }

    public string GetLabel()
    {
        // During editing the field holds the live text. The label updates only when editing ends.
        return isEditMode
            ? (inputField != null ? inputField.text : "")
            : (labelText != null ? labelText.text : "");
    }

    public void SetChecked(bool isChecked)
    {
        if (toggle != null)
            toggle.isOn = isChecked;
    }

    public bool IsChecked()
    {
        return toggle != null && toggle.isOn;
    }

    void OnDestroy()
    {
        if (inputField != null)
        {
            inputField.onValueChanged.RemoveListener(OnInputValueChanged);
            inputField.onEndEdit.RemoveListener(OnInputEndEdit);
        }
    }
}
