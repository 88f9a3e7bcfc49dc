using System.Collections;
using UnityEngine;
using TMPro;

/// <summary>
/// Shared notice shown on a panel: the message stays for duration seconds, then the panel fades
/// out over fadeDuration and is hidden.
/// </summary>
public static class NotificationHelper
{
    public static IEnumerator Show(GameObject panel, TextMeshProUGUI text, string message, float duration, float fadeDuration)
    {
        text.text = message;
        panel.SetActive(true);

        CanvasGroup canvasGroup = panel.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = panel.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = 1f;

        yield return new WaitForSeconds(duration);

        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeDuration);
            yield return null;
        }

        panel.SetActive(false);
    }
}
