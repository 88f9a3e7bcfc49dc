/*
 * Persistent singleton for the IsOffline flag. Only the first instance is kept; later copies
 * destroy themselves.
 */
using UnityEngine;

public class SessionState : MonoBehaviour
{
    public static SessionState Instance { get; private set; }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public bool IsOffline { get; set; }
}
