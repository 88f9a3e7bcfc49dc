/*
 * Keeps a scene index at 0 while SimulationManager has no scenes and at 1 otherwise, checking
 * every frame. A change after Start makes LoadSkybox reload the skybox.
 */
using UnityEngine;

public class CurrentSceneIndex : MonoBehaviour
{
	[SerializeField] private int _sceneIndex;
	private bool isInitialized = false;

	public int sceneIndex
	{
		get => _sceneIndex;
		set
		{
			if (_sceneIndex != value)
			{
				_sceneIndex = value;
				// Start writes the field directly and sets isInitialized afterwards, so the first
				// value triggers no reload.
				if (isInitialized)
				{
					OnSceneIndexChanged();
				}
			}
		}
	}

	void Start()
	{
		if (SimulationManager.Instance == null ||
			SimulationManager.Instance.scenes == null ||
			SimulationManager.Instance.scenes.Length == 0)
		{
			_sceneIndex = 0;
		}
		else
		{
			_sceneIndex = 1;
		}
		isInitialized = true;
	}

	void Update()
	{
		if (SimulationManager.Instance == null ||
			SimulationManager.Instance.scenes == null ||
			SimulationManager.Instance.scenes.Length == 0)
		{
			if (sceneIndex != 0)
			{
				sceneIndex = 0;
			}
		}
		else
		{
			if (sceneIndex == 0)
			{
				sceneIndex = 1;
			}
		}
	}

	private void OnSceneIndexChanged()
	{
		if (LoadSkybox.Instance != null)
		{
			LoadSkybox.Instance.ReloadSkybox();
		}
	}
}
