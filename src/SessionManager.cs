/*
 * Keeps the logged-in session in a persistent singleton. Login and StudentLogin POST JSON
 * credentials, store the tokens and user from the response, start the refresh loop and raise
 * OnLoginSuccess. On failure they raise OnLoginFailed, using the server's error text when there is
 * any. The refresh loop renews the tokens every 13 minutes and clears the session if a refresh
 * fails. Logout asks the server to drop the refresh token, then clears the local state.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Text;

/// <summary>
/// These shapes are read and written by JsonUtility, which matches JSON keys to public field names
/// exactly, so renaming a field changes the wire format.
/// </summary>
[System.Serializable]
public class LoginRequest
{
    public string email;
    public string password;
}

[System.Serializable]
public class StudentLoginRequest
{
    public string identifier;
    public string password;
}

[System.Serializable]
public class LoginError
{
    public string error;
}

[System.Serializable]
public class LoginResponse
{
    public string token;
    public string refreshToken;
    public UserData user;
}

[System.Serializable]
public class UserData
{
    public int id;
    public string email;
    public string username;
    public int school_id;
    public string subject;
    public int role;
}

[System.Serializable]
public class RefreshRequest
{
    public string refreshToken;
}

[System.Serializable]
public class RefreshResponse
{
    public string token;
    public string refreshToken;
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager Instance { get; private set; }

    [SerializeField] private string apiUrl = "https://api-server.example";

    public string Token { get; private set; }
    public string RefreshToken { get; private set; }
    public UserData User { get; private set; }

    public event System.Action OnLoginSuccess;
    public event System.Action<string> OnLoginFailed;

    /// <summary>
    /// Login state depends only on User, not on whether a token is present.
    /// </summary>
    public bool IsLoggedIn => User != null;
    public bool IsStudent => User != null && User.role == 5;
    /// <summary>
    /// A student with id 42 gives "student:42", any other user gives "user:42", and no user gives
    /// "".
    /// </summary>
    public string OwnerId => User != null ? (IsStudent ? $"student:{User.id}" : $"user:{User.id}") : "";

    private Coroutine refreshCoroutine;

    /// <summary>
    /// The first instance wins. Later duplicates, for example from reloading a scene that holds
    /// one, destroy their whole GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void Login(string email, string password)
    {
        StartCoroutine(LoginCoroutine(email, password));
    }

    public void StudentLogin(string identifier, string password)
    {
        StartCoroutine(StudentLoginCoroutine(identifier, password));
    }

    private IEnumerator StudentLoginCoroutine(string identifier, string password)
    {
        string url = $"{apiUrl}/auth/student-login";

        // A null password is replaced with an empty string, since student IDs may be sent without
        // one.
        string json = JsonUtility.ToJson(new StudentLoginRequest { identifier = identifier, password = password ?? "" });

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.timeout = 15;

            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                string msg = "Login failed";
                // If the body is not JSON, FromJson throws; the catch keeps the generic message.
                try
                {
                    LoginError err = JsonUtility.FromJson<LoginError>(www.downloadHandler.text);
                    if (!string.IsNullOrEmpty(err.error))
                        msg = err.error;
                }
                catch { }

                OnLoginFailed?.Invoke(msg);
                yield break;
            }

            LoginResponse response = JsonUtility.FromJson<LoginResponse>(www.downloadHandler.text);
            // The session is stored before the event fires, so subscribers already see Token and
            // User.
            SetSession(response);
            StartRefreshTimer();
            OnLoginSuccess?.Invoke();
        }
    }

    private IEnumerator LoginCoroutine(string email, string password)
    {
        string url = $"{apiUrl}/auth/login";

        string json = JsonUtility.ToJson(new LoginRequest { email = email, password = password });

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.timeout = 15;

            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                string msg = "Login failed";
                try
                {
                    LoginError err = JsonUtility.FromJson<LoginError>(www.downloadHandler.text);
                    if (!string.IsNullOrEmpty(err.error))
                        msg = err.error;
                }
                catch { }

                // Used only when the server sent no error text. A 401 with an empty body, for
                // example, is a ProtocolError and becomes "Server error (401)".
                if (msg == "Login failed")
                {
                    switch (www.result)
                    {
                        case UnityWebRequest.Result.ConnectionError:
                            msg = "No internet connection";
                            break;
                        case UnityWebRequest.Result.ProtocolError:
                            msg = $"Server error ({www.responseCode})";
                            break;
                        case UnityWebRequest.Result.DataProcessingError:
                            msg = "Data processing error";
                            break;
                        default:
                            msg = $"Login failed ({www.error})";
                            break;
                    }
                }

                Debug.Log($"Login failed: {msg} | HTTP {www.responseCode} | {www.downloadHandler.text}");
                OnLoginFailed?.Invoke(msg);
                yield break;
            }

            LoginResponse response = JsonUtility.FromJson<LoginResponse>(www.downloadHandler.text);
            SetSession(response);
            StartRefreshTimer();
            OnLoginSuccess?.Invoke();
        }
    }

    /// <summary>
    /// Replaces all three values together. It does not start the refresh loop; the login coroutines
    /// do that after calling it.
    /// </summary>
    public void SetSession(LoginResponse response)
    {
        Token = response.token;
        RefreshToken = response.refreshToken;
        User = response.user;
    }

    private void StartRefreshTimer()
    {
        // Stopping first keeps a second login from running two refresh loops.
        StopRefreshTimer();
        refreshCoroutine = StartCoroutine(RefreshLoop());
    }

    private void StopRefreshTimer()
    {
        if (refreshCoroutine != null)
        {
            StopCoroutine(refreshCoroutine);
            refreshCoroutine = null;
        }
    }

    /// <summary>
    /// Waits 13 × 60 = 780 seconds of scaled time, then checks again that a user and refresh token
    /// exist. The nested StartCoroutine makes the loop wait for each refresh to finish. The loop
    /// ends once Clear sets User to null.
    /// </summary>
    private IEnumerator RefreshLoop()
    {
        while (IsLoggedIn)
        {
            yield return new WaitForSeconds(13 * 60);

            if (!IsLoggedIn || string.IsNullOrEmpty(RefreshToken))
                yield break;

            yield return StartCoroutine(RefreshTokenCoroutine());
        }
    }

    private IEnumerator RefreshTokenCoroutine()
    {
        string url = $"{apiUrl}/auth/refresh";

        string json = JsonUtility.ToJson(new RefreshRequest { refreshToken = RefreshToken });

        using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.timeout = 15;

            yield return www.SendWebRequest();

            // On success both tokens are replaced and User is kept.
            if (www.result == UnityWebRequest.Result.Success)
            {
                RefreshResponse response = JsonUtility.FromJson<RefreshResponse>(www.downloadHandler.text);
                Token = response.token;
                RefreshToken = response.refreshToken;
            }
            else
            {
                Debug.LogWarning("Token refresh failed: " + www.downloadHandler.text);
                // Clear stops the refresh loop that is waiting on this coroutine; the loop would
                // also exit because IsLoggedIn becomes false.
                Clear();
            }
        }
    }

    public void Logout()
    {
        StartCoroutine(LogoutCoroutine());
    }

    /// <summary>
    /// Stops the refresh loop first so no refresh runs during logout. The server's reply is
    /// ignored, and Clear runs whether or not the request succeeds.
    /// </summary>
    private IEnumerator LogoutCoroutine()
    {
        StopRefreshTimer();

        if (!string.IsNullOrEmpty(RefreshToken))
        {
            string url = $"{apiUrl}/auth/logout";
            string json = JsonUtility.ToJson(new RefreshRequest { refreshToken = RefreshToken });

            using (UnityWebRequest www = new UnityWebRequest(url, "POST"))
            {
                www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                www.downloadHandler = new DownloadHandlerBuffer();
                www.SetRequestHeader("Content-Type", "application/json");
                www.timeout = 10;

                yield return www.SendWebRequest();
            }
        }

        Clear();
    }

    public void Clear()
    {
        StopRefreshTimer();
        Token = null;
        RefreshToken = null;
        User = null;
    }

    private void OnDestroy()
    {
        StopRefreshTimer();
    }
}
