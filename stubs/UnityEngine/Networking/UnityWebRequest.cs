// Stand-in for UnityEngine.Networking (UnityWebRequest on HttpClient): see the README.md at the repository root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Completes on the main thread (through its SynchronizationContext) once the request has finished.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => webRequest.downloadProgress;
    }

    /// <summary>A real HTTP request on a shared HttpClient, run in the background; file:// URLs read the file.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile bool aborted;
        long uploaded, uploadTotal = -1, downloaded, downloadTotal = -1;

        /// <summary>
        /// These setters have no check in this stub, unlike Unity, which throws an
        /// InvalidOperationException when url or method is changed after SendWebRequest.
        /// </summary>
        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 means no time limit.</summary>
        public int timeout { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        public float uploadProgress => isDone ? 1f : uploadTotal > 0 ? (float)Interlocked.Read(ref uploaded) / uploadTotal : 0f;
        public float downloadProgress => isDone ? 1f : downloadTotal > 0 ? (float)Interlocked.Read(ref downloaded) / downloadTotal : 0f;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static string EscapeURL(string s) => System.Web.HttpUtility.UrlEncode(s ?? "", Encoding.UTF8);

        /// <summary>
        /// This stub accepts any header at any time, unlike Unity, which throws for a null or empty
        /// name and for a change after the request has been sent.
        /// </summary>
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be changed");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var main = SynchronizationContext.Current;
            Task.Run(async () =>
            {
                var outcome = await Run(cts.Token);
                if (main != null) main.Post(_ => Finish(outcome), null); else Finish(outcome);
            });
            return operation;
        }

        /// <summary>Aborts a request still running (a DownloadHandlerFile with removeFileOnAbort deletes its file).</summary>
        public void Dispose()
        {
            // This stub only cancels a request that is still running; Unity's Dispose also
            // releases the request and, by default, disposes its upload and download handlers,
            // which this stub leaves untouched.
            if (operation != null && !isDone) { aborted = true; cts.Cancel(); }
        }

        void Finish((Result result, string error, long code) o)
        {
            (result, error, responseCode) = o;
            isDone = true;
            operation.Complete();
        }

        async Task<(Result, string, long)> Run(CancellationToken ct)
        {
            var handler = downloadHandler;
            try
            {
                if (url != null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    string path = url.Substring(7);
                    if (!File.Exists(path)) path = Uri.UnescapeDataString(path);
                    if (!File.Exists(path)) return (Result.ConnectionError, "Cannot connect to destination host", 0);
                    using var fs = File.OpenRead(path);
                    await Receive(fs, fs.Length, handler, ct);
                    return Completed(handler, 200);
                }

                using var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                if (uploadHandler != null)
                {
                    var body = uploadHandler.Open();
                    uploadTotal = body.Length;
                    msg.Content = new UploadContent(body, this);
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                    msg.Headers.ExpectContinue = useHttpContinue && uploadTotal > 1024 * 1024; // as libcurl: only for large bodies
                }
                foreach (var h in headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                    {
                        msg.Content.Headers.Remove(h.Key);
                        msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }

                using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
                long code = (long)resp.StatusCode;
                using (var stream = await resp.Content.ReadAsStreamAsync(ct))
                    await Receive(stream, resp.Content.Headers.ContentLength ?? -1, handler, ct);
                if (code >= 200 && code < 300) return Completed(handler, code);
                handler?.Finish();
                return (Result.ProtocolError, $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {code} {resp.ReasonPhrase}", code);
            }
            catch (Exception e)
            {
                handler?.Abort();
                if (aborted) return (Result.ConnectionError, "Request aborted", 0);
                if (ct.IsCancellationRequested) return (Result.ConnectionError, "Request timeout", 0);
                var se = e.InnerException as SocketException;
                bool unresolved = se != null && (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData
                    || se.SocketErrorCode == SocketError.TryAgain);
                return (Result.ConnectionError, unresolved ? "Cannot resolve destination host" : "Cannot connect to destination host", 0);
            }
        }

        static (Result, string, long) Completed(DownloadHandler handler, long code)
        {
            string problem = handler?.Finish();
            return problem == null ? (Result.Success, null, code) : (Result.DataProcessingError, problem, code);
        }

        async Task Receive(Stream from, long length, DownloadHandler handler, CancellationToken ct)
        {
            downloadTotal = length;
            handler?.Begin();
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await from.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                handler?.Receive(buf, n);
                Interlocked.Add(ref downloaded, n);
            }
        }

        sealed class UploadContent : HttpContent
        {
            readonly Stream body;
            readonly UnityWebRequest owner;
            public UploadContent(Stream body, UnityWebRequest owner) { this.body = body; this.owner = owner; }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                body.Position = 0;
                var buf = new byte[64 * 1024];
                int n;
                while ((n = await body.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await stream.WriteAsync(buf, 0, n);
                    Interlocked.Add(ref owner.uploaded, n);
                }
            }

            protected override bool TryComputeLength(out long length) { length = body.Length; return true; }
            protected override void Dispose(bool disposing) { if (disposing) body.Dispose(); base.Dispose(disposing); }
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        public string contentType { get; set; }
        internal abstract Stream Open();
        /// <summary>
        /// Empty in this stub, unlike Unity, where disposing a handler frees its native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        readonly byte[] bytes;
        public UploadHandlerRaw(byte[] data) => bytes = data ?? Array.Empty<byte>();
        internal override Stream Open() => new MemoryStream(bytes, false);
    }

    public sealed class UploadHandlerFile : UploadHandler
    {
        readonly string path;
        public UploadHandlerFile(string filePath) => path = filePath;
        internal override Stream Open() => File.OpenRead(path);
    }

    /// <summary>Receives the body on the request's background thread; the main thread reads it once isDone.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        internal MemoryStream body = new MemoryStream();
        public byte[] data => body?.ToArray();
        public string text => body == null ? null : Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);

        internal virtual void Begin() { }
        internal virtual void Receive(byte[] buffer, int count) => body.Write(buffer, 0, count);
        /// <summary>End of the body; returns an error text when the data cannot be processed.</summary>
        internal virtual string Finish() => null;
        internal virtual void Abort() { }
        /// <summary>
        /// Empty here as well, whereas Unity frees the handler's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path) { this.path = path; body = null; }

        internal override void Begin()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            file = new FileStream(path, FileMode.Create, FileAccess.Write);
        }
        internal override void Receive(byte[] buffer, int count) => file.Write(buffer, 0, count);
        internal override string Finish() { file?.Dispose(); file = null; return null; }
        internal override void Abort()
        {
            bool created = file != null;
            Finish();
            if (created && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string source;
        readonly AudioType type;
        float length = -1f;
        AudioClip clip;
        /// <summary>Made on first use, on the main thread, from the length decoded in the background.</summary>
        public AudioClip audioClip => clip ??= length < 0f ? null : AudioClip.Make(Path.GetFileNameWithoutExtension(source ?? ""), length);

        public DownloadHandlerAudioClip(string url, AudioType audioType) { source = url; type = audioType; }

        internal override string Finish()
        {
            length = AudioClip.DecodeLength(data, type);
            return length < 0f ? "Unable to decode audio clip" : null;
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
