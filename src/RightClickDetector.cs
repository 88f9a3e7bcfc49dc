/*
 * On each frame with a right mouse press inside this RectTransform, opens RightClickMenu at the
 * cursor, passing the four callbacks set by the owning code.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class RightClickDetector : MonoBehaviour
{
    public System.Action OnDelete;
    public System.Action OnRename;
    public System.Action OnReplace;
    public System.Action OnUnlink;

    private RectTransform rectTransform;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    void Update()
    {
        if (Mouse.current.rightButton.wasPressedThisFrame)
        {
            Vector2 mousePos = Mouse.current.position.ReadValue();
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            // corners[0] is bottom-left and corners[2] is top-right. Comparing them with screen
            // pixels matches where world corners equal screen coordinates, as on a Screen Space -
            // Overlay canvas.
            if (mousePos.x >= corners[0].x && mousePos.x <= corners[2].x &&
                mousePos.y >= corners[0].y && mousePos.y <= corners[2].y)
            {
              RightClickMenu.Instance?.Show(mousePos, OnDelete, OnRename, OnReplace, OnUnlink);
            }
        }
    }
}
