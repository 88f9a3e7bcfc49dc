/*
 * Plays one audio file at a time from a scene folder under the simulation's folder path, and
 * drives a play/pause image and a progress slider handed in by the caller. OnAudioClick is the
 * entry point: a click on the file already loaded toggles pause; any other click stops the current
 * playback, binds the new image and slider, and starts a coroutine that loads the clip and plays
 * it. Update moves the slider along with playback and stops when the clip ends. While the slider
 * is held, isUpdatingSlider is false, so slider changes seek instead. The fields isPlaying and
 * isPaused are never both true.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.EventSystems;

public class AudioContentPlayer : MonoBehaviour
{
    /// <summary>
    /// Shown on the bound image while a clip plays; playSprite replaces it when playback is paused
    /// or stopped.
    /// </summary>
    [SerializeField] private Sprite pauseSprite;
    [SerializeField] private Sprite playSprite;

    private AudioSource audioSource;
    private Image currentAudioImage;
    private Slider currentAudioSlider;
    private bool isPlaying = false;
    private bool isPaused = false;
    /// <summary>
    /// Both Update and OnSliderValueChanged check this flag, so Update's own slider writes never
    /// turn into seeks.
    /// </summary>
    private bool isUpdatingSlider = true;
    /// <summary>
    /// Compared in OnAudioClick to tell a pause toggle from a new file; StopAudio empties it.
    /// </summary>
    private string currentAudioName;

    public static AudioContentPlayer Instance { get; private set; }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        // The source is created here, so the object needs none set up in the editor.
        audioSource = gameObject.AddComponent<AudioSource>();
    }

    void Update()
    {
        if (isPlaying && audioSource != null)
        {
            // A clip that ran to its end reports not playing while isPaused is still false;
            // StopAudio then resets the icon and the slider.
            if (!audioSource.isPlaying && !isPaused)
            {
                StopAudio();
                return;
            }

            if (isUpdatingSlider && currentAudioSlider != null && audioSource.clip != null)
            {
                // Sets the fraction played; for example, 30 s into a 120 s clip sets 0.25.
                currentAudioSlider.value = audioSource.time / audioSource.clip.length;
            }
        }
    }

    public void OnAudioClick(string audioFileName, int sceneIndex, Image image, Slider slider)
    {
        // Clicking the same file while it plays or is paused toggles pause instead of reloading
        // it.
        if (currentAudioName == audioFileName && (isPlaying || isPaused))
        {
            if (isPaused)
                ResumeAudio();
            else
                PauseAudio();
            return;
        }

        // Stopping first resets the previous image and slider before they are replaced below.
        if (isPlaying || isPaused)
            StopAudio();

        currentAudioImage = image;
        currentAudioSlider = slider;
        currentAudioName = audioFileName;

        if (currentAudioSlider != null)
        {
            // Clearing first drops any handler left from an earlier binding of this slider, so
            // each seek is handled once.
            currentAudioSlider.onValueChanged.RemoveAllListeners();
            currentAudioSlider.onValueChanged.AddListener(OnSliderValueChanged);

            // The dot prefab cannot reference this scene object, so the slider's pointer events
            // are wired here as well, one entry each.
            EventTrigger trigger = currentAudioSlider.GetComponent<EventTrigger>();
            if (trigger == null) trigger = currentAudioSlider.gameObject.AddComponent<EventTrigger>();
            trigger.triggers.Clear();
            AddPointerEntry(trigger, EventTriggerType.PointerDown, OnSliderPointerDown);
            AddPointerEntry(trigger, EventTriggerType.PointerUp, OnSliderPointerUp);
        }

        // Loading is asynchronous: isPlaying and isPaused stay false until the clip arrives.
        PlayAudio(audioFileName, sceneIndex);
    }

    private void OnSliderValueChanged(float value)
    {
        if (audioSource != null && audioSource.clip != null && !isUpdatingSlider)
        {
            // Seeks by fraction; for example, 0.5 on a 120 s clip sets the time to 60 s. This runs
            // only while the slider is held.
            audioSource.time = value * audioSource.clip.length;
        }
    }

    private void PlayAudio(string audioFileName, int sceneIndex)
    {
        // For example, scene index 3 and track.mp3 give folderPath/scene_3/track.mp3.
        string fullPath = Path.Combine(
            SimulationManager.Instance.folderPath,
            $"scene_{sceneIndex}",
            audioFileName
        );

        // A missing file returns quietly and nothing plays.
        if (!File.Exists(fullPath))
        {
            return;
        }

        StartCoroutine(LoadAndPlayAudio(fullPath));
    }

    private IEnumerator LoadAndPlayAudio(string path)
    {
        // The extension is lowercased, so ".MP3" maps like ".mp3".
        AudioType audioType = GetAudioType(Path.GetExtension(path).ToLower());

        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, audioType))
        {
            yield return www.SendWebRequest();

            // On a failed request no state, icon or slider changes.
            if (www.result == UnityWebRequest.Result.Success)
            {
                AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                audioSource.clip = clip;
                audioSource.Play();

                isPlaying = true;
                isPaused = false;
                isUpdatingSlider = true;

                if (currentAudioImage != null && pauseSprite != null)
                    currentAudioImage.sprite = pauseSprite;

                if (currentAudioSlider != null)
                    currentAudioSlider.value = 0f;
            }
        }
    }

    /// <summary>
    /// Acts only while the source is actually playing, so a second pause does nothing.
    /// </summary>
    private void PauseAudio()
    {
        if (audioSource != null && audioSource.isPlaying)
        {
            audioSource.Pause();
            isPaused = true;
            isPlaying = false;

            if (currentAudioImage != null && playSprite != null)
                currentAudioImage.sprite = playSprite;
        }
    }

    private void ResumeAudio()
    {
        if (audioSource != null && isPaused)
        {
            audioSource.UnPause();
            isPaused = false;
            isPlaying = true;

            if (currentAudioImage != null && pauseSprite != null)
                currentAudioImage.sprite = pauseSprite;
        }
    }

    /// <summary>
    /// Resets the current image and slider to the play icon and zero, then unbinds them. The
    /// emptied name makes the next click on any file load afresh.
    /// </summary>
    private void StopAudio()
    {
        isPlaying = false;
        isPaused = false;

        if (currentAudioImage != null && playSprite != null)
            currentAudioImage.sprite = playSprite;

        if (currentAudioSlider != null)
        {
            currentAudioSlider.value = 0f;
            // Removing listeners means the released slider no longer seeks this source.
            currentAudioSlider.onValueChanged.RemoveAllListeners();
        }

        currentAudioImage = null;
        currentAudioSlider = null;
        currentAudioName = "";
    }

    /// <summary>
    /// Wraps a parameterless action in an entry for one event type; the lambda discards the event
    /// data.
    /// </summary>
    private void AddPointerEntry(EventTrigger trigger, EventTriggerType type, UnityEngine.Events.UnityAction action)
    {
        EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(_ => action());
        trigger.triggers.Add(entry);
    }

    /// <summary>
    /// Called by the slider's pointer events, wired in OnAudioClick. While the slider is held,
    /// Update stops driving it and value changes seek instead.
    /// </summary>
    public void OnSliderPointerDown()
    {
        isUpdatingSlider = false;
    }

    public void OnSliderPointerUp()
    {
        isUpdatingSlider = true;
    }

    /// <summary>
    /// Any extension other than these three gives AudioType.UNKNOWN, which is passed to the request
    /// as is.
    /// </summary>
    private AudioType GetAudioType(string extension)
    {
        switch (extension)
        {
            case ".mp3":  return AudioType.MPEG;
            case ".wav":  return AudioType.WAV;
            case ".ogg":  return AudioType.OGGVORBIS;
            default:      return AudioType.UNKNOWN;
        }
    }
}
