/*
 * Connects buttons set up in the Inspector to scene loads with a fade. Start wires each button and
 * fades the screen out; a click fades in, waits, loads the scene asynchronously, pauses briefly
 * and fades out.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections; 
using System.Collections.Generic; 

/// <summary>
/// Pairs a button with the build index it loads.
/// </summary>
[System.Serializable]
public class SceneButton
{
     public Button button;
     public int sceneNumber;
}

public class SceneTransition : MonoBehaviour
{
    [SerializeField] private float fadeDuration = 0.5f; 
    [SerializeField] private List<SceneButton> sceneButtons;  

    private void Start()
    {
        InitializeButtons();
        FadeCanvas.Instance.FadeOut(fadeDuration);
    }

    private void InitializeButtons()
    {
        foreach (SceneButton sceneButton in sceneButtons)
        {
            if (sceneButton.button != null)
            {
                // Copying the value into a local gives each lambda its own scene number.
                int currentScene = sceneButton.sceneNumber;
                sceneButton.button.onClick.AddListener(() => OnSceneButtonClick(currentScene));
            }
        }
    }

    private void OnSceneButtonClick(int sceneNumber)
    {
        StartCoroutine(TransitionToScene(sceneNumber));
    }

    private IEnumerator TransitionToScene(int sceneNumber)
    {
        FadeCanvas.Instance.FadeIn(fadeDuration);
        yield return new WaitForSeconds(fadeDuration);
        AsyncOperation loadOperation = SceneManager.LoadSceneAsync(sceneNumber);
        while (!loadOperation.isDone)
        {
            yield return null;
        }
        // These last steps run only if this component still exists after the new scene loads.
        yield return new WaitForSeconds(0.1f);
        FadeCanvas.Instance.FadeOut(fadeDuration);
    }

    private void OnDestroy()
    {
        foreach (SceneButton sceneButton in sceneButtons)
        {
            if (sceneButton.button != null)
            {
                // RemoveAllListeners also drops any listeners that other code added to these
                // buttons.
                sceneButton.button.onClick.RemoveAllListeners();
            }
        }
    }
}
