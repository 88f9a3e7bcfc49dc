/*
 * Shows a loading panel with a fill bar and a percent label. ModuleLoader finds it through the
 * static Instance, which each Awake overwrites.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ModuleLoadingUI : MonoBehaviour
{
    public static ModuleLoadingUI Instance;

    [SerializeField] private GameObject loadingPanel;
    [SerializeField] private UnityEngine.UI.Image progressBar;
    [SerializeField] private TextMeshProUGUI progressText;

    void Awake()
    {
        Instance = this;
    }

    public void Show()
    {
        loadingPanel.SetActive(true);
        UpdateProgress(0);
    }

    public void Hide()
    {
        loadingPanel.SetActive(false);
    }

    /// <summary>
    /// Expects a value from 0 to 1. For example, 0.456 fills 45.6% of the bar and shows "46%".
    /// </summary>
    public void UpdateProgress(float progress)
    {
        progressBar.fillAmount = progress;
        progressText.text = Mathf.RoundToInt(progress * 100f) + "%";
    }
}
