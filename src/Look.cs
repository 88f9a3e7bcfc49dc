using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using System.Collections.Generic;

/// <summary>
/// Drag-to-look: horizontal drag turns the body, vertical drag tilts this transform, and both ease
/// toward their targets.
/// </summary>
public class Look : MonoBehaviour
{
    [SerializeField] private Transform playerBody;
    [SerializeField] private float dragSensitivity = 0.2f;
    [SerializeField] private float smoothSpeed = 10f;
    [SerializeField] private GameObject contentDisplayerPanel;

    private Vector2 lastMousePosition;
    private bool isDragging = false;

    private float xRotation = 0f;
    private float targetXRotation = 0f;
    private float targetYRotation = 0f;
    private float currentYRotation = 0f;

    void Update()
    {
        if (InputBlocker.IsInputBlocked)
            return;

        // A press that starts over the content panel never begins a drag, so using that UI does
        // not turn the view.
        if (Mouse.current.leftButton.wasPressedThisFrame && !IsPointerOverContentDisplayer())
        {
            isDragging = true;
            lastMousePosition = Mouse.current.position.ReadValue();
        }

        // Release is checked even when the press started over the panel, so a drag always ends on
        // release. The button's state is read, not the release event, so a release made while
        // input was blocked also ends it.
        if (!Mouse.current.leftButton.isPressed)
            isDragging = false;

        if (isDragging)
        {
            Vector2 currentMousePosition = Mouse.current.position.ReadValue();
            Vector2 delta = currentMousePosition - lastMousePosition;

            // With sensitivity 0.2, a 50-pixel drag to the right adds 10 degrees to the yaw
            // target.
            targetYRotation += delta.x * dragSensitivity;
            targetXRotation -= delta.y * dragSensitivity;
            // Pitch is clamped to straight up or straight down so the view cannot flip over; yaw
            // is left unbounded.
            targetXRotation = Mathf.Clamp(targetXRotation, -90f, 90f);


            lastMousePosition = currentMousePosition;
        }

        // The lerp factor scales with frame time, so easing keeps running after a drag ends until
        // the angles reach their targets.
        xRotation = Mathf.Lerp(xRotation, targetXRotation, smoothSpeed * Time.deltaTime);
        currentYRotation = Mathf.Lerp(currentYRotation, targetYRotation, smoothSpeed * Time.deltaTime);

        transform.localRotation = Quaternion.Euler(xRotation, 0f, 0f);
        playerBody.rotation = Quaternion.Euler(0f, currentYRotation, 0f);
    }


    /// <summary>
    /// Returns true if the pointer is currently over the ContentDisplayer panel.
    /// </summary>
    private bool IsPointerOverContentDisplayer()
    {
        // A missing or hidden panel never blocks dragging.
        if (contentDisplayerPanel == null || !contentDisplayerPanel.activeInHierarchy)
            return false;

        var pointerData = new PointerEventData(EventSystem.current)
        {
            position = Mouse.current.position.ReadValue()
        };

        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerData, results);

        foreach (var result in results)
        {
            // If the hit object is the panel itself or a child of it, treat as interaction with UI
            if (result.gameObject == contentDisplayerPanel ||
                result.gameObject.transform.IsChildOf(contentDisplayerPanel.transform))
            {
                return true;
            }
        }

        return false;
    }
}
