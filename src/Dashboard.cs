/*
 * Runs a teacher's live classroom session over a WebSocket. Starting a session connects, sends the
 * login token, asks for the typed classroom once the server confirms, and on session_created shows
 * the roster. Message, close and error callbacks are queued through MainThread.Run, so their
 * handlers touch UI only in Update. Pushing a dropdown choice sends a download command; students'
 * download reports are then collected by username, and Jump In unlocks once every joined student
 * has reported. The management button trades the session token for a web token and opens the
 * portal in a browser.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;

/// <summary>
/// These are JsonUtility shapes of server messages. Each message is first read as WSMessage for its
/// type, then read again as the matching class; fields absent from the JSON keep defaults, so the
/// lists can arrive null.
/// </summary>
[Serializable] public class WSMessage { public string type; }
[Serializable] public class SessionCreatedMessage { public string type, school, classroom; public List<StudentRoster> students, joined; }
[Serializable] public class StudentRoster { public int id; public string username; }
[Serializable] public class StudentUpdateMessage { public string type; public int id; public string username; public List<StudentRoster> joined; }
[Serializable] public class StudentMessageData { public string type; }
[Serializable] public class StudentMessageReceived { public string type; public int id; public string username; public StudentMessageData data; }
[Serializable] public class ErrorMessage { public string type, message; }

public class Dashboard : MonoBehaviour
{
    [SerializeField] private string reactSiteUrl = "https://portal.example";
    [SerializeField] private string helpUrl = "https://help.example";
    [SerializeField] private string sessionsUrl = "https://sessions.example";

    [SerializeField] private TMP_Text usernameText;
    [SerializeField] private Button startVRSessionButton;
    [SerializeField] private GameObject startSessionPanel;
    [SerializeField] private TMP_InputField classroomInput;
    [SerializeField] private Button startSessionButton;
    [SerializeField] private Button closeStartSessionButton;
    [SerializeField] private TMP_Text sessionLoadingText;
    [SerializeField] private GameObject studentSessionPanel;
    [SerializeField] private GameObject studentEntryPrefab;
    [SerializeField] private Transform studentContent;
    [SerializeField] private Button endSessionButton;
    [SerializeField] private TMP_Dropdown contentDropdown;
    [SerializeField] private Button pushContentButton;
    [SerializeField] private Button jumpInButton;
    [SerializeField] private Button managementButton;
    [SerializeField] private Button helpButton;

    /// <summary>
    /// Null whenever no session connection should exist. The close callback relies on this to tell
    /// a session the user already ended from a server close.
    /// </summary>
    private WebSocketConnection ws;
    private bool sessionActive = false;
    private List<StudentRoster> roster = new List<StudentRoster>();
    /// <summary>
    /// Joined and downloaded students are tracked by username, not by roster id.
    /// </summary>
    private List<string> joinedStudents = new List<string>();
    private List<string> downloadedStudents = new List<string>();
    /// <summary>
    /// Parallel to the dropdown shifted by one: entry i here is dropdown option i + 1, after the
    /// placeholder.
    /// </summary>
    private List<ContentOption> contentOptions = new List<ContentOption>();
    private string currentClassroom;
    /// <summary>
    /// Set by a push and required before Jump In can turn on; reset with each new session.
    /// </summary>
    private bool contentPushed = false;


    /// <summary>
    /// Wires the dashboard's buttons.
    /// </summary>
    void Start()
    {
        if (SessionManager.Instance != null && SessionManager.Instance.IsLoggedIn)
            usernameText.text = $"Welcome Back {SessionManager.Instance.User.username}!";

        startSessionPanel.SetActive(false);
        studentSessionPanel.SetActive(false);
        startVRSessionButton.onClick.AddListener(OnStartVRSessionClicked);
        startSessionButton.onClick.AddListener(OnStartSession);
        // The close, management and help buttons may be unassigned, so only they are null-checked.
        closeStartSessionButton?.onClick.AddListener(OnCloseStartSessionClicked);

        endSessionButton.onClick.AddListener(OnEndSession);
        pushContentButton.onClick.AddListener(OnPushContent);
        jumpInButton.onClick.AddListener(OnJumpIn);
        managementButton?.onClick.AddListener(OnManagementClicked);
        helpButton?.onClick.AddListener(() => Application.OpenURL(helpUrl.TrimEnd('/')));
        

        if (SessionState.Instance != null && SessionState.Instance.IsOffline && managementButton != null)
            managementButton.interactable = false;
    }

    void OnManagementClicked()
    {
        StartCoroutine(OpenManagementSite());
    }

    IEnumerator OpenManagementSite()
    {
        // Both early exits happen before the button is disabled, so a missing content singleton or
        // token leaves it clickable and opens nothing.
        if (GetContent.Instance == null) yield break;

        string token = SessionManager.Instance?.Token;
        if (string.IsNullOrEmpty(token)) yield break;

        // Disabled during the request so repeated clicks don't start parallel token exchanges.
        managementButton.interactable = false;

        using (UnityWebRequest www = new UnityWebRequest($"{sessionsUrl}/auth/web-token", "POST"))
        {
            
            www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + token);
            // Seconds. A timeout or failure skips to re-enabling the button without opening
            // anything.
            www.timeout = 10;

            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                WebTokenResponse res = JsonUtility.FromJson<WebTokenResponse>(www.downloadHandler.text);
                // Escaped because the token travels as a query parameter.
                string encodedToken = UnityWebRequest.EscapeURL(res.webToken);
                string url = $"{reactSiteUrl.TrimEnd('/')}/auto-login?token={encodedToken}";
                Application.OpenURL(url);
            }

            managementButton.interactable = true;
        }
    }

    void OnStartVRSessionClicked()
    {
        startSessionPanel.SetActive(true);
        classroomInput.text = "";
        classroomInput.interactable = true;
        startSessionButton.interactable = true;
        sessionLoadingText.gameObject.SetActive(false);
    }

    void OnCloseStartSessionClicked()
    {
        startSessionPanel.SetActive(false);
    }

    void OnStartSession()
    {

        // Whitespace-only input trims to empty and is ignored, leaving the form editable.
        string classroom = classroomInput.text.Trim();
        if (string.IsNullOrEmpty(classroom)) return;

        currentClassroom = classroom;
        classroomInput.interactable = false;
        startSessionButton.interactable = false;
        sessionLoadingText.gameObject.SetActive(true);
        sessionLoadingText.text = "Connecting...";

        ConnectWebSocket(classroom);
    }

    void ConnectWebSocket(string classroom)
    {
        string wsUrl = sessionsUrl.Replace("https://", "wss://").Replace("http://", "ws://");
        ws = new WebSocketConnection(wsUrl);

        // Unlike the other callbacks, this one is not routed through MainThread.Run. The token
        // goes out as the first message, and the server's reply drives the rest of the handshake.
        ws.OnOpen = () =>
        {
            sessionLoadingText.text = "Authenticating...";
            ws.Send($"{{\"type\":\"auth\",\"token\":\"{SessionManager.Instance.Token}\"}}");
        };

        // Messages come from the receive loop, so handling is queued to run in MainThread's
        // Update. classroom is the value captured when this connection was made.
        ws.OnMessage = (message) =>
        {
            MainThread.Run(() => HandleMessage(message, classroom));
        };

        ws.OnClose = () =>
        {
            MainThread.Run(() =>
            {
                // A close after the user has already ended the session finds sessionActive false,
                // so teardown does not run twice; a close by the server before the session was
                // created (ws still set) frees the start form again, as an error does.
                if (sessionActive) OnSessionClosed();
                else if (ws != null) StartCoroutine(ResetStartPanelDelayed());
            });
        };

        // Errors from a failed connect and from a failed send both land here, and both free the
        // start form after three seconds.
        ws.OnError = (error) =>
        {
            MainThread.Run(() =>
            {
                sessionLoadingText.text = $"Error: {error}";
                StartCoroutine(ResetStartPanelDelayed());
            });
        };

        ws.Connect();
    }

    static string EscapeJson(string value)
    {
        // Backslashes are doubled before quotes are escaped, so the backslash added before a quote
        // is not doubled again: say "hi" becomes say \"hi\". A null value stays null and prints as
        // nothing in the interpolated JSON.
        return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    void HandleMessage(string message, string classroom)
    {
        var baseMsg = JsonUtility.FromJson<WSMessage>(message);

        // Message types not listed below are ignored.
        switch (baseMsg.type)
        {
            case "authenticated":
                sessionLoadingText.text = "Starting session...";
                ws.Send($"{{\"type\":\"start_session\",\"classroom\":\"{EscapeJson(classroom)}\"}}");
                break;

            case "session_created":
                var sessionData = JsonUtility.FromJson<SessionCreatedMessage>(message);
                // The roster decides which rows appear; the joined and downloaded lists only
                // change their labels.
                roster = sessionData.students ?? new List<StudentRoster>();
                // Students already in the session when it is created count as joined.
                joinedStudents = sessionData.joined?.Select(s => s.username).ToList() ?? new List<string>();
                downloadedStudents.Clear();
                contentPushed = false;
                sessionActive = true;

                startSessionPanel.SetActive(false);
                startVRSessionButton.gameObject.SetActive(false);
                studentSessionPanel.SetActive(true);
                jumpInButton.gameObject.SetActive(false);

                PopulateContentDropdown();
                contentDropdown.interactable = true;
                pushContentButton.interactable = true;
                RebuildStudentList();
                break;

            case "student_joined":
            case "student_left":
                var update = JsonUtility.FromJson<StudentUpdateMessage>(message);
                // The server sends the full joined list each time, so it replaces the local list
                // rather than adding one name.
                joinedStudents = update.joined?.Select(s => s.username).ToList() ?? new List<string>();
                RebuildStudentList();
                // Joining or leaving changes who must report, so readiness is checked again.
                CheckAllDownloaded();
                break;

            case "student_message":
                var studentMsg = JsonUtility.FromJson<StudentMessageReceived>(message);
                // Only "content_downloaded" reports count, once per username; repeats and other
                // data types change nothing.
                if (studentMsg.data?.type == "content_downloaded" && !downloadedStudents.Contains(studentMsg.username))
                {
                    downloadedStudents.Add(studentMsg.username);
                    RebuildStudentList();
                    CheckAllDownloaded();
                }
                break;

            case "session_closed":
            case "session_ended":
                // Both server endings tear down like the End button does, but without sending
                // end_session.
                OnSessionClosed();
                break;

            case "error":
                var errMsg = JsonUtility.FromJson<ErrorMessage>(message);
                sessionLoadingText.text = errMsg.message;
                StartCoroutine(ResetStartPanelDelayed());
                break;
        }
    }

    void PopulateContentDropdown()
    {
        contentOptions.Clear();
        contentDropdown.ClearOptions();
        var options = new List<string> { "Select Content" };

        if (GetContent.Instance != null)
        {
            // Simulations come before modules. With two simulations and one module, the options
            // are placeholder, S1, S2, M1, and picking option 3 selects contentOptions[2], the
            // module.
            foreach (var sim in GetContent.Instance.Simulations)
            {
                // The label falls back to the folder name when metadata has no name; a
                // simulation's pushed name is contentName either way.
                string name = !string.IsNullOrEmpty(sim.metadata.name) ? sim.metadata.name : sim.metadata.contentName;
                options.Add($"[Simulation] {name}");
                contentOptions.Add(new ContentOption
                {
                    type = "simulation",
                    key = sim.metadata.key,
                    name = sim.metadata.contentName,
                    blobName = sim.name
                });
            }

            foreach (var mod in GetContent.Instance.Modules)
            {
                options.Add($"[Module] {mod.moduleName}");
                contentOptions.Add(new ContentOption
                {
                    type = "module",
                    key = mod.key,
                    name = mod.moduleName,
                    blobName = mod.fileName
                });
            }
        }

        contentDropdown.AddOptions(options);
        // Resets to the placeholder without firing the dropdown's change event.
        contentDropdown.SetValueWithoutNotify(0);
    }

    void OnPushContent()
    {
        int index = contentDropdown.value - 1; // -1 for "Select Content" placeholder
        if (index < 0 || index >= contentOptions.Count) return;

        var selected = contentOptions[index];
        // Dropdown and button stay locked after a push until the next session_created, so each
        // session allows one push.
        contentDropdown.interactable = false;
        pushContentButton.interactable = false;
        contentPushed = true;
        // Reports from an earlier push must not count toward this one.
        downloadedStudents.Clear();

        ws.Send($"{{\"type\":\"command\",\"action\":\"download_content\",\"data\":{{\"contentType\":\"{EscapeJson(selected.type)}\",\"key\":\"{EscapeJson(selected.key)}\",\"name\":\"{EscapeJson(selected.name)}\",\"blobName\":\"{EscapeJson(selected.blobName)}\"}}}}");

        RebuildStudentList();
        jumpInButton.gameObject.SetActive(true);
        // Shown but disabled until CheckAllDownloaded finds every joined student ready.
        jumpInButton.interactable = false;
    }

    void OnJumpIn()
    {
        ws?.Send("{\"type\":\"command\",\"action\":\"start\",\"data\":{}}");
    }

    void CheckAllDownloaded()
    {
        if (!contentPushed) return;

        // allJoined is true when at least one student is joined; without it, All would return true
        // on an empty list. Example: joined a, b with downloaded a gives false, and once b reports
        // it is true. If b leaves instead, joined a alone also gives true.
        bool allJoined = joinedStudents.Count > 0;
        bool allDownloaded = joinedStudents.All(s => downloadedStudents.Contains(s));

        jumpInButton.interactable = allJoined && allDownloaded;
    }

    void RebuildStudentList()
    {
        // Every row is rebuilt from scratch. Destroy takes effect at the end of the frame, so the
        // loop over the children is not disturbed.
        foreach (Transform child in studentContent)
            Destroy(child.gameObject);

        // Only roster students get rows, so a joined username missing from the roster is not
        // shown.
        foreach (var student in roster)
        {
            var entry = Instantiate(studentEntryPrefab, studentContent);
            var text = entry.GetComponentInChildren<TMP_Text>();
            if (text == null) continue;

            bool isJoined = joinedStudents.Contains(student.username);
            bool isDownloaded = downloadedStudents.Contains(student.username);

            // A student who is downloaded but not joined shows the bare name.
            if (isJoined && isDownloaded)
                text.text = $"{student.username} (Joined) (Downloaded)";
            else if (isJoined)
                text.text = $"{student.username} (Joined)";
            else
                text.text = student.username;
        }
    }

    void OnEndSession()
    {
        ws?.Send("{\"type\":\"end_session\"}");
        OnSessionClosed();
    }

    void OnSessionClosed()
    {
        // Clearing sessionActive and nulling ws makes a later OnClose callback for this socket do
        // nothing.
        sessionActive = false;
        contentPushed = false;
        roster.Clear();
        joinedStudents.Clear();
        downloadedStudents.Clear();
        ws?.Close();
        ws = null;

        studentSessionPanel.SetActive(false);
        startSessionPanel.SetActive(false);
        startVRSessionButton.gameObject.SetActive(true);
    }

    IEnumerator ResetStartPanelDelayed()
    {
        // The wait keeps an error message readable before the form unlocks.
        yield return new WaitForSeconds(3f);
        classroomInput.interactable = true;
        startSessionButton.interactable = true;
        sessionLoadingText.gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        startVRSessionButton.onClick.RemoveListener(OnStartVRSessionClicked);
        startSessionButton.onClick.RemoveListener(OnStartSession);
        closeStartSessionButton?.onClick.RemoveListener(OnCloseStartSessionClicked);

        endSessionButton.onClick.RemoveListener(OnEndSession);
        pushContentButton.onClick.RemoveListener(OnPushContent);
        jumpInButton.onClick.RemoveListener(OnJumpIn);
        managementButton?.onClick.RemoveListener(OnManagementClicked);
        ws?.Close();
        ws = null;
    }
}

/// <summary>
/// Filled from content metadata and written into the push command by hand, not through a
/// serializer.
/// </summary>
public class ContentOption
{
    public string type;
    public string key;
    public string name;
    public string blobName;
}

[System.Serializable]
public class WebTokenResponse
{
    /// <summary>
    /// The field name must match the JSON key webToken for JsonUtility to fill it.
    /// </summary>
    public string webToken;
}
