/*
 * Switches the UI between a dark and a light palette, recolouring the listed images and texts. The
 * choice is saved in PlayerPrefs. Awake reads the saved choice, with dark as the default. Start
 * groups and wires the two toggles, then applies the theme. SetTheme saves the choice, syncs the
 * toggles without raising their events, recolours, and then raises OnThemeChanged, which
 * MenuManager listens to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ThemeChanger : MonoBehaviour
{
    /// <summary>
    /// Each instance sets this in Awake, so the last one to wake is kept.
    /// </summary>
    public static ThemeChanger Instance { get; private set; }

    [Header("Toggles")]
    [SerializeField] private Toggle darkModeToggle;
    [SerializeField] private Toggle lightModeToggle;

    [Header("Dark Theme")]
    [SerializeField] private Color darkBackground = new Color(0.12f, 0.12f, 0.14f);
    [SerializeField] private Color darkSurface = new Color(0.18f, 0.18f, 0.20f);
    [SerializeField] private Color darkTextPrimary = Color.white;
    [SerializeField] private Color darkTextSecondary = new Color(0.7f, 0.7f, 0.7f);
    [SerializeField] private Color darkAccent = new Color(0.35f, 0.55f, 1f);

    [Header("Light Theme")]
    [SerializeField] private Color lightBackground = new Color(0.95f, 0.95f, 0.97f);
    [SerializeField] private Color lightSurface = Color.white;
    [SerializeField] private Color lightTextPrimary = new Color(0.1f, 0.1f, 0.1f);
    [SerializeField] private Color lightTextSecondary = new Color(0.4f, 0.4f, 0.4f);
    [SerializeField] private Color lightAccent = new Color(0.2f, 0.4f, 0.9f);

    [Header("Icon Colors")]
    [SerializeField] private Color darkIconColor = Color.white;
    [SerializeField] private Color lightIconColor = new Color(0.15f, 0.15f, 0.15f);

    [Header("Themed Elements")]
    [SerializeField] private List<Image> backgroundImages = new List<Image>();
    [SerializeField] private List<Image> surfaceImages = new List<Image>();
    [SerializeField] private List<TMP_Text> primaryTexts = new List<TMP_Text>();
    [SerializeField] private List<TMP_Text> secondaryTexts = new List<TMP_Text>();
    [SerializeField] private List<Image> accentImages = new List<Image>();
    [SerializeField] private List<Image> iconImages = new List<Image>();

    private const string ThemePrefKey = "AppTheme";

    private bool isDarkMode = true;
    public bool IsDarkMode => isDarkMode;

    public event Action<bool> OnThemeChanged;

    private void Awake()
    {
        Instance = this;
        // 1 means dark; a missing key reads as 1, so a first run is dark.
        isDarkMode = PlayerPrefs.GetInt(ThemePrefKey, 1) == 1;
    }

    private void Start()
    {
        if (darkModeToggle != null && lightModeToggle != null)
        {
            // Reuses a ToggleGroup on the dark toggle's object or adds one. allowSwitchOff false
            // keeps exactly one of the two on.
            ToggleGroup group = darkModeToggle.GetComponent<ToggleGroup>();
            if (group == null)
                group = darkModeToggle.gameObject.AddComponent<ToggleGroup>();
            group.allowSwitchOff = false;
            darkModeToggle.group = group;
            lightModeToggle.group = group;
        }

        if (darkModeToggle != null)
            darkModeToggle.onValueChanged.AddListener(OnDarkToggleChanged);

        if (lightModeToggle != null)
            lightModeToggle.onValueChanged.AddListener(OnLightToggleChanged);

        // The toggles are synced before colours are applied so their state matches the saved
        // choice.
        SyncToggles();
        ApplyTheme();
    }

    private void OnDarkToggleChanged(bool isOn)
    {
        // Ignores off events and a choice equal to the current theme. In a group, one click fires
        // both toggles' events, so only the toggle turning on acts.
        if (!isOn || isDarkMode) return;
        SetTheme(true);
    }

    private void OnLightToggleChanged(bool isOn)
    {
        if (!isOn || !isDarkMode) return;
        SetTheme(false);
    }

    public void SetTheme(bool dark)
    {
        isDarkMode = dark;
        PlayerPrefs.SetInt(ThemePrefKey, isDarkMode ? 1 : 0);
        // Saved at once, so the choice is on disk without waiting for a normal quit.
        PlayerPrefs.Save();

        // SyncToggles sets the toggles without notifying, so it does not re-enter
        // OnDarkToggleChanged or OnLightToggleChanged.
        SyncToggles();
        ApplyTheme();
        // Raised after the colours are applied, so listeners read the new IsDarkMode.
        OnThemeChanged?.Invoke(isDarkMode);
    }

    private void SyncToggles()
    {
        if (darkModeToggle != null)
            darkModeToggle.SetIsOnWithoutNotify(isDarkMode);

        if (lightModeToggle != null)
            lightModeToggle.SetIsOnWithoutNotify(!isDarkMode);
    }

    private void ApplyTheme()
    {
        ApplyColorToImages(backgroundImages, isDarkMode ? darkBackground : lightBackground);
        ApplyColorToImages(surfaceImages, isDarkMode ? darkSurface : lightSurface);
        ApplyColorToTexts(primaryTexts, isDarkMode ? darkTextPrimary : lightTextPrimary);
        ApplyColorToTexts(secondaryTexts, isDarkMode ? darkTextSecondary : lightTextSecondary);
        ApplyColorToImages(accentImages, isDarkMode ? darkAccent : lightAccent);
        ApplyColorToImages(iconImages, isDarkMode ? darkIconColor : lightIconColor);
    }

    private void ApplyColorToImages(List<Image> images, Color color)
    {
        foreach (Image img in images)
        {
            // Null entries are skipped, so unset slots in a list do not throw.
            if (img != null)
                img.color = color;
        }
    }

    private void ApplyColorToTexts(List<TMP_Text> texts, Color color)
    {
        foreach (TMP_Text txt in texts)
        {
            if (txt != null)
                txt.color = color;
        }
    }

    private void OnDestroy()
    {
        if (darkModeToggle != null)
            darkModeToggle.onValueChanged.RemoveListener(OnDarkToggleChanged);

        if (lightModeToggle != null)
            lightModeToggle.onValueChanged.RemoveListener(OnLightToggleChanged);
    }
}
