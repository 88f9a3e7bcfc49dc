/*
 * Runs the startup screen. It asks the updater for a version check, then either offers an update
 * or shows the login panel, sends the credentials to the session manager, and after a successful
 * login fetches content before fading into scene 1. Three panels take turns: the loading panel at
 * start, the login panel after the check, and the loading panel again while content is fetched.
 * The loginVisible flag and the login button's interactable state decide whether Update acts on
 * Enter. PlayerPrefs keeps the remember-me choice, the saved email and a skipped version between
 * runs.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using UnityEngine.InputSystem;

public class Preload : MonoBehaviour
{
    /// <summary>
    /// Seconds used both for the fade-in and for the wait before the next scene starts loading.
    /// </summary>
    [SerializeField] private float fadeDuration = 0.5f;

    [Header("Panels")]
    [SerializeField] private GameObject loadingPanel;
    [SerializeField] private GameObject loginPanel;
    /// <summary>
    /// Shown only while an update offer is pending; ShowLogin hides it again.
    /// </summary>
    [SerializeField] private GameObject updateTrigger;

    [Header("Loading UI")]
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private TMP_Text loadingErrorText;

    [Header("Login UI")]
    [SerializeField] private TMP_Text loginErrorText;
    [SerializeField] private TMP_InputField emailInput;
    [SerializeField] private TMP_InputField passwordInput;
    [SerializeField] private Button loginButton;
    [SerializeField] private Toggle rememberMeToggle;
    /// <summary>
    /// Optional; every use is null-checked. It is visible only while the login panel is up.
    /// </summary>
    [SerializeField] private Button checkUpdateButton;

    [Header("Update UI")]
    [SerializeField] private Button updateButton;
    [SerializeField] private Button skipVersionButton;
    [SerializeField] private TMP_Text updateStatusText;

    [Header("References")]
    [SerializeField] private AppUpdater appUpdater;

    /// <summary>
    /// RememberEmailKey holds 1 or 0, SavedEmailKey the last email submitted with remember-me on,
    /// and SkippedVersionKey the server version string the user chose to skip.
    /// </summary>
    private const string RememberEmailKey = "RememberEmail";
    private const string SavedEmailKey = "SavedEmail";
    private const string SkippedVersionKey = "SkippedVersion";

    /// <summary>
    /// Handles of the running clear-after-delay coroutines, kept so a new error restarts its
    /// 3-second timer instead of an older timer blanking the new message early.
    /// </summary>
    private Coroutine loginErrorCoroutine;
    private Coroutine loadingErrorCoroutine;
    /// <summary>
    /// True from ShowLogin until a recheck or a successful login; Update ignores Enter while it is
    /// false.
    /// </summary>
    private bool loginVisible; 
    /// <summary>
    /// Last server version offered; OnSkipVersionClicked records it as skipped.
    /// </summary>
    private string pendingServerVersion;

    private void Start()
    {
        loginPanel.SetActive(false);
        loadingPanel.SetActive(true);
        updateTrigger.SetActive(false);
        if (checkUpdateButton != null) checkUpdateButton.gameObject.SetActive(false);
        loadingErrorText.text = "";
        loginErrorText.text = "";
        statusText.text = "Checking for updates...";

        LoadRememberMe();

        loginButton.onClick.AddListener(OnLoginClicked);
        updateButton.onClick.AddListener(OnUpdateClicked);
        skipVersionButton?.onClick.AddListener(OnSkipVersionClicked);
        rememberMeToggle.onValueChanged.AddListener(OnRememberMeChanged);
        checkUpdateButton?.onClick.AddListener(OnCheckUpdateClicked);

        // Handlers are attached before CheckVersion is called so the check's outcome has somewhere
        // to go.
        appUpdater.OnVersionChecked += OnVersionChecked;
        appUpdater.OnCheckFailed += OnCheckFailed;
        // Progress p is scaled to a whole percent, e.g. p = 0.456 gives RoundToInt(45.6) = 46 and
        // shows "Downloading... 46%".
        appUpdater.OnDownloadProgress += (p) =>
        {
            updateStatusText.text = $"Downloading... {Mathf.RoundToInt(p * 100)}%";
        };
        appUpdater.OnDownloadComplete += () =>
        {
            updateStatusText.text = "Installing...";
        };
        // Re-enables the buttons that OnUpdateClicked disabled, so the user can retry or skip.
        appUpdater.OnDownloadFailed += (_) =>
        {
            updateButton.interactable = true;
            if (skipVersionButton != null) skipVersionButton.interactable = true;
            updateStatusText.text = "Download failed. Try again.";
        };

        appUpdater.CheckVersion();
    }

    private void Update()
    {
        // Enter is ignored, like a click, while the login button waits on a pending login.
        if (!loginVisible || !loginButton.interactable) return;
        // Keyboard.current is null when no keyboard device is present.
        if (Keyboard.current == null) return;
        if (Keyboard.current.enterKey.wasPressedThisFrame)
        {
            HandleEnterKey();
        }
    }

    /// <summary>
    /// Gives Enter a meaning based on focus. In the email field, an empty value shows an error, a
    /// student ID such as "12_5" submits straight away, and anything else moves focus to the
    /// password. In the password field it checks both values and submits. With neither field
    /// focused it focuses the first empty required field or submits.
    /// </summary>
    private void HandleEnterKey()
    {
        string email = emailInput.text.Trim();
        string password = passwordInput.text;
        bool isStudentFormat = IsStudentLoginFormat(email);

        if (emailInput.isFocused)
        {
            if (string.IsNullOrEmpty(email))
            {
                ShowLoginError("Email or ID is empty!");
                return;
            }
            if (isStudentFormat)
            {
                OnLoginClicked();
                return;
            }
            passwordInput.ActivateInputField();
            passwordInput.Select();
            return;
        }

        if (passwordInput.isFocused)
        {
            if (string.IsNullOrEmpty(email))
            {
                ShowLoginError("Email or ID is empty!");
                emailInput.ActivateInputField();
                emailInput.Select();
                return;
            }
            // Student IDs may log in with an empty password; OnLoginClicked applies the same rule.
            if (!isStudentFormat && string.IsNullOrEmpty(password))
            {
                ShowLoginError("Password is empty!");
                return;
            }
            OnLoginClicked();
            return;
        }

        // Neither field has focus.
        if (string.IsNullOrEmpty(email))
        {
            emailInput.ActivateInputField();
            emailInput.Select();
            return;
        }
        if (isStudentFormat)
        {
            OnLoginClicked();
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            passwordInput.ActivateInputField();
            passwordInput.Select();
            return;
        }
        OnLoginClicked();
    }

    private void LoadRememberMe()
    {
        bool remember = PlayerPrefs.GetInt(RememberEmailKey, 0) == 1;
        rememberMeToggle.isOn = remember;
        if (remember)
        {
            emailInput.text = PlayerPrefs.GetString(SavedEmailKey, "");
        }
    }

    /// <summary>
    /// Turning the option off deletes the saved email. Turning it on saves nothing yet; the email
    /// is stored at the next login attempt.
    /// </summary>
    private void OnRememberMeChanged(bool isOn)
    {
        PlayerPrefs.SetInt(RememberEmailKey, isOn ? 1 : 0);
        if (!isOn)
        {
            PlayerPrefs.DeleteKey(SavedEmailKey);
        }
        PlayerPrefs.Save();
    }

    /// <summary>
    /// When no update is needed, the skip record is deleted and login appears.
    /// </summary>
    private void OnVersionChecked(bool needsUpdate, string serverVersion)
    {
        if (!needsUpdate)
        {
            PlayerPrefs.DeleteKey(SkippedVersionKey);
            PlayerPrefs.Save();
            ShowLogin();
            return;
        }

        // A skip matches only the exact version string. With "1.2" skipped, a server reporting
        // "1.3" is offered again.
        if (PlayerPrefs.GetString(SkippedVersionKey, "") == serverVersion)
        {
            ShowLogin();
            return;
        }

        pendingServerVersion = serverVersion;
        statusText.text = $"Update available: v{serverVersion}";
        updateTrigger.SetActive(true);
    }

    /// <summary>
    /// A failed check falls through to login; the message is not shown.
    /// </summary>
    private void OnCheckFailed(string message)
    {
        ShowLogin();
    }

    /// <summary>
    /// Both buttons stay disabled while downloading; only the download-failed handler turns them
    /// back on.
    /// </summary>
    private void OnUpdateClicked()
    {
        updateButton.interactable = false;
        if (skipVersionButton != null) skipVersionButton.interactable = false;
        updateStatusText.text = "Downloading...";
        appUpdater.DownloadUpdate();
    }

    private void OnSkipVersionClicked()
    {
        // With no pending version nothing is stored, but login still appears.
        if (!string.IsNullOrEmpty(pendingServerVersion))
        {
            PlayerPrefs.SetString(SkippedVersionKey, pendingServerVersion);
            PlayerPrefs.Save();
        }
        updateTrigger.SetActive(false);
        ShowLogin();
    }

    /// <summary>
    /// Returns to the loading panel and reruns the check. Deleting the skip record means a
    /// previously skipped version is offered again. The button stays hidden until ShowLogin shows
    /// it again.
    /// </summary>
    private void OnCheckUpdateClicked()
    {
        if (checkUpdateButton != null)
        {
            checkUpdateButton.interactable = false;
            checkUpdateButton.gameObject.SetActive(false);
        }
        loginPanel.SetActive(false);
        loadingPanel.SetActive(true);
        loginVisible = false;
        statusText.text = "Checking for updates...";
        PlayerPrefs.DeleteKey(SkippedVersionKey);
        PlayerPrefs.Save();
        appUpdater.CheckVersion();
    }

    private void ShowLogin()
    {
        loadingPanel.SetActive(false);
        loginPanel.SetActive(true);
        updateTrigger.SetActive(false);
        loginErrorText.text = "";
        loginVisible = true;

        if (checkUpdateButton != null)
        {
            checkUpdateButton.gameObject.SetActive(true);
            checkUpdateButton.interactable = true;
        }

        // With a remembered email already filled in, focus goes straight to the password.
        if (rememberMeToggle.isOn && !string.IsNullOrEmpty(emailInput.text.Trim()))
        {
            passwordInput.ActivateInputField();
            passwordInput.Select();
        }
        else
        {
            emailInput.ActivateInputField();
            emailInput.Select();
        }
    }

    /// <summary>
    /// Accepts two integers joined by the first underscore. "12_5" gives index 2, parts "12" and
    /// "5", and returns true. "_5" (index 0) and "12_" (index equals Length - 1) return false
    /// before any parsing.
    /// </summary>
    private bool IsStudentLoginFormat(string input)
    {
        int underscoreIndex = input.IndexOf('_');
        if (underscoreIndex <= 0 || underscoreIndex >= input.Length - 1)
            return false;
        string classPart = input.Substring(0, underscoreIndex);
        string attendancePart = input.Substring(underscoreIndex + 1);
        return int.TryParse(classPart, out _) && int.TryParse(attendancePart, out _);
    }

    /// <summary>
    /// Runs the same checks as HandleEnterKey and saves the email only if remember-me is on.
    /// Disabling the button also stops Update from acting on Enter. It then subscribes to the
    /// session events and sends the request to the student or the standard login.
    /// </summary>
    private void OnLoginClicked()
    {
        string email = emailInput.text.Trim();
        string password = passwordInput.text;

        if (string.IsNullOrEmpty(email))
        {
            ShowLoginError("Email or ID is empty!");
            emailInput.ActivateInputField();
            emailInput.Select();
            return;
        }

        bool isStudentFormat = IsStudentLoginFormat(email);

        if (!isStudentFormat && string.IsNullOrEmpty(password))
        {
            ShowLoginError("Password is empty!");
            passwordInput.ActivateInputField();
            passwordInput.Select();
            return;
        }

        if (rememberMeToggle.isOn)
        {
            PlayerPrefs.SetString(SavedEmailKey, email);
            PlayerPrefs.Save();
        }

        loginButton.interactable = false;
        loginErrorText.text = "";

        // A pair of handlers is added for each attempt, and both OnLoginSuccess and OnLoginFailed
        // remove the pair. Because the button stays disabled meanwhile, only one pair is attached
        // at a time.
        SessionManager.Instance.OnLoginSuccess += OnLoginSuccess;
        SessionManager.Instance.OnLoginFailed += OnLoginFailed;

        if (isStudentFormat)
            SessionManager.Instance.StudentLogin(email, password);
        else
            SessionManager.Instance.Login(email, password);
    }

    /// <summary>
    /// Marks the session online, detaches the login handlers, and switches back to the loading
    /// panel before fetching content.
    /// </summary>
    private void OnLoginSuccess()
    {
        SessionState.Instance.IsOffline = false;
        SessionManager.Instance.OnLoginSuccess -= OnLoginSuccess;
        SessionManager.Instance.OnLoginFailed -= OnLoginFailed;

        loginVisible = false;
        loginPanel.SetActive(false);
        loadingPanel.SetActive(true);
        loadingErrorText.text = "";
        statusText.text = "Loading content...";

        // Subscribed only after login; OnDestroy removes these handlers.
        GetContent.Instance.OnContentUpdated += OnContentReady;
        GetContent.Instance.OnContentFailed += ShowLoadingError;
        GetContent.Instance.FetchAll();
    }

    private void OnContentReady()
    {
        statusText.text = "Ready";
        // Scene 1 is the build index loaded once content is ready.
        StartCoroutine(TransitionToScene(1));
    }

    private void OnLoginFailed(string message)
    {
        SessionManager.Instance.OnLoginSuccess -= OnLoginSuccess;
        SessionManager.Instance.OnLoginFailed -= OnLoginFailed;
        ShowLoginError(message);
        // Re-enabling the button also lets Enter submit again.
        loginButton.interactable = true;
    }

    private void ShowLoginError(string message)
    {
        if (loginErrorCoroutine != null) StopCoroutine(loginErrorCoroutine);
        loginErrorText.text = message;
        loginErrorCoroutine = StartCoroutine(ClearAfterDelay(loginErrorText));
    }

    private void ShowLoadingError(string message)
    {
        if (loadingErrorCoroutine != null) StopCoroutine(loadingErrorCoroutine);
        loadingErrorText.text = message;
        loadingErrorCoroutine = StartCoroutine(ClearAfterDelay(loadingErrorText));
    }

    /// <summary>
    /// WaitForSeconds counts scaled time, so the 3-second delay stretches if Time.timeScale is
    /// lowered.
    /// </summary>
    private IEnumerator ClearAfterDelay(TMP_Text text)
    {
        yield return new WaitForSeconds(3f);
        text.text = "";
    }

    /// <summary>
    /// Fades in, waits the same fadeDuration, then starts the async load and yields each frame
    /// until it finishes.
    /// </summary>
    private IEnumerator TransitionToScene(int sceneNumber)
    {
        FadeCanvas.Instance.FadeIn(fadeDuration);
        yield return new WaitForSeconds(fadeDuration);
        AsyncOperation op = SceneManager.LoadSceneAsync(sceneNumber);
        while (!op.isDone)
            yield return null;
    }

    /// <summary>
    /// SessionManager survives scene loads through DontDestroyOnLoad, so its handlers are removed
    /// here to keep it from calling into this destroyed component. Each singleton is null-checked
    /// first.
    /// </summary>
    private void OnDestroy()
    {
        appUpdater.OnVersionChecked -= OnVersionChecked;
        appUpdater.OnCheckFailed -= OnCheckFailed;
        if (GetContent.Instance != null)
        {
            GetContent.Instance.OnContentUpdated -= OnContentReady;
            GetContent.Instance.OnContentFailed -= ShowLoadingError;
        }
        if (SessionManager.Instance != null)
        {
            SessionManager.Instance.OnLoginSuccess -= OnLoginSuccess;
            SessionManager.Instance.OnLoginFailed -= OnLoginFailed;
        }
        loginButton.onClick.RemoveListener(OnLoginClicked);
        updateButton.onClick.RemoveListener(OnUpdateClicked);
        skipVersionButton?.onClick.RemoveListener(OnSkipVersionClicked);
        rememberMeToggle.onValueChanged.RemoveListener(OnRememberMeChanged);
        checkUpdateButton?.onClick.RemoveListener(OnCheckUpdateClicked);
    }
}
