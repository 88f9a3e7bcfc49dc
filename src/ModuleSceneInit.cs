using UnityEngine;
using System.Collections;

/// <summary>
/// Initializes ModuleScene with fade effect when scene loads.
/// Attach to a GameObject in ModuleScene or call from a persistent manager.
/// </summary>
public class ModuleSceneInit : MonoBehaviour
{
    [SerializeField] private float fadeDuration = 0.5f;
    
    private IEnumerator Start()
    {
        // The half-second delay lets the scene settle before the fade reveals it.
        yield return new WaitForSeconds(0.5f);
        FadeCanvas.Instance.FadeOut(fadeDuration);
    }
}
