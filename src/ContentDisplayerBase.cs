/*
 * Base for panels that show media. Subclasses supply Panel and call BaseAwake and BaseUpdate from
 * their own Unity callbacks. OpenPanel and ClosePanel scale the panel in and out with a coroutine.
 * While the panel is open, Escape closes it, and when auto-close is on, the panel also closes once
 * currentMediaTransform's screen position drifts too far from the screen centre.
 */
using System.Collections;
using UnityEngine;

public abstract class ContentDisplayerBase : MonoBehaviour
{
	/// <summary>
	/// Seconds, measured in unscaled time.
	/// </summary>
	[SerializeField] protected float animationDuration = 0.3f;
	protected bool isAnimating = false;
	protected bool isOpen = false;
	/// <summary>
	/// Raised by each AnimatePanel run, so only the newest run finishes.
	/// </summary>
	int animationRun;

	protected Transform currentMediaTransform;
	/// <summary>
	/// Baseline screen distance filled by SetInitialDistance from currentMediaTransform;
	/// CheckPrefabDistance compares against it.
	/// </summary>
	protected float initialDistanceFromCenter;
	protected Camera mainCamera;

	protected abstract GameObject Panel { get; }

	protected virtual void BaseAwake()
	{
		DisplayAutoClose.EnsureExists();
		mainCamera = Camera.main;
	}

	protected virtual void BaseUpdate()
	{
		if (!isOpen) return;

		// Escape is ignored while the panel is animating.
		if (UnityEngine.InputSystem.Keyboard.current != null &&
		    UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame &&
		    !isAnimating)
		{
			OnEscapePressed();
		}

		if (currentMediaTransform != null && mainCamera != null &&
		    DisplayAutoClose.Instance != null && DisplayAutoClose.Instance.AutoCloseEnabled)
		{
			CheckPrefabDistance();
		}
	}

	protected virtual void OnEscapePressed()
	{
		ClosePanel();
	}

	protected void SetInitialDistance()
	{
		if (currentMediaTransform == null || mainCamera == null) return;

		Vector3 screenPoint = mainCamera.WorldToScreenPoint(currentMediaTransform.position);
		Vector2 screenCenter = new Vector2(Screen.width / 2f, Screen.height / 2f);
		initialDistanceFromCenter = Vector2.Distance(
			new Vector2(screenPoint.x, screenPoint.y),
			screenCenter
		);
	}

	protected void CheckPrefabDistance()
	{
		Vector3 screenPoint = mainCamera.WorldToScreenPoint(currentMediaTransform.position);
		Vector2 screenCenter = new Vector2(Screen.width / 2f, Screen.height / 2f);
		float currentDistance = Vector2.Distance(new Vector2(screenPoint.x, screenPoint.y), screenCenter);

		// For example, a width of 1920 and a percentage of 0.3 give 576 px; media that started 100
		// px off centre closes the panel beyond 676 px.
		float threshold = Screen.width * DisplayAutoClose.Instance.CloseThresholdPercentage;

		if (currentDistance > initialDistanceFromCenter + threshold)
		{
			ClosePanel();
		}
	}

	protected void OpenPanel()
	{
		isOpen = true;
		if (Panel != null)
		{
			Panel.SetActive(true);
			// The panel starts at zero scale so the opening animation grows it from nothing.
			Panel.transform.localScale = Vector3.zero;
			StartCoroutine(AnimatePanel(Vector3.zero, Vector3.one));
		}
	}

	public void Close()
	{
		if (isOpen)
		{
			ClosePanel();
		}
	}

	protected virtual void ClosePanel()
	{
		isOpen = false;
        // Clearing the transform stops the distance checks in BaseUpdate.
        currentMediaTransform = null;
		StartCoroutine(AnimatePanel(Vector3.one, Vector3.zero, OnPanelClosed));
	}

	protected virtual void OnPanelClosed()
	{
		Panel?.SetActive(false);
	}

	protected IEnumerator AnimatePanel(Vector3 from, Vector3 to, System.Action onComplete = null)
	{
		// A newer open or close takes the panel over; this one then ends without its callback.
		int run = ++animationRun;
		isAnimating = true;
		float elapsed = 0f;

		while (elapsed < animationDuration)
		{
			// Unscaled time keeps the animation running when the time scale is zero.
			elapsed += Time.unscaledDeltaTime;
			float t = Mathf.Clamp01(elapsed / animationDuration);
			// Cubic ease-out: t = 0.5 gives 0.875, so the motion slows near the end.
			float smoothT = 1f - Mathf.Pow(1f - t, 3f);

			if (Panel != null)
			{
				Panel.transform.localScale = Vector3.Lerp(from, to, smoothT);
			}

			yield return null;
			if (run != animationRun) yield break;
		}

		if (Panel != null)
		{
			Panel.transform.localScale = to;
		}

		isAnimating = false;
		// The callback runs only for a run that was not taken over, so an interrupted close never
		// deactivates the panel.
		onComplete?.Invoke();
	}
}
