// Stand-in for Unity's WWW and Texture2D: a GET, or a POST when postData is given, run in the background;
// a file:// URL reads the local file. WWW.texture decodes the bytes with SkiaSharp.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Texture2D, which holds pixel data, this stub keeps only a width and a height.
    /// </summary>
    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient();

        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        Texture2D decoded;

        public string url { get; private set; }
        public float progress { get; private set; }
        public bool isDone { get { return done; } }
        /// <summary>Set on a failed request or an HTTP error status ("404 Not Found").</summary>
        public string error { get; private set; }
        public byte[] bytes { get; private set; }

        public string text
        {
            get { return bytes == null ? "" : Encoding.UTF8.GetString(bytes); }
        }

        /// <summary>The image that the bytes hold, or null when they hold none.</summary>
        public Texture2D texture
        {
            get
            {
                if (decoded == null && bytes != null)
                {
                    using (SKBitmap bitmap = SKBitmap.Decode(bytes))
                    {
                        decoded = bitmap == null ? null : new Texture2D(bitmap.Width, bitmap.Height);
                    }
                }
                return decoded;
            }
        }

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, byte[] postData)
        {
            this.url = url;
            Task.Run(() => Load(postData));
        }

        async Task Load(byte[] postData)
        {
            try
            {
                if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    // "file:///" + an absolute path gives "file:////path", which names the same file.
                    bytes = await File.ReadAllBytesAsync("/" + Uri.UnescapeDataString(url.Substring(5)).TrimStart('/'), cancel.Token);
                }
                else
                {
                    HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
                    if (postData != null)
                    {
                        request.Content = new ByteArrayContent(postData);
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                    }
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    using (Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token))
                    {
                        long length = response.Content.Headers.ContentLength ?? 0;
                        MemoryStream body = new MemoryStream();
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                        {
                            body.Write(buffer, 0, read);
                            if (length > 0)
                            {
                                progress = (float)body.Length / length;
                            }
                        }
                        bytes = body.ToArray();
                        if (!response.IsSuccessStatusCode)
                        {
                            error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        }
                    }
                }
                if (error == null)
                {
                    progress = 1;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            done = true;
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }
}
