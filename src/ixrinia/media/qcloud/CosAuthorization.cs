using System;
using System.Security.Cryptography;
using System.Text;

namespace com.ixrinia.media.qcloud
{
    /// <summary>
    /// The Authorization header of a COS XML request, signed with sha1 over the method and the URI path alone
    /// (no parameters or headers signed).
    /// </summary>
    public static class CosAuthorization
    {
        public static string Build(string secretId, string secretKey, string method, string uriPath, long timeSec)
        {
            long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string keyTime = start + ";" + (start + timeSec);
            string signKey = Hex(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secretKey), Encoding.UTF8.GetBytes(keyTime)));
            string httpString = method.ToLowerInvariant() + "\n" + uriPath + "\n\n\n";
            string stringToSign = "sha1\n" + keyTime + "\n" + Hex(SHA1.HashData(Encoding.UTF8.GetBytes(httpString))) + "\n";
            string signature = Hex(HMACSHA1.HashData(Encoding.UTF8.GetBytes(signKey), Encoding.UTF8.GetBytes(stringToSign)));
            return "q-sign-algorithm=sha1&q-ak=" + secretId + "&q-sign-time=" + keyTime + "&q-key-time=" + keyTime
                + "&q-header-list=&q-url-param-list=&q-signature=" + signature;
        }

        static string Hex(byte[] data)
        {
            return Convert.ToHexStringLower(data);
        }
    }
}
