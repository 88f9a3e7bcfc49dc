/*
 * Keeps one full-screen black overlay alive across scene loads and fades its alpha on request. The
 * instance is built before the first scene loads. A hidden MonoBehaviour on its root runs the fade
 * coroutines, since the class itself is not a component. Each fade starts from the current alpha
 * and cancels whatever fade or delayed fade was running, so calls can interrupt one another
 * without a jump in opacity.
 */
using UnityEngine;
using UnityEngine.UI;

public class FadeCanvas
{
    private static FadeCanvas instance;
    private Canvas canvas;
    private Image fadeImage;
    private GameObject rootObject;
    private MonoBehaviour coroutineRunner;

    public static FadeCanvas Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new FadeCanvas();
                instance.CreateCanvasStructure();
            }
            return instance;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize()
    {
        // Touching the property forces the canvas to exist before any scene code asks for it.
        _ = Instance;
    }

    private void CreateCanvasStructure()
    {
        rootObject = new GameObject("FadeCanvas");
        Object.DontDestroyOnLoad(rootObject);

        coroutineRunner = rootObject.AddComponent<CoroutineRunner>();

        GameObject canvasObj = new GameObject("Canvas");
        canvasObj.transform.SetParent(rootObject.transform);
        canvas = canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Resting sort order; fades raise it to 9999 so the black draws above other overlay
        // canvases, and a finished fade-out drops it back.
        canvas.sortingOrder = 0;

        canvasObj.AddComponent<CanvasScaler>();
        canvasObj.AddComponent<GraphicRaycaster>();

        GameObject fadeObj = new GameObject("FadeImage");
        fadeObj.transform.SetParent(canvasObj.transform);
        fadeImage = fadeObj.AddComponent<Image>();
        fadeImage.color = new Color(0, 0, 0, 0);
        // The image never intercepts clicks, even when fully black.
        fadeImage.raycastTarget = false;

        RectTransform rect = fadeObj.GetComponent<RectTransform>();
        // Zero-to-one anchors with a zero size delta stretch the image over the whole canvas.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
    }

    public void EnsureBlack()
    {
        // Stopping the coroutines also drops any pending onComplete callback of the cancelled
        // fade.
        coroutineRunner.StopAllCoroutines();
        canvas.sortingOrder = 9999;
        fadeImage.color = new Color(0, 0, 0, 1);
    }

    public void FadeIn(float duration, System.Action onComplete = null)
    {
        canvas.sortingOrder = 9999;
        coroutineRunner.StopAllCoroutines();
        coroutineRunner.StartCoroutine(FadeCoroutine(fadeImage.color.a, 1, duration, onComplete));
    }

    public void FadeOut(float duration, System.Action onComplete = null)
    {
        canvas.sortingOrder = 9999;
        coroutineRunner.StopAllCoroutines();
        coroutineRunner.StartCoroutine(FadeCoroutine(fadeImage.color.a, 0, duration, () =>
        {
            // Only a fade-out that runs to its end lowers the canvas; one cancelled part way
            // leaves the order at 9999.
            canvas.sortingOrder = 0;
            onComplete?.Invoke();
        }));
    }

    private System.Collections.IEnumerator FadeCoroutine(float startAlpha, float endAlpha, float duration, System.Action onComplete)
    {
        float elapsed = 0;
        // A zero or negative duration skips the loop and snaps straight to endAlpha. Example: 0 to
        // 1 over 0.5 s reaches alpha 0.5 after 0.25 s; Mathf.Lerp clamps, so a last frame that
        // overshoots gives exactly 1.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Lerp(startAlpha, endAlpha, elapsed / duration);
            fadeImage.color = new Color(0, 0, 0, t);
            yield return null;
        }
        fadeImage.color = new Color(0, 0, 0, endAlpha);
        onComplete?.Invoke();
    }

    public void FadeOutDelayed(float delay, float duration)
    {
        // Running fades are not stopped here; a FadeIn, FadeOut or EnsureBlack issued during the
        // delay cancels this wait along with them.
        coroutineRunner.StartCoroutine(FadeOutDelayedCoroutine(delay, duration));
    }

    private System.Collections.IEnumerator FadeOutDelayedCoroutine(float delay, float duration)
    {
        yield return new WaitForSeconds(delay);
        FadeOut(duration);
    }

    private class CoroutineRunner : MonoBehaviour { }
}
