using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// Simple button to cycle through available icons for simulation.
/// Just click to move to the next icon.
/// </summary>
public class IconCycler : MonoBehaviour
{
    [SerializeField] private Image iconDisplay;

    private int currentIndex = 0;
    private List<Sprite> iconSprites;
    private System.Action<string> onIconChanged;

    /// <summary>
    /// Initialize with current icon and callback for when icon changes.
    /// </summary>
    public void Initialize(string currentIconName, System.Action<string> onIconChanged)
    {
        this.onIconChanged = onIconChanged;
        // Sprites come from the current simulation's folder. With no manager or folder set, the
        // list is left as it was, which is null at first.
        LoadIconSprites();

        // Find the current icon name in the list
        currentIndex = GetIndexFromName(currentIconName);
        // GetIndexFromName returns 0 for an empty or unknown name.
        if (currentIndex < 0)
            currentIndex = 0;

        UpdateDisplay();
    }

    /// <summary>
    /// Move to next icon in the list.
    /// </summary>
    public void CycleNext()
    {
        // The list is reloaded on every click, so the count reflects the folder as it is now.
        LoadIconSprites();
        if (iconSprites == null || iconSprites.Count == 0)
            return;

        currentIndex++;
        // Wraps around. With 3 icons, index 2 goes back to 0.
        if (currentIndex >= iconSprites.Count)
            currentIndex = 0;

        // Get the icon name and notify callback
        string iconName = GetIconFileName(currentIndex);
        onIconChanged?.Invoke(iconName);

        UpdateDisplay();
    }

    private void LoadIconSprites()
    {
        if (SimulationManager.Instance == null || IconsManager.Instance == null)
            return;

        string folderPath = SimulationManager.Instance.folderPath;
        if (string.IsNullOrEmpty(folderPath))
            return;

        iconSprites = IconsManager.Instance.GetAllIconSprites(folderPath);
    }

    private void UpdateDisplay()
    {
        if (iconDisplay == null)
            return;

        // An empty list or an out-of-range index shows the manager's default icon.
        if (iconSprites == null || iconSprites.Count == 0 || currentIndex >= iconSprites.Count)
        {
            iconDisplay.sprite = IconsManager.Instance?.DefaultIcon;
            return;
        }

        iconDisplay.sprite = iconSprites[currentIndex];
    }

    private string GetIconFileName(int index)
    {
        if (SimulationManager.Instance == null || IconsManager.Instance == null)
            return "";

        var icons = IconsManager.Instance.CurrentIcons;
        if (icons == null || icons.icons == null || index >= icons.icons.Count)
            return "";

        return icons.icons[index].fileName;
    }

    private int GetIndexFromName(string iconName)
    {
        if (string.IsNullOrEmpty(iconName) || IconsManager.Instance == null)
            return 0;

        var icons = IconsManager.Instance.CurrentIcons;
        if (icons == null || icons.icons == null)
            return 0;

        for (int i = 0; i < icons.icons.Count; i++)
        {
            if (icons.icons[i].fileName == iconName)
                return i;
        }

        return 0;
    }
}
