using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ESRI.ArcGIS.WebAdaptor.ConfigureWebAdaptor
{
    /// <summary>
    /// HTTP and encryption helpers shared by the Server and Portal flows.
    /// </summary>
    static class Util
    {
        #region Public Methods

        /// <summary>
        /// Sends a GET with the given cookie container, so the setup page's session cookie is kept.
        /// Both callers pass an empty data string, which is not sent. A refused connection is
        /// reported as ConnectFailure, the status that the callers look for.
        /// </summary>
        public static HttpWebResponse SendHttpGetRequest(Uri uri, string data, CookieContainer cookies, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.CookieContainer = cookies;
            request.Timeout = timeout;
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.InnerException?.InnerException is SocketException socketEx && socketEx.SocketErrorCode == SocketError.ConnectionRefused)
            {
                throw new WebException(e.Message, e, WebExceptionStatus.ConnectFailure, null);
            }
        }

        /// <summary>
        /// Posts the form payload with the cookies the GET received and returns the response body.
        /// </summary>
        public static string SendHttpPostRequest(Uri uri, string payload, CookieContainer cookies, CookieCollection cookieColl, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            cookies.Add(cookieColl);
            request.CookieContainer = cookies;
            request.Timeout = timeout;
            byte[] body = Encoding.UTF8.GetBytes(payload);
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Converts a hex string, such as the page's modulus or exponent, to bytes. An odd length
        /// is read as having a leading zero.
        /// </summary>
        public static byte[] HexStrToBytes(string hex)
        {
            return Convert.FromHexString(hex.Length % 2 == 0 ? hex : "0" + hex);
        }

        /// <summary>
        /// RSA-encrypts the UTF-8 text with the public key (PKCS#1 v1.5) and returns the cipher
        /// text as hex, which needs no URL encoding.
        /// </summary>
        public static string getEncryptedString(string plain, RSAParameters publicKey)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(publicKey);
                return Convert.ToHexString(rsa.Encrypt(Encoding.UTF8.GetBytes(plain), RSAEncryptionPadding.Pkcs1));
            }
        }

        /// <summary>
        /// The mode as the messages name it: its first letter in upper case.
        /// </summary>
        public static string getComponentName(string mode)
        {
            return Char.ToUpper(mode[0]) + mode.Substring(1);
        }
        #endregion
    }
}
