// Stands in for the Unity engine: UnityWebRequest and its handlers (UnityEngine.Networking), real
// HTTP through HttpClient. The setting UNITY_URL_MAP ("prefix=replacement;prefix=replacement") sends
// a request whose URL starts with a prefix to the replacement instead, so the scripts keep their
// literals, e.g. UNITY_URL_MAP=http://openweathermap.org=http://127.0.0.1:5005
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly string method, url;
        private readonly List<(string name, string value)> headers = new List<(string, string)>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        internal UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandler());

        /// <summary>Posts the string as a URL-encoded form.</summary>
        public static UnityWebRequest Post(string uri, string postData) => new UnityWebRequest(uri, "POST", new DownloadHandler())
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Uri.EscapeDataString(postData))) { contentType = "application/x-www-form-urlencoded" }
        };

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => headers.Add((name, value));

        /// <summary>Sends in the background; yield the operation to wait until the answer (or the failure) is in.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            var request = new HttpRequestMessage(new HttpMethod(method), MapUrl(url));
            if (uploadHandler != null)
            {
                request.Content = new ByteArrayContent(uploadHandler.data);
                if (uploadHandler.contentType != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (var (name, value) in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
                {
                    request.Content.Headers.Remove(name);
                    request.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await client.SendAsync(request, cancel.Token);
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    if ((int)response.StatusCode >= 400)
                    {
                        isHttpError = true;
                        error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
                catch (Exception e)
                {
                    isNetworkError = true;
                    error = e.Message;
                }
                finally
                {
                    operation.done = true;
                }
            });
            return operation;
        }

        /// <summary>Aborts the request if it still runs.</summary>
        public void Dispose() => cancel.Cancel();

        /// <summary>
        /// Unity sends to the URL as given. Here the first UNITY_URL_MAP entry whose prefix (the
        /// text before its first '=') starts the URL, ignoring case, has that prefix swapped for
        /// its replacement. The rest of the URL is kept from index split, which equals the prefix's
        /// length.
        /// </summary>
        private static string MapUrl(string url)
        {
            foreach (string entry in (Environment.GetEnvironmentVariable("UNITY_URL_MAP") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int split = entry.IndexOf('=');
                if (split > 0 && url.StartsWith(entry.Substring(0, split), StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Substring(split + 1) + url.Substring(split);
                }
            }
            return url;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerTexture());
    }

    public class DownloadHandler
    {
        internal byte[] data;

        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D _texture;

        /// <summary>A texture of the downloaded PNG's size (read from its header); null when it is no PNG.</summary>
        public Texture2D texture
        {
            // Unity decodes PNG and JPG data into the texture's pixels. This stub only makes an
            // empty texture sized from the PNG header's width and height (big-endian at bytes 16
            // and 20), gives null for JPG or any other data, and keeps the first result.
            get
            {
                if (_texture == null && data != null && data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
                {
                    _texture = new Texture2D(BigEndian(16), BigEndian(20));
                }
                return _texture;
            }
        }

        private int BigEndian(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public class UploadHandler
    {
        internal byte[] data;

        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
