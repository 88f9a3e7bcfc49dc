using UnityEngine;

/// <summary>
/// Simple script to animate a refresh icon on a UI button.
/// Attach to the icon GameObject and call StartSpinning/StopSpinning from your button's onClick event.
/// </summary>
public class RefreshIcon : MonoBehaviour
{
    [SerializeField] private RectTransform iconTransform;
    [SerializeField] private float rotationSpeed = 200f;

    private bool isSpinning = false;

    /// <summary>
    /// Start the spinning animation (call from button onClick event)
    /// </summary>
    public void StartSpinning()
    {
        isSpinning = true;
    }

    /// <summary>
    /// Stop the spinning animation (call when refresh completes)
    /// </summary>
    public void StopSpinning()
    {
        // Stopping snaps the icon back to zero rotation, so it always rests upright.
        isSpinning = false;
        // Reset rotation to starting position
        if (iconTransform != null)
            iconTransform.localRotation = Quaternion.identity;
    }

    void Update()
    {
        if (!isSpinning || iconTransform == null)
            return;

        // Rotate clockwise
        iconTransform.Rotate(0, 0, -rotationSpeed * Time.deltaTime);
    }
}
