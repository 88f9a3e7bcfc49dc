using UnityEngine;

/// <summary>
/// Global auto-close settings that survive scene loads. If no scene provides an instance,
/// EnsureExists makes one with the default values.
/// </summary>
public class DisplayAutoClose : MonoBehaviour
{
	[SerializeField] private bool autoCloseEnabled = true;
	[SerializeField] private float closeThresholdPercentage = 0.3f;

	public static DisplayAutoClose Instance { get; private set; }
	public bool AutoCloseEnabled => autoCloseEnabled;
	public float CloseThresholdPercentage => closeThresholdPercentage;

	private void Awake()
	{
		if (Instance == null)
		{
			Instance = this;
			DontDestroyOnLoad(gameObject);
		}
		else
		{
			// A later scene's copy takes over with the current setting, so that the scene's toggle,
			// wired to this copy, reaches the instance in use.
			autoCloseEnabled = Instance.autoCloseEnabled;
			Destroy(Instance.gameObject);
			Instance = this;
			DontDestroyOnLoad(gameObject);
		}
	}

	public void SetAutoClose(bool enabled)
	{
		autoCloseEnabled = enabled;
	}

	public static void EnsureExists()
	{
		if (Instance == null)
		{
			GameObject go = new GameObject("DisplayAutoClose");
			// AddComponent runs Awake at once, so Instance is set by the time this returns.
			go.AddComponent<DisplayAutoClose>();
		}
	}
}
