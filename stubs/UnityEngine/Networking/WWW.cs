// Stand-in for Unity's old WWW download class and WWWForm: a WWW starts a real HTTP GET (or a POST of its form)
// through UnityWebRequest and keeps the coroutine that yields it waiting until the answer is in.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    /// <summary>Fields to POST, url-encoded, with the headers to send along.</summary>
    public class WWWForm
    {
        private readonly StringBuilder encodedFields = new StringBuilder();

        public WWWForm()
        {
            headers = new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } };
        }

        /// <summary>Headers sent with the form; callers may add their own.</summary>
        public Dictionary<string, string> headers { get; private set; }

        /// <summary>The fields as the request body: name=value pairs joined with '&amp;'.</summary>
        public byte[] data => Encoding.UTF8.GetBytes(encodedFields.ToString());

        public void AddField(string fieldName, string value)
        {
            if (encodedFields.Length > 0)
            {
                encodedFields.Append('&');
            }
            encodedFields.Append(WebUtility.UrlEncode(fieldName)).Append('=').Append(WebUtility.UrlEncode(value ?? string.Empty));
        }
    }

    /// <summary>A download started at construction; yielding it in a coroutine waits until it is done.</summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        /// <summary>Size Unity gives the texture of a download that is not a readable image.</summary>
        private const int PlaceholderTextureSize = 8;

        private readonly UnityWebRequest request;
        private Texture2D m_Texture;

        public WWW(string url)
        {
            request = UnityWebRequest.Get(url);
            request.SendWebRequest();
        }

        public WWW(string url, WWWForm form)
        {
            request = UnityWebRequest.Post(url, form);
            request.SendWebRequest();
        }

        public override bool keepWaiting => !request.isDone;

        public bool isDone => request.isDone;

        /// <summary>Null while downloading and on success, else why it failed.</summary>
        public string error => request.error;

        /// <summary>The body as UTF-8 text; empty until done.</summary>
        public string text => request.isDone ? request.downloadHandler.text : string.Empty;

        /// <summary>
        /// A texture of the downloaded image's size (read from a PNG header; 8x8 for anything else); nothing is
        /// decoded, its pixels stay blank.
        /// </summary>
        public Texture2D texture
        {
            get
            {
                if (m_Texture == null)
                {
                    int width;
                    int height;
                    if (!TryReadPngSize(request.downloadHandler.data, out width, out height))
                    {
                        width = PlaceholderTextureSize;
                        height = PlaceholderTextureSize;
                    }
                    m_Texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                }
                return m_Texture;
            }
        }

        public void Dispose()
        {
            request.Dispose();
        }

        /// <summary>Reads the width and height of the PNG header (signature, then the IHDR chunk).</summary>
        private static bool TryReadPngSize(byte[] bytes, out int width, out int height)
        {
            width = 0;
            height = 0;
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (bytes == null || bytes.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (bytes[i] != signature[i])
                {
                    return false;
                }
            }
            width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
            height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
            return width > 0 && height > 0;
        }
    }
}
