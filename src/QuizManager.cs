using System;
using UnityEngine;

/// <summary>
/// Holds the quiz being shown or edited, shared by QuizDisplayer and QuizMaker. Its JSON is a
/// quiz's data.json.
/// </summary>
public class QuizManager : MonoBehaviour
{
    public QuizData quizData;

    public void ImportFromJson(string json)
    {
        quizData = JsonUtility.FromJson<QuizData>(json);
    }

    public string ExportToJson()
    {
        return JsonUtility.ToJson(quizData, true);
    }
}

/// <summary>
/// Field names are the data.json keys.
/// </summary>
[Serializable]
public class QuizData
{
    public IntroductionData introduction;
    public QuestionData[] questions;
    public ClosureData closure;
}

[Serializable]
public class IntroductionData
{
    public string title;
    public string body;
    public string image;
}

[Serializable]
public class QuestionData
{
    public int questionNumber;
    // "Single" or "Multiple"
    public string type;
    public string question;
    public string[] options;
    public string[] answers;
    public int point;
}

[Serializable]
public class ClosureData
{
    public string message;
    public string image;
}
