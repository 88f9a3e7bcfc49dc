/*
 * Runs a quiz read from a scene folder's JSON through QuizManager, one page at a time: an
 * introduction, each question, then a closing page with the score. DisplayQuiz closes the other
 * displayers, resets all progress and grows the panel open. Next and Previous move currentIndex,
 * and UpdateUI rebuilds the header, page indicator and body for that index. On a question, Next
 * grades the selected toggles: a correct answer scores and advances, while a wrong one shows the
 * answers and waits for another Next. Opening and closing animate the panel scale and are ignored
 * while an animation is running.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.Linq;

public class QuizDisplayer : MonoBehaviour
{
    [SerializeField] GameObject quizDisplayCanvas;
    [SerializeField] GameObject quizDisplayerPanel;
    [SerializeField] Button closeButton;
    [SerializeField] QuizManager quizManager;
    [SerializeField] TextMeshProUGUI headerText;
    [SerializeField] GameObject bodyGameObject;
    [SerializeField] Button previousButton;
    [SerializeField] Button nextButton;
    [SerializeField] TMP_InputField indicator;
    [SerializeField] GameObject singleOptionPrefab;
    [SerializeField] GameObject multiOptionPrefab;
    [SerializeField] float animationDuration = 0.3f;
    [SerializeField] TextMeshProUGUI correctAnswerText;
    [SerializeField] Color bodyTextColor = Color.white;

    QuizData currentQuiz;
    /// <summary>
    /// 0 is the introduction, 1 to N are the questions (showing questions[currentIndex - 1]) and
    /// N+1 is the closure.
    /// </summary>
    int currentIndex = 0;
    int userScore = 0;
    int totalPossibleScore = 0;
    /// <summary>
    /// Zero-based indices of questions already scored, so a question answered correctly again after
    /// going back adds no points.
    /// </summary>
    HashSet<int> answeredQuestions = new HashSet<int>();
    List<Toggle> currentToggles = new List<Toggle>();
    /// <summary>
    /// Set after a wrong answer; the next press of Next only advances.
    /// </summary>
    bool showingCorrectAnswer = false;
    /// <summary>
    /// True while the panel scales open or closed; DisplayQuiz and CloseQuiz do nothing during that
    /// time.
    /// </summary>
    bool isAnimating = false;

    public static QuizDisplayer Instance { get; private set; }

    bool IsIntroduction => currentIndex == 0;
    bool IsQuestion => currentIndex >= 1 && currentIndex <= currentQuiz.questions.Length;
    bool IsClosure => currentIndex == ClosureIndex;
    /// <summary>
    /// With 3 questions the closure is index 4, and index 2 shows questions[1].
    /// </summary>
    int ClosureIndex => currentQuiz.questions.Length + 1;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);

        if (quizDisplayCanvas != null) quizDisplayCanvas.SetActive(false);
    }

    void Start()
    {
        closeButton?.onClick.AddListener(CloseQuiz);
        previousButton?.onClick.AddListener(OnPreviousClick);
        nextButton?.onClick.AddListener(OnNextClick);
    }

    public void DisplayQuiz(string contentName, int sceneIndex, Transform quizTransform)
    {
        if (isAnimating) return;

        MediaContentDisplayer.Instance?.Close();
        ModelContentDisplayer.Instance?.Close();

        string path = GetQuizPath(contentName, sceneIndex);
        // With no SimulationManager or no file, the current quiz state is left untouched.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        quizManager?.ImportFromJson(File.ReadAllText(path));
        currentQuiz = quizManager.quizData;
        currentIndex = 0;
        userScore = 0;
        // The maximum score is the sum of every question's points.
        totalPossibleScore = currentQuiz.questions.Sum(q => q.point);
        showingCorrectAnswer = false;
        answeredQuestions.Clear();

        UpdateUI();
        // The canvas is activated after the first page is built, then the panel grows from zero
        // scale.
        quizDisplayCanvas.SetActive(true);
        StartCoroutine(AnimatePanel(true));
    }

    public void CloseQuiz()
    {
        if (!isAnimating) StartCoroutine(AnimatePanel(false));
    }

    void OnPreviousClick()
    {
        if (currentIndex <= 0) return;
        currentIndex--;
        showingCorrectAnswer = false;
        UpdateUI();
    }

    void OnNextClick()
    {
        // After a wrong answer, Next moves past the question without scoring it; going back with
        // Previous allows another try.
        if (showingCorrectAnswer)
        {
            showingCorrectAnswer = false;
            currentIndex++;
            UpdateUI();
            return;
        }

        // On a question Next grades the answer, and on the introduction it advances. On the
        // closure it does nothing, and the button is also disabled there.
        if (IsQuestion)
        {
            CheckAnswer();
        }
        else if (currentIndex < ClosureIndex)
        {
            currentIndex++;
            UpdateUI();
        }
    }

    void CheckAnswer()
    {
        int questionIdx = currentIndex - 1;
        QuestionData question = currentQuiz.questions[questionIdx];

        // Selections are read back from each toggle's label text, so they match only when option
        // strings equal answer strings exactly.
        var selected = currentToggles.Where(t => t.isOn).Select(t => t.GetComponentInChildren<TextMeshProUGUI>()?.text)
            .Where(t => t != null).ToList();

        // Correct means as many selections as answers, each of them among the answers. With
        // answers A and C, choosing A alone or A and B both fail.
        bool isCorrect = selected.Count == question.answers.Length &&
                         selected.All(a => question.answers.Contains(a));

        if (isCorrect)
        {
            if (!answeredQuestions.Contains(questionIdx))
            {
                userScore += question.point;
                answeredQuestions.Add(questionIdx);
            }
            currentIndex++;
            UpdateUI();
        }
        else
        {
            // The question stays on screen with the correct answers listed and its toggles locked;
            // the next UpdateUI clears the text and rebuilds the toggles.
            showingCorrectAnswer = true;
            if (correctAnswerText != null)
                correctAnswerText.text = "Correct Answer: " + string.Join(", ", question.answers);
            SetTogglesInteractable(false);
        }
    }

    void UpdateUI()
    {
        if (previousButton != null) previousButton.interactable = currentIndex > 0;
        if (nextButton != null) nextButton.interactable = !IsClosure;
        if (correctAnswerText != null) correctAnswerText.text = "";

        if (indicator != null)
        {
            indicator.gameObject.SetActive(IsQuestion);
            if (IsQuestion) indicator.text = currentIndex.ToString();
        }

        // The body is rebuilt from scratch on every page change.
        ClearBody();

        if (IsIntroduction)
        {
            if (headerText != null) headerText.text = currentQuiz.introduction.title;
            CreateBodyText(currentQuiz.introduction.body);
        }
        else if (IsQuestion)
        {
            DisplayQuestion(currentIndex - 1);
        }
        else if (IsClosure)
        {
            if (headerText != null) headerText.text = $"{userScore}/{totalPossibleScore}";
            CreateBodyText(currentQuiz.closure.message);
        }
    }

    void DisplayQuestion(int questionIndex)
    {
        QuestionData question = currentQuiz.questions[questionIndex];
        if (headerText != null) headerText.text = question.question;

        currentToggles.Clear();
        // Any type other than Single uses the multi-option prefab and gets no toggle group.
        GameObject prefab = question.type == "Single" ? singleOptionPrefab : multiOptionPrefab;

        ToggleGroup toggleGroup = null;
        if (question.type == "Single")
        {
            // Single questions share one ToggleGroup on the body, added the first time and reused
            // later, so turning one option on turns the others off.
            toggleGroup = bodyGameObject.GetComponent<ToggleGroup>();
            if (toggleGroup == null) toggleGroup = bodyGameObject.AddComponent<ToggleGroup>();
        }

        foreach (string option in question.options)
        {
            GameObject instance = Instantiate(prefab, bodyGameObject.transform);
            Toggle toggle = instance.GetComponent<Toggle>();

            if (toggle != null)
            {
                // Toggles start off, so earlier selections are not restored when a question is
                // revisited.
                toggle.isOn = false;
                currentToggles.Add(toggle);
                if (toggleGroup != null) toggle.group = toggleGroup;
            }

            TextMeshProUGUI text = instance.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null) text.text = option;
        }
    }

    void CreateBodyText(string text)
    {
        GameObject obj = new GameObject("BodyText");
        obj.transform.SetParent(bodyGameObject.transform, false);

        TextMeshProUGUI textComp = obj.AddComponent<TextMeshProUGUI>();
        textComp.text = text;
        textComp.fontSize = 24;
        textComp.color = bodyTextColor;
        textComp.alignment = TextAlignmentOptions.Center;

        RectTransform rectTransform = obj.GetComponent<RectTransform>();
        // Anchors spanning 0 to 1 with zero offsets stretch the text over the whole body.
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;
    }

    void SetTogglesInteractable(bool interactable)
    {
        foreach (Toggle t in currentToggles) t.interactable = interactable;
    }

    void ClearBody()
    {
        if (bodyGameObject == null) return;
        // Destroy takes effect at the end of the frame, so the toggle list is cleared separately
        // and grading never sees old toggles.
        foreach (Transform child in bodyGameObject.transform) Destroy(child.gameObject);
        currentToggles.Clear();
    }

    IEnumerator AnimatePanel(bool opening)
    {
        isAnimating = true;

        Vector3 from = opening ? Vector3.zero : Vector3.one;
        Vector3 to = opening ? Vector3.one : Vector3.zero;

        float elapsed = 0f;
        while (elapsed < animationDuration)
        {
            elapsed += Time.deltaTime;
            // Lerp clamps its factor, so when elapsed overshoots the duration on the last frame
            // the scale still stops at the target; the assignment after the loop sets it exactly.
            quizDisplayerPanel.transform.localScale = Vector3.Lerp(from, to, elapsed / animationDuration);
            yield return null;
        }

        quizDisplayerPanel.transform.localScale = to;
        // The canvas is hidden only once the closing animation has finished.
        if (!opening) quizDisplayCanvas.SetActive(false);

        isAnimating = false;
    }

    string GetQuizPath(string contentName, int sceneIndex)
    {
        if (SimulationManager.Instance == null) return null;
        // A quiz is a folder named contentName holding data.json, for example
        // scene_3/contentName/data.json for sceneIndex 3.
        return Path.Combine(SimulationManager.Instance.folderPath, $"scene_{sceneIndex}", contentName, "data.json");
    }
}
