using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace JalriTor.Core.YouTube
{
    public sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener;
        public string RedirectUri { get; }
        public LoopbackHttpServer(int port)
        {
            RedirectUri = $"http://127.0.0.1:{port}/";

            _listener = new HttpListener();
            _listener.Prefixes.Add(RedirectUri);
        }
        public void Start() => _listener.Start();
        public async Task<string> WaitForCodeAsync(CancellationToken ct)
        {
            // A request with neither code nor error still gets the success page, and the loop
            // waits for the next one; the token is checked before each wait.
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext ctx = await _listener.GetContextAsync().ConfigureAwait(false);

                var qs = ctx.Request.QueryString;
                string code = qs["code"];
                string error = qs["error"];

                string page = string.IsNullOrEmpty(error)
                    ? "<html><body><h3>✅ You can close this tab and return to PriveNor.</h3></body></html>"
                    : $"<html><body><h3>❌ Auth error: {WebUtility.HtmlEncode(error)}</h3></body></html>";

                byte[] buffer = Encoding.UTF8.GetBytes(page);
                ctx.Response.ContentType = "text/html";
                ctx.Response.ContentEncoding = Encoding.UTF8;
                ctx.Response.ContentLength64 = buffer.Length;
                await ctx.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                ctx.Response.OutputStream.Close();

                // The page is written and the stream closed before returning or throwing, so the
                // browser gets a response in every case.
                if (!string.IsNullOrEmpty(code))
                    return code;

                if (!string.IsNullOrEmpty(error))
                    throw new Exception($"OAuth error: {error}");
            }

            throw new OperationCanceledException();
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
        }
    }
}
