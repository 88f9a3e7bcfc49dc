/*
 * Creates one persistent manager before the first scene loads and flips an editor/view mode flag
 * when space is pressed, unless InputBlocker blocks input. Each flip shows a label for fadeDelay
 * seconds, fades it over half a second, then hides its object. If ImportManager reports its menu
 * open, the hide is deferred until HideEditorObjectIfPending is called. Every scene load resets to
 * view mode.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class EditorManager : MonoBehaviour
{
	[SerializeField] private GameObject editorModeObject;
	[SerializeField] private TextMeshProUGUI modeText;
	[SerializeField] private float fadeDelay = 3f;

	private Coroutine fadeCoroutine;
	private bool pendingEditorObjectHide;

	public static EditorManager Instance { get; private set; }
	public bool IsEditorMode { get; private set; }

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	private static void Initialize()
	{
		if (Instance == null)
		{
			GameObject go = new GameObject("EditorManager");
			Instance = go.AddComponent<EditorManager>();
			DontDestroyOnLoad(go);
		}
	}

	void OnEnable()
	{
		SceneManager.sceneLoaded += OnSceneLoaded;
	}

	void OnDisable()
	{
		SceneManager.sceneLoaded -= OnSceneLoaded;
	}

	private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
	{
		// Each newly loaded scene starts in view mode with the label object hidden.
		IsEditorMode = false;
		if (editorModeObject != null)
			editorModeObject.SetActive(false);
	}

	private void ToggleEditorMode()
	{
		IsEditorMode = !IsEditorMode;
		ShowModeText();
	}

	public void SetViewMode()
	{
		IsEditorMode = false;
	}

	void Update()
	{
		if (InputBlocker.IsInputBlocked) return;

		if (Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame)
		{
			ToggleEditorMode();
		}
	}

	private void ShowModeText()
	{
		if (modeText == null) return;

		modeText.text = IsEditorMode ? "EDITOR MODE" : "VIEW MODE";
		if (editorModeObject != null)
			editorModeObject.SetActive(true);

		// Stopping the running fade restarts the timer, so quick toggles keep the label at full
		// alpha.
		if (fadeCoroutine != null)
		{
			StopCoroutine(fadeCoroutine);
		}
		fadeCoroutine = StartCoroutine(FadeText());
	}

	private IEnumerator FadeText()
	{
		Color color = modeText.color;
		color.a = 1f;
		modeText.color = color;

		yield return new WaitForSeconds(fadeDelay);

		float elapsed = 0f;
		float fadeDuration = 0.5f;
		while (elapsed < fadeDuration)
		{
			elapsed += Time.deltaTime;
			// Linear fade; for example, 0.25 s into the half second gives alpha 0.5.
			color.a = Mathf.Lerp(1f, 0f, elapsed / fadeDuration);
			modeText.color = color;
			yield return null;
		}

		if (editorModeObject != null)
		{
			// With the import menu open the object stays visible, and the hide is recorded for
			// later.
			if (ImportManager.Instance != null && ImportManager.Instance.IsMenuOpen)
			{
				pendingEditorObjectHide = true;
			}
			else
			{
				editorModeObject.SetActive(false);
			}
		}
	}

	public void ShowEditorObjectForMenu()
	{
		if (editorModeObject != null)
			editorModeObject.SetActive(true);
	}

	public void HideEditorObjectIfPending()
	{
		// Hides the object only if a fade ended while the menu was open, then clears the flag.
		if (pendingEditorObjectHide && editorModeObject != null)
		{
			editorModeObject.SetActive(false);
			pendingEditorObjectHide = false;
		}
	}
}
