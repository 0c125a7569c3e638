/*
 * Sends signed PUT and DELETE requests for one COS bucket on the thread pool, and hands each
 * outcome back through a queue that Update drains on the main thread. InitCos is expected first,
 * since it sets the endpoint and the keys that Send builds every URL and signature from.
 * UploadFile and DeleteFile work out the object key and give Send a callback that turns its (code,
 * message) into the public action's arguments. While an upload is sent, its content object feeds
 * two shared counters that GetUpLoadProgress reads from the main thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using com.ixrinia.media.qcloud;
using UnityEngine;

namespace com.ixrinia.media.cos
{
    /// <summary>
    /// Uploads files to one Tencent COS bucket and deletes them. The requests run in the background;
    /// each result is handed on in a frame, on the main thread.
    /// </summary>
    public class TXCosManager : MonoBehaviour
    {
        /// <summary>A base URL that takes the bucket's endpoint's place, as for a COS stand-in.</summary>
        public const string EndpointSetting = "MOMENTS_COS_ENDPOINT";

        static TXCosManager instance;

        /// <summary>
        /// Adds the component to a new GameObject kept across scene loads on first use; OnDestroy
        /// clears the field, so a read after the object is destroyed makes a fresh one.
        /// </summary>
        public static TXCosManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject obj = new GameObject("TXCosManager");
                    DontDestroyOnLoad(obj);
                    instance = obj.AddComponent<TXCosManager>();
                }
                return instance;
            }
        }

        /// <summary>
        /// One client is shared by all requests of all instances.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        /// <summary>(code, localPath, remotePath): code "0" on success, else the HTTP status, or "-1" where no answer came.</summary>
        public Action<string, string, string> OnUploadFileAction;

        /// <summary>(code, message, cosPath), the code as for an upload.</summary>
        public Action<string, string, string> OnDeleteFileAction;

        string endpoint;
        string secretId;
        string secretKey;
        bool isDebug;
        string fakeImageRemotePath;
        /// <summary>
        /// Written from the request's task and read from the main thread, hence the Interlocked
        /// calls; there is one pair, reset by each UploadFile.
        /// </summary>
        long uploadLength;
        long uploadSent;
        /// <summary>
        /// Filled by request tasks and emptied by Update; every access holds its lock.
        /// </summary>
        readonly Queue<Action> results = new Queue<Action>();

        public void InitCos(string appId, string bucketName, string secretId, string secretKey, string region, bool isDebug)
        {
            endpoint = Environment.GetEnvironmentVariable(EndpointSetting);
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = "https://" + bucketName + "-" + appId + ".cos." + region + ".myqcloud.com";
            }
            // UploadFile and Send put their own "/" before the key, so a trailing slash here would
            // double.
            endpoint = endpoint.TrimEnd('/');
            this.secretId = secretId;
            this.secretKey = secretKey;
            this.isDebug = isDebug;
        }

        /// <summary>
        /// Only changes the remotePath reported to OnUploadFileAction; the request itself still
        /// goes to the endpoint.
        /// </summary>
        public void SetFakeImageRemotePath(string netUrl)
        {
            fakeImageRemotePath = netUrl;
        }

        public float GetUpLoadProgress()
        {
            long length = Interlocked.Read(ref uploadLength);
            // Stays 0 until UploadContent's constructor stores the file length, so a fresh upload
            // reads 0 rather than dividing by zero; 65536 of 262144 bytes sent gives 0.25.
            return length == 0 ? 0 : (float)Interlocked.Read(ref uploadSent) / length;
        }

        public void UploadFile(string localPath, string dir, long timeSec)
        {
            // Dir "a/b" with localPath "/x/p.jpg" gives key "a/b/p.jpg"; an empty dir gives
            // "p.jpg".
            string key = string.IsNullOrEmpty(dir) ? Path.GetFileName(localPath) : dir + "/" + Path.GetFileName(localPath);
            string remotePath = (string.IsNullOrEmpty(fakeImageRemotePath) ? endpoint : fakeImageRemotePath.TrimEnd('/')) + "/" + key;
            Interlocked.Exchange(ref uploadSent, 0);
            Interlocked.Exchange(ref uploadLength, 0);
            // The content is made by a factory inside the task, so a missing file fails there and
            // reaches OnUploadFileAction as "-1" instead of being thrown to the caller.
            Send(HttpMethod.Put, key, timeSec, () => new UploadContent(this, localPath),
                (code, message) => OnUploadFileAction(code, localPath, remotePath));
        }

        public void DeleteFile(string cosPath, long timeSec)
        {
            Send(HttpMethod.Delete, cosPath, timeSec, null, (code, message) => OnDeleteFileAction(code, message, cosPath));
        }

        void Send(HttpMethod method, string key, long timeSec, Func<HttpContent> content, Action<string, string> onResult)
        {
            // Each segment is escaped on its own so slashes stay separators: key "a b/c.jpg"
            // becomes "a%20b/c.jpg", while the signature below covers the unescaped "/" + key.
            string url = endpoint + "/" + string.Join("/", Array.ConvertAll(key.Split('/'), Uri.EscapeDataString));
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            // The signature is valid for timeSec seconds from the moment Send runs.
            request.Headers.TryAddWithoutValidation("Authorization", CosAuthorization.Build(secretId, secretKey, method.Method, "/" + key, timeSec));
            if (isDebug)
            {
                Debug.Log("TXCosManager " + method + " " + url);
            }
            // Nothing in the task touches Unity objects; its outcome reaches onResult only through
            // results.
            Task.Run(async () =>
            {
                string code, message;
                try
                {
                    if (content != null)
                    {
                        request.Content = content();
                    }
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        string body = await response.Content.ReadAsStringAsync();
                        // Any 2xx, such as a delete's 204, gives "0" and "OK"; a 403 gives "403"
                        // and the Message of COS's error XML.
                        code = response.IsSuccessStatusCode ? "0" : ((int)response.StatusCode).ToString();
                        message = response.IsSuccessStatusCode ? "OK" : ErrorMessage(body);
                    }
                }
                catch (Exception e)
                {
                    // With no HTTP answer, as on a failed connection or an unreadable file, the
                    // code is "-1" with the exception's message.
                    code = "-1";
                    message = e.Message;
                }
                lock (results)
                {
                    results.Enqueue(() =>
                    {
                        if (isDebug)
                        {
                            Debug.Log("TXCosManager " + method + " " + url + " answered " + code + " " + message);
                        }
                        onResult(code, message);
                    });
                }
            });
        }

        /// <summary>The Message of COS's XML error, or the whole body where it holds none.</summary>
        static string ErrorMessage(string body)
        {
            try
            {
                // Looks for an unqualified Message child of the root; a body that is not XML, such
                // as an empty one, throws and the whole body is returned.
                XElement message = XDocument.Parse(body).Root.Element("Message");
                return message != null ? message.Value : body;
            }
            catch (Exception)
            {
                return body;
            }
        }

        /// <summary>
        /// The lock is held only to dequeue, so request tasks are not blocked while a callback
        /// runs; a throwing callback is logged and the loop goes on until the queue is empty.
        /// </summary>
        void Update()
        {
            while (true)
            {
                Action result;
                lock (results)
                {
                    if (results.Count == 0)
                    {
                        return;
                    }
                    result = results.Dequeue();
                }
                try
                {
                    result();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }

        void OnDestroy()
        {
            instance = null;
        }

        /// <summary>The file's bytes, counted into the upload's progress as they are sent.</summary>
        class UploadContent : HttpContent
        {
            readonly TXCosManager manager;
            readonly string path;
            readonly long length;

            public UploadContent(TXCosManager manager, string path)
            {
                this.manager = manager;
                this.path = path;
                // Throws for a missing file; as this runs inside Send's task, that becomes "-1".
                // Storing the length is what lets progress rise above 0.
                length = new FileInfo(path).Length;
                Interlocked.Exchange(ref manager.uploadLength, length);
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using (FileStream file = File.OpenRead(path))
                {
                    // Progress rises once per 64 KiB chunk, after it is written: a 150000-byte
                    // file reports 65536, 131072, then 150000 bytes sent.
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = await file.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read);
                        Interlocked.Add(ref manager.uploadSent, read);
                    }
                }
            }

            /// <summary>
            /// A known length lets HttpClient send a Content-Length header rather than chunked
            /// transfer encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = this.length;
                return true;
            }
        }
    }
}
