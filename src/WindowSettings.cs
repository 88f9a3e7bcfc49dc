using UnityEngine;

/// <summary>
/// Keeps the window mode chosen in the settings tab. Option 0 is Fullscreen, 1 is Windowed, and
/// the choice is saved in PlayerPrefs so the next start applies it again.
/// </summary>
public class WindowSettings : MonoBehaviour
{
    private const string WindowModeKey = "WindowMode";

    void Start()
    {
        ApplyMode(GetSavedMode());
    }

    public int GetSavedMode()
    {
        return PlayerPrefs.GetInt(WindowModeKey, 0);
    }

    public void SetWindowMode(int mode)
    {
        PlayerPrefs.SetInt(WindowModeKey, mode);
        PlayerPrefs.Save();
        ApplyMode(mode);
    }

    private void ApplyMode(int mode)
    {
        Screen.fullScreenMode = mode == 1 ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
    }
}
