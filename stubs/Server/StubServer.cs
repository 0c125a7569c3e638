// Stand-in for the game's server, its file host and the Tencent COS object store, bound to 127.0.0.1:
// a POST is answered with the body it was sent; a GET serves the files of the folder (404 for a missing one);
// a PUT, signed with the SecretId and SecretKey given, stores the body as an object (200), and a signed DELETE
// removes it (204, also when it is absent). A wrong signature gets 403 with a COS-style XML error.
// Usage: Server PORT FOLDER [SECRET_ID SECRET_KEY]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class StubServer
{
    readonly string folder;
    readonly string secretId;
    readonly string secretKey;

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1], args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null);
        Console.WriteLine("serving " + Path.GetFullPath(args[1]) + " on http://127.0.0.1:" + args[0] + "/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder, string secretId, string secretKey)
    {
        StubServer server = new StubServer(Path.GetFullPath(folder), secretId, secretKey);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => server.Answer(context));
            }
        });
        return listener;
    }

    StubServer(string folder, string secretId, string secretKey)
    {
        this.folder = folder;
        this.secretId = secretId;
        this.secretKey = secretKey;
    }

    void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string path = Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
        byte[] body = new byte[0];
        try
        {
            switch (request.HttpMethod)
            {
                case "POST":
                    body = ReadBody(request);
                    break;
                case "GET":
                    if (File.Exists(path))
                    {
                        body = File.ReadAllBytes(path);
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                    break;
                // COS answers a PUT with an ETag header; this stub sends none.
                case "PUT":
                case "DELETE":
                    string refusal = Refusal(request.HttpMethod, Uri.UnescapeDataString(request.Url.AbsolutePath), request.Headers["Authorization"]);
                    if (refusal != null)
                    {
                        response.StatusCode = 403;
                        body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>AccessDenied</Code><Message>"
                            + refusal + "</Message><Resource>" + request.Url.AbsolutePath + "</Resource></Error>");
                    }
                    else if (request.HttpMethod == "PUT")
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, ReadBody(request));
                    }
                    else
                    {
                        File.Delete(path);
                        response.StatusCode = 204;
                    }
                    break;
                default:
                    response.StatusCode = 405;
                    break;
            }
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            body = Encoding.UTF8.GetBytes(e.Message);
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    static byte[] ReadBody(HttpListenerRequest request)
    {
        MemoryStream body = new MemoryStream();
        request.InputStream.CopyTo(body);
        return body.ToArray();
    }

    /// <summary>Why the Authorization header is refused, or null when it carries this SecretId and a valid signature.</summary>
    string Refusal(string method, string uriPath, string authorization)
    {
        var fields = System.Web.HttpUtility.ParseQueryString(authorization ?? "");
        if (secretId == null || fields["q-ak"] != secretId)
        {
            return "The SecretId is not known.";
        }
        string keyTime = fields["q-sign-time"] ?? "";
        string[] times = keyTime.Split(';');
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (times.Length != 2 || !long.TryParse(times[0], out long start) || !long.TryParse(times[1], out long end) || now < start || now > end)
        {
            return "The request's q-sign-time is not valid now.";
        }
        using HMACSHA1 keyed = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey));
        byte[] signKey = Encoding.UTF8.GetBytes(Convert.ToHexStringLower(keyed.ComputeHash(Encoding.UTF8.GetBytes(keyTime))));
        // The stub always hashes empty parameter and header lists and ignores q-header-list and
        // q-url-param-list, while COS adds the listed headers and parameters, so a request that
        // signs any of them is refused here but not by COS.
        string request = method.ToLowerInvariant() + "\n" + uriPath + "\n\n\n";
        string toSign = "sha1\n" + keyTime + "\n" + Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(request))) + "\n";
        string signature = Convert.ToHexStringLower(HMACSHA1.HashData(signKey, Encoding.UTF8.GetBytes(toSign)));
        return signature == fields["q-signature"] ? null : "The request signature we calculated does not match the signature you provided.";
    }
}
