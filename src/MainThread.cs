/*
 * Two helpers that create themselves before the first scene loads and survive scene changes.
 * InputBlocker keeps a count of open blocks that input code checks, and MainThread queues actions
 * from any thread and runs them in its Update.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class InputBlocker : MonoBehaviour
{
    public static InputBlocker Instance { get; private set; }
    private int blockCount = 0;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("InputBlocker");
            Instance = go.AddComponent<InputBlocker>();
            DontDestroyOnLoad(go);
        }
    }

    /// <summary>
    /// Blocks nest: two BlockInput calls need two UnblockInput calls, and extra unblocks stop at
    /// zero.
    /// </summary>
    public static bool IsInputBlocked => Instance != null && Instance.blockCount > 0;

    public static void BlockInput()
    {
        if (Instance != null) Instance.blockCount++;
    }

    public static void UnblockInput()
    {
        if (Instance != null) Instance.blockCount = Mathf.Max(0, Instance.blockCount - 1);
    }
}


public class MainThread : MonoBehaviour
{
    private static readonly Queue<Action> actions = new Queue<Action>();
    private static MainThread instance;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize()
    {
        var go = new GameObject("MainThread");
        instance = go.AddComponent<MainThread>();
        DontDestroyOnLoad(go);
    }

    public static void Run(Action action)
    {
        lock (actions)
        {
            actions.Enqueue(action);
        }
    }

    void Update()
    {
        lock (actions)
        {
            // Also runs actions queued by an action during this loop, since the lock is reentrant
            // on this thread.
            while (actions.Count > 0)
                actions.Dequeue()?.Invoke();
        }
    }
}
