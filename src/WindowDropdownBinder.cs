/*
 * Sets this object's dropdown to the saved window mode without firing its event, then sends later
 * choices to the first WindowSettings found.
 */
using UnityEngine;
using TMPro;

public class WindowDropdownBinder : MonoBehaviour
{
    void Start()
    {
        TMP_Dropdown dropdown = GetComponent<TMP_Dropdown>();
        WindowSettings settings = FindFirstObjectByType<WindowSettings>();

        if (settings != null)
        {
            dropdown.SetValueWithoutNotify(settings.GetSavedMode());
            dropdown.onValueChanged.AddListener(settings.SetWindowMode);
        }
    }
}
