/*
 * Serves as a base for content that places items on the surface of a sphere around the camera and
 * lets the user click or drag them. Subclasses call BaseStart and BaseUpdate from their own Unity
 * callbacks and supply OnClick, OnDragEnd and ReloadWithDelay. Each update keeps the item parent
 * at the camera position, turns every item to face the camera, and then handles the mouse. Outside
 * editor mode, a press on an item calls OnClick. In editor mode, a short press cycles the item's
 * icon, while a longer hold drags the item over the sphere and reports where it ends through
 * OnDragEnd.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public abstract class SphericalContentBase : MonoBehaviour
{
    [SerializeField] protected GameObject sphere;
    [SerializeField] protected CurrentSceneIndex currentSceneIndex;
    [SerializeField] protected Transform mainCamera;
    [SerializeField] protected Transform itemParent;

    protected Transform currentlyDragging;
    protected string draggingItemName;
    protected float clickStartTime;
    protected bool isPotentialClick;
    protected int loadedSceneIndex = -1;
    /// <summary>
    /// The x scale is taken as the diameter, so a scale of 10 gives a radius of 5.
    /// </summary>
    protected float sphereRadius => sphere.transform.localScale.x / 2;
    /// <summary>
    /// In seconds: a press released sooner than this counts as a click rather than a drag.
    /// </summary>
    protected const float clickThreshold = 0.25f;

    protected virtual void BaseStart()
    {
        if (currentSceneIndex != null)
            loadedSceneIndex = currentSceneIndex.sceneIndex;
    }

    protected virtual void BaseUpdate()
    {
        if (itemParent != null && mainCamera != null)
            itemParent.position = mainCamera.position;

        RotateToCamera();
        HandleDragging();
    }

    private void HandleDragging()
    {
        var mouse = Mouse.current;
        if (mouse == null) return;

        // While input is blocked no new press is taken, and an ongoing drag is dropped further
        // down.
        if (mouse.leftButton.wasPressedThisFrame && !InputBlocker.IsInputBlocked)
        {
            Transform hit = Raycast(mouse);
            if (hit != null)
            {
                if (EditorManager.Instance.IsEditorMode)
                {
                    currentlyDragging = hit;
                    draggingItemName = hit.name;
                    clickStartTime = Time.time;
                    isPotentialClick = true;
                }
                else
                {
                    OnClick(hit);
                }
            }
        }

        // Outside editor mode nothing is dragged, so the hold and release steps are skipped.
        if (!EditorManager.Instance.IsEditorMode) return;

        if (mouse.leftButton.isPressed && currentlyDragging != null)
        {
            if (InputBlocker.IsInputBlocked)
            {
                ResetDrag();
                return;
            }
            
            // Once a hold passes the threshold it stays a drag. At 0.3 s the item starts following
            // the pointer.
            if (Time.time - clickStartTime > clickThreshold)
                isPotentialClick = false;

            if (!isPotentialClick)
                currentlyDragging.position = sphere.transform.position + GetRayDirection(mouse) * sphereRadius;
        }

        if (mouse.leftButton.wasReleasedThisFrame && currentlyDragging != null)
        {
            // A release at exactly the threshold, with the click flag still set, takes neither
            // branch and only resets.
            if (isPotentialClick && Time.time - clickStartTime < clickThreshold)
            {
                var cycler = currentlyDragging.GetComponentInChildren<IconCycler>();
                cycler?.CycleNext();
            }
            else if (!isPotentialClick)
            {
                // The name captured at press time identifies the item for the subclass.
                OnDragEnd(draggingItemName, currentlyDragging.position);
            }
            ResetDrag();
        }
    }

    protected Transform Raycast(Mouse mouse)
    {
        if (!Physics.Raycast(Camera.main.ScreenPointToRay(mouse.position.ReadValue()), out RaycastHit hit))
            return null;

        // A hit on a collider outside itemParent gives null.
        return GetRoot(hit.transform);
    }

    protected Transform GetRoot(Transform hit)
    {
        // Walks up from the hit to the ancestor whose parent is itemParent. A hit on a deep child
        // of an item therefore selects the whole item.
        Transform current = hit;
        while (current != null)
        {
            if (current.parent == itemParent)
                return current;
            current = current.parent;
        }
        return null;
    }

    protected Vector3 GetRayDirection(Mouse mouse)
    {
        return Camera.main.ScreenPointToRay(mouse.position.ReadValue()).direction.normalized;
    }

    protected void RotateToCamera()
    {
        if (itemParent == null || mainCamera == null) return;

        foreach (Transform item in itemParent)
        {
            item.LookAt(mainCamera);
            // LookAt points the forward axis at the camera, and the half turn flips it to point
            // away from the camera.
            item.Rotate(0, 180, 0);
        }
    }

    protected void ResetDrag()
    {
        currentlyDragging = null;
        draggingItemName = "";
        isPotentialClick = false;
    }

    protected void ClearItems()
    {
        if (itemParent == null) return;
        foreach (Transform child in itemParent)
            Destroy(child.gameObject);
    }

    protected Vector3 GetDirectionFromLocation(float[] location)
    {
        // Only the first three values are used, and they are normalized. Distance comes from the
        // radius, not from the stored length.
        return new Vector3(location[0], location[1], location[2]).normalized;
    }

    protected abstract void OnClick(Transform root);
    protected abstract void OnDragEnd(string itemName, Vector3 worldPosition);
    protected abstract System.Collections.IEnumerator ReloadWithDelay();
}
