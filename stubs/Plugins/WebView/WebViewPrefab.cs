// Stand-in for the Vuplex WebView plug-in (WebViewPrefab, CanvasWebViewPrefab, IWebView): a plain
// web view that keeps the loaded URL or HTML and finishes each page load shortly after it starts.
// It fetches, runs and draws nothing; ExecuteJavaScript answers an empty string.
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        void LoadUrl(string url);
        void LoadHtml(string html);
        Task WaitForNextPageLoadToFinish();
        Task<string> ExecuteJavaScript(string javaScript);
        void Click(Vector2 normalizedPoint, bool preventStealingFocus);
    }

    internal class PlainWebView : IWebView
    {
        private readonly object _lock = new object();
        private readonly List<TaskCompletionSource<bool>> _loadWaiters = new List<TaskCompletionSource<bool>>();
        private int _loadVersion;
        private string _url = string.Empty;
        private string _html = string.Empty;

        public void LoadUrl(string url)
        {
            BeginLoad(url ?? string.Empty, string.Empty);
        }

        public void LoadHtml(string html)
        {
            BeginLoad("about:blank", html ?? string.Empty);
        }

        public Task WaitForNextPageLoadToFinish()
        {
            var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
                _loadWaiters.Add(waiter);
            return waiter.Task;
        }

        public Task<string> ExecuteJavaScript(string javaScript)
        {
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Does nothing with the point or the flag, whereas a Vuplex web view sends the click to
        /// the page at that normalized point.
        /// </summary>
        public void Click(Vector2 normalizedPoint, bool preventStealingFocus)
        {
        }

        private void BeginLoad(string url, string html)
        {
            int version;
            lock (_lock)
            {
                _url = url;
                _html = html;
                version = ++_loadVersion;
            }

            // A newer load started before this one finishes replaces it, as a browser navigation does.
            Task.Delay(50).ContinueWith(_ => FinishLoad(version));
        }

        private void FinishLoad(int version)
        {
            TaskCompletionSource<bool>[] waiters;
            lock (_lock)
            {
                if (version != _loadVersion)
                    return;
                waiters = _loadWaiters.ToArray();
                _loadWaiters.Clear();
            }

            foreach (var waiter in waiters)
                waiter.TrySetResult(true);
        }
    }

    public abstract class BaseWebViewPrefab : MonoBehaviour
    {
        private readonly TaskCompletionSource<bool> _initialized = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public IWebView WebView { get; private set; }

        public Task WaitUntilInitialized()
        {
            return _initialized.Task;
        }

        /// <summary>
        /// The web view is ready as soon as Awake runs, whereas a Vuplex prefab finishes
        /// initializing asynchronously, later.
        /// </summary>
        private void Awake()
        {
            WebView = new PlainWebView();
            _initialized.TrySetResult(true);
        }
    }

    public class WebViewPrefab : BaseWebViewPrefab
    {
    }

    public class CanvasWebViewPrefab : BaseWebViewPrefab
    {
    }
}
