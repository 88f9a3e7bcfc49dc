using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Forwards clicks on a label to its owning QuizOptionToggle.
/// </summary>
public class LabelClickForwarder : MonoBehaviour, IPointerClickHandler
{
    private QuizOptionToggle target;

    public void SetTarget(QuizOptionToggle toggleTarget)
    {
        target = toggleTarget;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A label click is handled as a click on the owning option, including double-click
        // detection.
        if (target != null)
            target.OnPointerClick(eventData);
    }
}
