// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest: sends a real HTTP request with System.Net.Http on a
// background task and keeps the answer (status, body, error); the frame loop polls isDone.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unlike Unity's UnityWebRequest, this stub has no public responseCode, result, timeout or
    /// Abort. The status code is stored but not exposed, and a running request can only be stopped
    /// through Dispose.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly object clientLock = new object();
        private static HttpClient s_Client;

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        private CancellationTokenSource cancellation;
        private volatile bool m_IsDone;
        private string m_Error;
        private long m_ResponseCode;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }

        public string method { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone => m_IsDone;

        /// <summary>Null while running and on success; the reason of a network failure or of an HTTP error status.</summary>
        public string error => m_IsDone ? m_Error : null;

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(formData.data),
                downloadHandler = new DownloadHandlerBuffer()
            };
            foreach (KeyValuePair<string, string> header in formData.headers)
            {
                request.SetRequestHeader(header.Key, header.Value);
            }
            return request;
        }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        /// <summary>Starts the request on a background task; isDone turns true when it has an answer or failed.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (cancellation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; create a new one.");
            }

            cancellation = new CancellationTokenSource();
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (UriFormatException exception)
            {
                // A URL that cannot be parsed fails the request, as a failed connection does.
                m_Error = DescribeFailure(exception);
                m_IsDone = true;
                return new UnityWebRequestAsyncOperation(this);
            }

            CancellationToken token = cancellation.Token;
            Task.Run(() => Send(message, token));
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>Aborts a request still running; it ends with an error.</summary>
        public void Dispose()
        {
            // Dispose here only cancels a send that is still running and keeps both handlers and
            // their data. Unity's Dispose also disposes the upload and download handlers by
            // default.
            if (cancellation != null && !m_IsDone)
            {
                cancellation.Cancel();
            }
        }

        private HttpRequestMessage BuildMessage()
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url);
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
            }

            foreach (KeyValuePair<string, string> header in requestHeaders)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                {
                    // Content headers (Content-Type...) go on the body.
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        private async Task Send(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (HttpResponseMessage response = await GetClient().SendAsync(message, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    m_ResponseCode = (long)response.StatusCode;
                    if (downloadHandler != null)
                    {
                        downloadHandler.ReceiveData(body);
                    }
                    if (m_ResponseCode >= 400)
                    {
                        m_Error = "HTTP/" + response.Version + " " + m_ResponseCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                m_Error = "Request aborted";
            }
            catch (Exception exception)
            {
                m_Error = DescribeFailure(exception);
            }
            finally
            {
                message.Dispose();
                m_IsDone = true;
            }
        }

        private static string DescribeFailure(Exception exception)
        {
            StringBuilder text = new StringBuilder(exception.Message);
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                text.Append(": ").Append(inner.Message);
            }
            return text.ToString();
        }

        private static HttpClient GetClient()
        {
            lock (clientLock)
            {
                if (s_Client == null)
                {
                    s_Client = new HttpClient();
                    s_Client.Timeout = Timeout.InfiniteTimeSpan;
                }
                return s_Client;
            }
        }
    }

    /// <summary>The operation SendWebRequest returns: the frame loop completes it at the end of the frame in which its
    /// request is done.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
            Begin();
        }

        public UnityWebRequest webRequest { get; private set; }

        internal override void Advance()
        {
            if (webRequest.isDone)
            {
                Complete();
            }
        }
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>
    /// The text property here always decodes as UTF-8, and data stays null until the request is
    /// done. Unity's DownloadHandler takes the charset from the response's Content-Type header and
    /// can give partial data while the download runs.
    /// </summary>
    public class DownloadHandler
    {
        private byte[] m_Data;

        /// <summary>The body received; null until the request is done.</summary>
        public byte[] data => m_Data;

        /// <summary>The body read as UTF-8 text; empty until the request is done.</summary>
        public string text => m_Data != null ? Encoding.UTF8.GetString(m_Data) : string.Empty;

        internal void ReceiveData(byte[] body)
        {
            m_Data = body;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
