/*
 * Keeps the screen black while a simulation's assets load, then fades in. Start waits a frame,
 * then loads icons and model scales from the simulation folder. When there are scenes, it waits
 * for the skybox and media loaders to exist and runs their preloads in order. It fades out last.
 */
using System.Collections;
using UnityEngine;

public class ScenePreloader : MonoBehaviour
{
    [SerializeField] private float fadeDuration = 0.5f;

    private void Awake()
    {
        FadeCanvas.Instance.EnsureBlack();
    }

    private IEnumerator Start()
    {
        yield return null;

        if (SimulationManager.Instance != null)
        {
            IconsManager.Instance?.LoadForSimulation(SimulationManager.Instance.folderPath);
            ModelScale.Instance?.LoadForSimulation(SimulationManager.Instance.folderPath);
        }

        if (SimulationManager.Instance != null && SimulationManager.Instance.scenes != null && SimulationManager.Instance.scenes.Length > 0)
        {
            // Polls once per frame until LoadSkybox has an instance.
            while (LoadSkybox.Instance == null)
                yield return null;

            yield return LoadSkybox.Instance.LoadInitialSkybox();
            yield return LoadSkybox.Instance.PreloadAll();

            while (MediaContentDisplayer.Instance == null)
                yield return null;

            yield return MediaContentDisplayer.Instance.PreloadAll();
        }
        else
        {
            // Even with no scenes, it waits for the end of the frame before fading.
            yield return new WaitForEndOfFrame();
        }

        FadeCanvas.Instance.FadeOut(fadeDuration);
    }
}
