/*
 * Shows the simulation name as a label and swaps in an input field when the button is clicked.
 * Every edit writes the name into SimulationManager. Submitting updates the label, saves the
 * simulation JSON and swaps back to the label. OnDestroy removes the three listeners.
 */
using UnityEngine;
using TMPro;

using UnityEngine.UI;
public class RenameSimulationName : MonoBehaviour
{
    [SerializeField] private Button simulationNameButton;
    [SerializeField] private TMP_Text simulationNameTMP;
    [SerializeField] private TMP_InputField simulationNameInput;

    void Start()
    {
        // The input field stays hidden until a rename starts.
        simulationNameInput.gameObject.SetActive(false);

        if (SimulationManager.Instance != null)
        {
            simulationNameTMP.text = SimulationManager.Instance.simulationName;
        }

        simulationNameButton.onClick.AddListener(OnClickRename);
        simulationNameInput.onValueChanged.AddListener(OnNameChanged);
        simulationNameInput.onSubmit.AddListener(OnSubmitName);
    }

    void OnClickRename()
    {
        if (SimulationManager.Instance == null) return;

        simulationNameTMP.gameObject.SetActive(false);
        simulationNameInput.gameObject.SetActive(true);
        simulationNameInput.text = SimulationManager.Instance.simulationName;
        // The field is focused so typing starts at once.
        simulationNameInput.ActivateInputField();
        simulationNameInput.Select();
    }

    void OnNameChanged(string value)
    {
        if (SimulationManager.Instance != null)
        {
            // The name changes in memory on every keystroke but is written to disk only in
            // OnSubmitName.
            SimulationManager.Instance.simulationName = value;
        }
    }

    void OnSubmitName(string value)
    {
        if (SimulationManager.Instance == null) return;

        SimulationManager.Instance.simulationName = value;
        simulationNameTMP.text = value;
        SimulationManager.Instance.SaveToJson();

        simulationNameInput.gameObject.SetActive(false);
        simulationNameTMP.gameObject.SetActive(true);
    }

    void OnDestroy()
    {
        simulationNameButton.onClick.RemoveListener(OnClickRename);
        simulationNameInput.onValueChanged.RemoveListener(OnNameChanged);
        simulationNameInput.onSubmit.RemoveListener(OnSubmitName);
    }
}
