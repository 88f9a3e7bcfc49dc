// Stand-in for StandaloneFileBrowser (no OS dialog: answers with the paths the host queued): see the README.md at the repository root.
using System.Collections.Generic;
using UnityEngine;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    public static class StandaloneFileBrowser
    {
        static readonly Queue<string[]> answers = new Queue<string[]>();

        /// <summary>Host hook: the answer of the next dialog (an empty array is a cancel).</summary>
        public static void QueueAnswer(string[] paths) { lock (answers) answers.Enqueue(paths ?? new string[0]); }

        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect) =>
            OpenFilePanel(title, directory, string.IsNullOrEmpty(extension) ? null : new[] { new ExtensionFilter("", extension.Split(',')) }, multiselect);

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            EngineHost.Print("dialog: " + title);
            lock (answers) return answers.Count > 0 ? answers.Dequeue() : new string[0];
        }
    }
}
