/*
 * Runs a paged quiz editor over quizManager.quizData. Page 0 is the introduction, pages 1 to N are
 * the N questions, and page N+1 is the closing page. currentIndex selects the page, and UpdateUI
 * shows the matching objects and refills the inputs from the data. Input listeners write edits
 * straight back into the data. The options of the shown question live as QuizOptionToggle
 * instances, and SaveToQuizManager copies their labels and checks back. Saving drops empty
 * questions, writes the quiz JSON under the current scene folder, adds or updates a "Quiz" content
 * entry for that scene, and saves the simulation. Input stays blocked from opening until the
 * closing animation ends.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public class QuizMaker : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. A second QuizMaker destroys its own GameObject instead.
    /// </summary>
    public static QuizMaker Instance { get; private set; }

    [Header("UI")]
    [SerializeField] private GameObject quizMakerCanvas;
    [SerializeField] private GameObject quizMakerPanel;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button previousButton;
    [SerializeField] private Button nextButton;
    [SerializeField] private Button finalizeButton;
    [SerializeField] private QuizManager quizManager;

    [Header("Objects")]
    [SerializeField] private GameObject introductionObject;
    [SerializeField] private GameObject questionObject;
    [SerializeField] private GameObject closureObject;
    [SerializeField] private GameObject quizUniqueOptionsObject;
    [SerializeField] private GameObject saveObject;

    [SerializeField] private TMP_InputField titleInput;
    
    [Header("Introduction")]
    [SerializeField] private TMP_InputField introductionBodyInput;
    
    [Header("Closure")]
    [SerializeField] private TMP_InputField closureBodyInput;

    [Header("Quiz Maker")] [SerializeField] private Button singleChoiceButton;
    [SerializeField] private Button multiChoiceButton;
    
    [SerializeField] private GameObject singleOptionPrefab;
    [SerializeField] private GameObject multiOptionPrefab;
    [SerializeField] private Transform optionsContainer;
    [SerializeField] private TMP_InputField pointInput;

    [Header("Save")] [SerializeField] private Button saveButton;
    [SerializeField] private CurrentSceneIndex currentSceneIndex;
    [SerializeField] private Transform mainCamera;

    [SerializeField] private float animationDuration = 0.3f;

    /// <summary>
    /// Page index, from 0 (introduction) up to ClosureIndex (closing page). The question shown on a
    /// question page is questions[currentIndex - 1].
    /// </summary>
    private int currentIndex;
    /// <summary>
    /// Set only while AnimatePanel runs, so opening or closing cannot start a second animation.
    /// </summary>
    private bool isAnimating;
    /// <summary>
    /// Toggles instantiated for the shown question, in display order. ClearOptions empties this
    /// list, and CreateOptionToggle fills it.
    /// </summary>
    private List<QuizOptionToggle> currentOptions = new();

    /// <summary>
    /// With 3 questions ClosureIndex is 4, so pages 1, 2 and 3 are question pages.
    /// </summary>
    private bool IsQuestion => currentIndex >= 1 && currentIndex < ClosureIndex;
    /// <summary>
    /// If quizManager, quizData or questions is null, the lifted sum is null and the result falls
    /// back to 1, so the closing page comes right after the introduction.
    /// </summary>
    private int ClosureIndex => quizManager?.quizData?.questions?.Length + 1 ?? 1;
    private QuizData Quiz => quizManager.quizData;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
        // The canvas stays hidden until OpenQuizMaker.
        quizMakerCanvas?.SetActive(false);
    }

    void Start()
    {
        closeButton?.onClick.AddListener(CloseQuizMaker);
        // Steps back one page but never below the introduction.
        previousButton?.onClick.AddListener(() => { if (currentIndex > 0) { currentIndex--; UpdateUI(); } });
        nextButton?.onClick.AddListener(OnNextClick);
        // Jumps straight to the closing page, skipping any remaining question pages.
        finalizeButton?.onClick.AddListener(() => { currentIndex = ClosureIndex; UpdateUI(); });
        singleChoiceButton?.onClick.AddListener(() => SwitchQuestionType("Single"));
        multiChoiceButton?.onClick.AddListener(() => SwitchQuestionType("Multiple"));
        saveButton?.onClick.AddListener(OnSaveClick);

        // The one title field serves as the introduction title on page 0 and as the question text
        // on question pages, so OnTitleChanged routes each edit by page.
        titleInput?.onValueChanged.AddListener(OnTitleChanged);
        introductionBodyInput?.onValueChanged.AddListener(v => { if (Quiz?.introduction != null) Quiz.introduction.body = v; });
        closureBodyInput?.onValueChanged.AddListener(v => { if (Quiz?.closure != null) Quiz.closure.message = v; });
        pointInput?.onValueChanged.AddListener(OnPointChanged);
    }

    public void OpenQuizMaker()
    {
        if (isAnimating) return;
        currentIndex = 0;
        // Creates data only when none exists, so reopening keeps the earlier draft. The data must
        // exist before UpdateUI reads it.
        InitializeQuizData();
        UpdateUI();
        // The canvas is shown before the panel scales up from zero.
        quizMakerCanvas.SetActive(true);
        InputBlocker.BlockInput();
        StartCoroutine(AnimatePanel(true));
    }

    private void CloseQuizMaker()
    {
        if (!isAnimating) StartCoroutine(AnimatePanel(false));
    }

    /// <summary>
    /// Next from the introduction creates the first question if there is none. Next from the last
    /// question page appends a blank question, so from question pages Next never reaches the
    /// closing page; only finalize does. Example with 2 questions on page 2: 2 + 1 &gt; 2, so a
    /// third question is added, ClosureIndex becomes 4, and the page moves to 3.
    /// </summary>
    private void OnNextClick()
    {
        if (Quiz == null) return;
        
        if (currentIndex == 0)
        {
            EnsureQuestionsExist();
        }
        else if (IsQuestion && currentIndex + 1 > Quiz.questions.Length)
        {
            AddNewQuestion();
        }
        
        // Keeps the index at most ClosureIndex.
        if (currentIndex < ClosureIndex) { currentIndex++; UpdateUI(); }
    }

    /// <summary>
    /// Rebuilds the question from the toggles now on screen, keeping only non-empty labels. Single
    /// keeps just the first checked label, or checks the first label if none is checked. Multiple
    /// keeps all checked labels, or checks the first label if none is checked. Example: B and C
    /// checked, switch to Single, answers become [B].
    /// </summary>
    private void SwitchQuestionType(string newType)
    {
        if (!IsQuestion) return;
        int qIdx = currentIndex - 1;
        if (Quiz?.questions == null || qIdx >= Quiz.questions.Length) return;

        var labels = currentOptions.Select(o => o.GetLabel()).Where(l => !string.IsNullOrEmpty(l)).ToList();
        var checkedLabels = currentOptions.Where(o => o.IsChecked()).Select(o => o.GetLabel()).Where(l => !string.IsNullOrEmpty(l)).ToList();

        if (newType == "Single")
        {
            if (checkedLabels.Count > 1) checkedLabels = new List<string> { checkedLabels[0] };
            else if (checkedLabels.Count == 0 && labels.Count > 0) checkedLabels.Add(labels[0]);
        }
        else
        {
            if (checkedLabels.Count == 0 && labels.Count > 0) checkedLabels.Add(labels[0]);
        }

        Quiz.questions[qIdx].type = newType;
        Quiz.questions[qIdx].options = labels.ToArray();
        Quiz.questions[qIdx].answers = checkedLabels.ToArray();
        
        // Recreates the toggles with the prefab for the new type.
        LoadQuestionOptions();
    }

    private void OnSaveClick()
    {
        // Save needs a non-empty introduction title, because the title names the quiz folder and
        // the scene content entry. Characters a file name cannot hold, path separators among them,
        // become "_" and dots or spaces at its ends are dropped, so the folder stays one level
        // inside the scene folder.
        if (Quiz == null || SimulationManager.Instance == null || currentSceneIndex == null) return;
        string quizName = string.Join("_", (Quiz.introduction.title ?? "").Split(Path.GetInvalidFileNameChars().Append('\\').ToArray())).Trim('.', ' ');
        if (string.IsNullOrEmpty(quizName)) return;
        // sceneIndex counts from 1. With sceneIndex 2, the folder is "scene_2" and the entry goes
        // into scenes[1].
        int sceneIdx = currentSceneIndex.sceneIndex - 1;
        // An out-of-range scene ends the save before anything is written.
        if (sceneIdx < 0 || sceneIdx >= SimulationManager.Instance.scenes.Length) return;

        // Removed questions are renumbered before export, so the file holds consecutive question
        // numbers.
        FilterEmptyQuestions();
        // The closing page moves with the questions that were dropped.
        currentIndex = ClosureIndex;

        string quizFolderPath = Path.Combine(SimulationManager.Instance.folderPath, $"scene_{currentSceneIndex.sceneIndex}", quizName);
        if (!Directory.Exists(quizFolderPath)) Directory.CreateDirectory(quizFolderPath);
        // WriteAllText replaces any earlier data.json of a quiz with the same name.
        File.WriteAllText(Path.Combine(quizFolderPath, "data.json"), quizManager.ExportToJson());
        
        UpdateSimulationContent(sceneIdx, quizName);
        // Content is reloaded after both the quiz file and the simulation JSON are written.
        LoadMedia360.Instance?.ReloadContent();
    }

    /// <summary>
    /// Looks up the scene entry by name together with type "Quiz". A new entry is placed along the
    /// camera direction, with zero rotations and scale 1. An existing entry gets only a new
    /// description and location, and is edited in place without rebuilding the array.
    /// </summary>
    private void UpdateSimulationContent(int sceneIdx, string quizName)
    {
        SceneData scene = SimulationManager.Instance.scenes[sceneIdx];
        if (scene.content == null) scene.content = new ContentData[0];
        List<ContentData> contentList = scene.content.ToList();
        ContentData content = contentList.Find(c => c.name == quizName && c.type == "Quiz");
        float[] camDir = GetCameraDirection();

        if (content == null)
        {
            contentList.Add(new ContentData { name = quizName, type = "Quiz", description = Quiz.introduction.body, location = camDir, rotations = new float[3], scale = 1f });
            scene.content = contentList.ToArray();
            SimulationManager.Instance.scenes[sceneIdx] = scene;
        }
        else
        {
            content.description = Quiz.introduction.body;
            content.location = camDir;
        }
        // The simulation JSON is saved in both branches.
        SimulationManager.Instance.SaveToJson();
    }

    /// <summary>
    /// Drops a question only when its text is empty, it has no non-empty option and it has no
    /// answers. The survivors are renumbered from 1 in order through the captured counter. Example:
    /// blank, filled, filled becomes two questions numbered 1 and 2.
    /// </summary>
    private void FilterEmptyQuestions()
    {
        if (Quiz?.questions == null) return;
        int number = 1;
        Quiz.questions = Quiz.questions
            .Where(q => !(string.IsNullOrEmpty(q.question) && 
                          (q.options == null || !q.options.Any(o => !string.IsNullOrEmpty(o))) && 
                          (q.answers == null || q.answers.Length == 0)))
            .Select(q => { q.questionNumber = number++; return q; })
            .ToArray();
    }

    private void InitializeQuizData()
    {
        if (Quiz != null) return;
        // The default is empty strings and zero questions, so null checks elsewhere meet real
        // objects.
        quizManager.quizData = new QuizData {
            introduction = new IntroductionData { title = "", body = "", image = "" },
            questions = new QuestionData[0],
            closure = new ClosureData { message = "", image = "" }
        };
    }

    private void EnsureQuestionsExist()
    {
        if (Quiz == null || (Quiz.questions != null && Quiz.questions.Length > 0)) return;
        // The single empty option makes the first question page show one blank row to type into.
        Quiz.questions = new QuestionData[] { new QuestionData { 
            questionNumber = 1, type = "Single", question = "", 
            options = new string[] { "" }, answers = new string[0], point = 0 
        } };
    }

    private void AddNewQuestion()
    {
        if (Quiz?.questions == null) return;
        var list = Quiz.questions.ToList();
        // The number is computed before Add: with 3 existing questions, the new one gets 4.
        list.Add(new QuestionData { 
            questionNumber = list.Count + 1, type = "Single", question = "", 
            options = new string[] { "" }, answers = new string[0], point = 0 
        });
        Quiz.questions = list.ToArray();
    }

    private void OnTitleChanged(string value)
    {
        // On the closing page neither branch runs, so the read-only text UpdateInputs puts in the
        // field changes no data.
        if (currentIndex == 0) { if (Quiz?.introduction != null) Quiz.introduction.title = value; }
        else if (IsQuestion) { int i = currentIndex - 1; if (Quiz?.questions != null && i < Quiz.questions.Length) Quiz.questions[i].question = value; }
    }

    private void OnPointChanged(string value)
    {
        if (!IsQuestion) return;
        int i = currentIndex - 1;
        // Text that does not parse as an integer, such as an empty field or "-", keeps the
        // previous point value.
        if (Quiz?.questions != null && i < Quiz.questions.Length && int.TryParse(value, out int pts)) Quiz.questions[i].point = pts;
    }

    private void LoadQuestionOptions()
    {
        if (!IsQuestion || optionsContainer == null) return;
        // Old toggles are cleared before the index check, so an invalid index still leaves an
        // empty container.
        ClearOptions();
        int qIdx = currentIndex - 1;
        if (Quiz?.questions == null || qIdx >= Quiz.questions.Length) return;

        QuestionData q = Quiz.questions[qIdx];
        GameObject prefab = q.type == "Single" ? singleOptionPrefab : multiOptionPrefab;
        // A question without options gets one empty option, so one input row always appears.
        if (q.options == null || q.options.Length == 0) q.options = new string[] { "" };
        for (int i = 0; i < q.options.Length; i++) CreateOptionToggle(q.options[i], prefab, q.answers, q.type);
    }

    private void CreateOptionToggle(string optionText, GameObject prefab, string[] answers, string questionType)
    {
        // The toggle is instantiated first. A prefab without QuizOptionToggle leaves an untracked
        // instance in the container, which the next ClearOptions destroys.
        GameObject go = Instantiate(prefab, optionsContainer);
        var toggle = go.GetComponent<QuizOptionToggle>();
        if (toggle == null) return;
        
        toggle.SetLabel(optionText);
        // A toggle starts checked only if its label is non-empty and in answers. For Single it
        // also needs no earlier toggle checked. Example: Single with answers [A, C] shows only A
        // checked.
        bool isCorrect = answers != null && !string.IsNullOrEmpty(optionText) && !(questionType == "Single" && currentOptions.Any(o => o.IsChecked())) && answers.Contains(optionText);
        
        toggle.SetChecked(isCorrect);
        toggle.OnLabelChanged += OnOptionLabelChanged;
        // The lambda captures questionType. A type switch rebuilds all toggles, so the captured
        // type matches the question.
        toggle.OnToggleClicked += (t, state) => OnOptionToggleClicked(t, state, questionType);
        currentOptions.Add(toggle);
    }

    /// <summary>
    /// For Single, checking one toggle unchecks all others. Unchecking is refused while at most one
    /// labelled option is checked, so a labelled answer stays selected. Multiple takes any state.
    /// Every accepted change is then written to the data.
    /// </summary>
    private void OnOptionToggleClicked(QuizOptionToggle clicked, bool newState, string questionType)
    {
        if (questionType == "Single")
        {
            if (newState)
            {
                clicked.SetChecked(true);
                foreach (var o in currentOptions) if (o != clicked) o.SetChecked(false);
            }
            else { if (currentOptions.Count(o => o.IsChecked() && !string.IsNullOrEmpty(o.GetLabel())) <= 1) return; clicked.SetChecked(false); }
        }
        else clicked.SetChecked(newState);
        SaveToQuizManager();
    }

    private void OnOptionLabelChanged()
    {
        if (!IsQuestion) return;
        SaveToQuizManager();
        // Once every row has a label, an empty row is appended, so there is always a blank row for
        // the next option.
        if (currentOptions.All(o => !string.IsNullOrEmpty(o.GetLabel())))
        {
            int qIdx = currentIndex - 1;
            if (Quiz?.questions != null && qIdx < Quiz.questions.Length)
            {
                QuestionData q = Quiz.questions[qIdx];
                CreateOptionToggle("", q.type == "Single" ? singleOptionPrefab : multiOptionPrefab, q.answers, q.type);
            }
        }
    }

    private void SaveToQuizManager()
    {
        if (!IsQuestion) return;
        int qIdx = currentIndex - 1;
        if (Quiz?.questions == null || qIdx >= Quiz.questions.Length) return;
        // Example: rows "A" (checked), "" (checked) and "B" give options [A, B] and answers [A].
        // With no labels, options become [""].
        Quiz.questions[qIdx].options = currentOptions.Select(o => o.GetLabel()).Where(l => !string.IsNullOrEmpty(l)).DefaultIfEmpty("").ToArray();
        Quiz.questions[qIdx].answers = currentOptions.Where(o => o.IsChecked()).Select(o => o.GetLabel()).Where(l => !string.IsNullOrEmpty(l)).ToArray();
    }

    private void ClearOptions()
    {
        if (optionsContainer == null) return;
        // The label handler is detached before destroying, and the list is cleared right away so
        // new toggles start a fresh list.
        foreach (var t in currentOptions) if (t != null) t.OnLabelChanged -= OnOptionLabelChanged;
        foreach (Transform c in optionsContainer) Destroy(c.gameObject);
        currentOptions.Clear();
    }

    private void UpdateUI()
    {
        if (previousButton != null) previousButton.interactable = currentIndex > 0;
        // Next is disabled only on the closing page.
        if (nextButton != null && Quiz != null) nextButton.interactable = currentIndex < ClosureIndex;

        bool isIntro = currentIndex == 0, isClosure = currentIndex == ClosureIndex, isQuestion = !isIntro && !isClosure;
        introductionObject?.SetActive(isIntro);
        questionObject?.SetActive(isQuestion);
        closureObject?.SetActive(isClosure);
        quizUniqueOptionsObject?.SetActive(isQuestion);
        saveObject?.SetActive(isClosure);

        UpdateInputs(isIntro, isQuestion, isClosure);
        // Toggles are rebuilt from the data on every visit to a question page.
        if (isQuestion) LoadQuestionOptions();
    }

    private void UpdateInputs(bool isIntro, bool isQuestion, bool isClosure)
    {
        if (titleInput != null)
        {
            // Setting text below also fires the onValueChanged listeners, which write the same
            // value back or ignore it by page.
            TextMeshProUGUI placeholder = titleInput.placeholder.GetComponent<TextMeshProUGUI>();
            if (isIntro)
            {
                titleInput.interactable = true;
                titleInput.text = Quiz?.introduction?.title ?? "";
                if (placeholder != null) placeholder.text = "Introduction Title";
            }
            else if (isQuestion)
            {
                titleInput.interactable = true;
                int i = currentIndex - 1;
                if (Quiz?.questions != null && i < Quiz.questions.Length) titleInput.text = Quiz.questions[i].question;
                if (placeholder != null) placeholder.text = "Quiz Maker Question";
            }
            else if (isClosure)
            {
                titleInput.interactable = false;
                // Fixed preview text on the closing page.
                titleInput.text = "This will show your student score 100/100";
                if (placeholder != null) placeholder.text = "Closure (Read Only)";
            }
        }

        if (isIntro && introductionBodyInput != null && Quiz?.introduction != null) introductionBodyInput.text = Quiz.introduction.body;
        if (isClosure && closureBodyInput != null && Quiz?.closure != null) closureBodyInput.text = Quiz.closure.message;
        if (isQuestion && pointInput != null)
        {
            int i = currentIndex - 1;
            if (Quiz?.questions != null && i < Quiz.questions.Length) pointInput.text = Quiz.questions[i].point.ToString();
        }
    }

    /// <summary>
    /// Returns the normalized camera forward as x, y, z, or (1, 0, 0) without a camera. The result
    /// becomes the location of a quiz content entry.
    /// </summary>
    private float[] GetCameraDirection()
    {
        if (mainCamera == null) return new float[] { 1, 0, 0 };
        Vector3 dir = mainCamera.forward.normalized;
        return new float[] { dir.x, dir.y, dir.z };
    }

    /// <summary>
    /// Scales the panel between zero and one over animationDuration. Lerp clamps the fraction, and
    /// the last assignment sets the exact end scale. A duration of zero or less skips the loop.
    /// After closing, the canvas hides and input unblocks before isAnimating clears.
    /// </summary>
    private System.Collections.IEnumerator AnimatePanel(bool opening)
    {
        isAnimating = true;
        Vector3 from = opening ? Vector3.zero : Vector3.one, to = opening ? Vector3.one : Vector3.zero;
        float elapsed = 0;
        while (elapsed < animationDuration)
        {
            elapsed += Time.deltaTime;
            quizMakerPanel.transform.localScale = Vector3.Lerp(from, to, elapsed / animationDuration);
            yield return null;
        }
        quizMakerPanel.transform.localScale = to;
        if (!opening) { quizMakerCanvas.SetActive(false); InputBlocker.UnblockInput(); }
        isAnimating = false;
    }
}
