/*
 * Runs a tabbed panel. Each Tab pairs a button with content to show, a mark bar whose width
 * animates between 0 and 6, and an optional image tinted by the theme. Start wires the buttons and
 * shows only the first tab. SwitchTab swaps the content and animates the marks in a coroutine.
 * When checkListActiveImage is set, the active tab's image gets the theme colour and the others a
 * dimmed copy. These colours are refreshed on every switch and on ThemeChanger's theme event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class Tab
{
    public Button button;
    public GameObject content;
    public RectTransform mark;
    public Image image;
}

public class MenuManager : MonoBehaviour
{
    /// <summary>
    /// Start and AnimateTabSwitch use each entry's button and content without null checks, so both
    /// must be set; mark and image may be null.
    /// </summary>
    [SerializeField] private List<Tab> tabs;

    [SerializeField] private bool checkListActiveImage;

    [SerializeField] private float markAnimationDuration = 0.2f;

    [SerializeField] private float inactiveAlpha = 0.15f;

    /// <summary>
    /// Used both in dark mode and when no ThemeChanger exists.
    /// </summary>
    private static readonly Color DarkActiveColor = new Color(0.118f, 0.161f, 0.231f, 1f);
    private static readonly Color LightActiveColor = new Color(1f, 1f, 1f, 1f);

    /// <summary>
    /// Starts at 0 to match Start, which shows only the first tab and gives it the full mark.
    /// </summary>
    private int currentIndex = 0;
    private Coroutine currentAnimation;

    void Start()
    {
        for (int i = 0; i < tabs.Count; i++)
        {
            // Copies the loop variable so each listener captures its own index rather than the
            // loop's final value.
            int index = i;
            tabs[i].button.onClick.AddListener(() => SwitchTab(index));
            tabs[i].content.SetActive(i == 0);

            if (tabs[i].mark != null)
            {
                tabs[i].mark.sizeDelta = new Vector2(i == 0 ? 6f : 0f, tabs[i].mark.sizeDelta.y);
            }
        }

        if (checkListActiveImage)
        {
            ApplyTabImageColors();
        }

        // Subscribes only if a ThemeChanger exists by Start; OnDestroy unsubscribes.
        if (ThemeChanger.Instance != null)
        {
            ThemeChanger.Instance.OnThemeChanged += OnThemeChanged;
        }
    }

    void OnThemeChanged(bool isDark)
    {
        if (checkListActiveImage)
        {
            ApplyTabImageColors();
        }
    }

    private void ApplyTabImageColors()
    {
        Color themeColor = (ThemeChanger.Instance == null || ThemeChanger.Instance.IsDarkMode)
            ? DarkActiveColor
            : LightActiveColor;

        Color dimmedColor = themeColor;
        // Only alpha changes. For example, with inactiveAlpha 0.15, inactive tabs show the theme
        // colour at 15% opacity.
        dimmedColor.a = inactiveAlpha;

        // Tabs can share one Image. The set stops a later dimmed pass from overwriting the colour
        // already given to the active tab's image.
        var processed = new HashSet<Image>();

        if (tabs[currentIndex].image != null)
        {
            tabs[currentIndex].image.color = themeColor;
            processed.Add(tabs[currentIndex].image);
        }

        for (int i = 0; i < tabs.Count; i++)
        {
            if (tabs[i].image == null || processed.Contains(tabs[i].image)) continue;
            tabs[i].image.color = dimmedColor;
            processed.Add(tabs[i].image);
        }
    }

    void OnDestroy()
    {
        if (ThemeChanger.Instance != null)
        {
            ThemeChanger.Instance.OnThemeChanged -= OnThemeChanged;
        }
    }

    public void SwitchTab(int index)
    {
        // Clicking the tab already shown does nothing and restarts no animation.
        if (index == currentIndex)
            return;

        // Only one mark animation runs at a time. A stopped one leaves its marks part-drawn, so
        // every mark is set to where it was heading: full on the current tab, none elsewhere.
        if (currentAnimation != null)
        {
            StopCoroutine(currentAnimation);
            for (int i = 0; i < tabs.Count; i++)
            {
                if (tabs[i].mark != null)
                    tabs[i].mark.sizeDelta = new Vector2(i == currentIndex ? 6f : 0f, tabs[i].mark.sizeDelta.y);
            }
        }

        // currentIndex is passed as the old index before it is replaced.
        currentAnimation = StartCoroutine(AnimateTabSwitch(currentIndex, index));
        currentIndex = index;

        if (checkListActiveImage)
        {
            ApplyTabImageColors();
        }
    }

    private System.Collections.IEnumerator AnimateTabSwitch(int oldIndex, int newIndex)
    {
        // Content swaps at once; only the marks animate.
        tabs[oldIndex].content.SetActive(false);
        tabs[newIndex].content.SetActive(true);

        float elapsed = 0f;

        RectTransform oldMark = tabs[oldIndex].mark;
        RectTransform newMark = tabs[newIndex].mark;

        while (elapsed < markAnimationDuration)
        {
            // Uses scaled time. With Time.timeScale at zero the marks hold still until time
            // resumes.
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / markAnimationDuration);

            if (oldMark != null)
            {
                // With duration 0.2 and elapsed 0.05, t is 0.25, so the old mark is 4.5 wide and
                // the new one 1.5.
                oldMark.sizeDelta = new Vector2(Mathf.Lerp(6f, 0f, t), oldMark.sizeDelta.y);
            }

            if (newMark != null)
            {
                newMark.sizeDelta = new Vector2(Mathf.Lerp(0f, 6f, t), newMark.sizeDelta.y);
            }

            yield return null;
        }

        if (oldMark != null)
        {
            oldMark.sizeDelta = new Vector2(0f, oldMark.sizeDelta.y);
        }

        if (newMark != null)
        {
            newMark.sizeDelta = new Vector2(6f, newMark.sizeDelta.y);
        }

        // Cleared so SwitchTab knows nothing needs stopping.
        currentAnimation = null;
    }
}
