// Stand-in for the SimpleFileBrowser plug-in's dialog: it shows nothing and answers each load dialog
// with the next path the host queued in PendingAnswers (the start's typed input), or cancels when
// none is queued.
using System.Collections.Concurrent;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public enum PickMode { Files }

        public delegate void OnSuccess(string[] paths);

        public delegate void OnCancel();

        public class Filter
        {
            public readonly string name;
            public readonly string[] extensions;

            public Filter(string name, params string[] extensions)
            {
                this.name = name;
                this.extensions = extensions;
            }
        }

        /// <summary>
        /// Paths the host gives as the user's picks, one per dialog.
        /// </summary>
        public static readonly ConcurrentQueue<string> PendingAnswers = new ConcurrentQueue<string>();

        private static Filter[] s_Filters = new Filter[0];
        private static string s_DefaultFilter = string.Empty;

        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters)
        {
            s_Filters = filters ?? new Filter[0];
        }

        public static void SetDefaultFilter(string defaultFilter)
        {
            s_DefaultFilter = defaultFilter ?? string.Empty;
        }

        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode, bool allowMultiSelection = false,
            string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            if (PendingAnswers.TryDequeue(out string path))
                onSuccess?.Invoke(new[] { path });
            else
                onCancel?.Invoke();
            return true;
        }
    }
}
