/*
 * Command-line entry point that registers either a server site or a portal with a web adaptor.
 * Main reads MODE: "portal" in any case goes to PortalWebAdaptorConfig's validate and Configure,
 * and every other value goes through this class. On that path the constructor checks the arguments
 * into fields and exits with 1 on any problem. getPublicKey then GETs the setup form with
 * RequestType=cmdline and scrapes the RSA modulus and exponent plus the ASP.NET state fields.
 * Configure finally posts them back with the password encrypted under that key. The GET's cookies
 * reach the POST through the static fields, so getPublicKey must come before Configure.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security;
using System.Web;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Security.Principal;
using ConfigureWebAdaptor;

namespace ESRI.ArcGIS.WebAdaptor.ConfigureWebAdaptor
{
    class WebAdaptorConfig
    {
        /// <summary>
        /// A static container separate from the portal class's, passed to both the GET and the POST
        /// of this class.
        /// </summary>
        public static System.Net.CookieContainer serverCookie = new System.Net.CookieContainer();

        #region Private Members

        private Uri gisUri;
        private Uri waUri;
        private string username;
        private string password;
        private string enableAdminAccess;
        /// <summary>
        /// Holds only modulus and exponent bytes, parsed from the page's hex strings in
        /// getPublicKey. Util.getEncryptedString uses it to encrypt the password.
        /// </summary>
        private RSAParameters publicKey;
        private string viewState;
        private string eventValidation;
        /// <summary>
        /// The hex text exactly as scraped, echoed back in the POST alongside the encrypted
        /// password.
        /// </summary>
        private string modulus;
        private string exponent;
        /// <summary>
        /// Sent as the component field and used to name the component in messages. The ISADMIN
        /// checks compare it to "server" case-sensitively.
        /// </summary>
        private string mode;
        /// <summary>
        /// Set from the GET response in getPublicKey and reused by Configure's POST.
        /// </summary>
        private static CookieCollection cookieColl;
        /// <summary>
        /// 240000, passed as the timeout to both the GET and the POST.
        /// </summary>
        private int requestTimeOut = 240000;
        #endregion

        #region Constructor

        /// <summary>
        /// Private, so only Main creates instances. It validates the arguments and exits with 1 on
        /// any failure, so a constructed object has its URLs and credentials set.
        /// </summary>
        private WebAdaptorConfig(CommandLineParams properties)
        {
            mode = properties.GetValue("MODE");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls |
                          SecurityProtocolType.Tls11 |
                          SecurityProtocolType.Tls12;

            // Fewer than five properties, including none at all, prints help and exits with 1.
            if (properties == null || properties.GetPropertyCount() == 0 || properties.GetPropertyCount() < 5)
            {
                Console.WriteLine("ERROR: Incorrect Usage : ");
                CommandLineParams.PrintHelp();
                System.Environment.Exit(1);
                return;
            }

            #region Parameter checks

            // check for the WAUrl
            if (properties.contains("WA_URL"))
            {
                try
                {
                    waUri = new Uri(properties.GetValue("WA_URL"));

                    // check if the path ends with "server"
                    // if not modify the URL, because of some weirdness in setting server.war 
                    // the website path becomes server\server
                    if (!waUri.LocalPath.TrimEnd('/').EndsWith("/server"))
                    {
                        UriBuilder newUriBuilder = new UriBuilder();
                        newUriBuilder.Host = waUri.Host;
                        newUriBuilder.Port = waUri.Port;
                        newUriBuilder.Scheme = waUri.Scheme;
                        newUriBuilder.Path = waUri.LocalPath.TrimEnd('/') + "/server/";
                        waUri = newUriBuilder.Uri;
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("ERROR: Incorrect WebAdaptorURL format.");
                    System.Environment.Exit(1);
                    return;
                }
            }
            else
            {
                Console.WriteLine("ERROR: Web Adaptor URL not specified.");
                System.Environment.Exit(1);
                return;
            }
            // check if the URL is specified
            if (properties.contains("URL"))
            {
                try
                {
                    // Only parsing is checked for this URL, with no scheme or host rules.
                    gisUri = new Uri(properties.GetValue("URL"));
                }
                catch (Exception)
                {
                    Console.WriteLine("Incorrect ArcGIS Server URL format.");
                    System.Environment.Exit(1);
                    return;
                }
            }
            else
            {
                Console.WriteLine("ERROR: ArcGIS Server URL not specified.");
                System.Environment.Exit(1);
                return;
            }

            // check username
            if (properties.contains("USERNAME"))
            {
                username = properties.GetValue("USERNAME");
                if (String.IsNullOrEmpty(username))
                {
                    Console.WriteLine("ERROR: Username is empty.");
                    System.Environment.Exit(1);
                    return;
                }
            }
            else
            {
                Console.WriteLine("ERROR: Username not specified.");
                System.Environment.Exit(1);
                return;
            }

            // check password
            if (properties.contains("PASSWORD"))
            {
                password = properties.GetValue("PASSWORD");
                if (String.IsNullOrEmpty(password))
                {
                    Console.WriteLine("ERROR: password is empty.");
                    System.Environment.Exit(1);
                    return;
                }
            }
            else
            {
                Console.WriteLine("ERROR: Password not specified.");
                System.Environment.Exit(1);
                return;
            }

            // check enableAdminAccess
            // if set to anything except true, its equal to false
            if (properties.contains("ISADMIN"))
            {
                // ISADMIN is read only when mode is exactly "server". An empty value becomes
                // "false", and so does any value other than true or false in any case. Example:
                // "yes" becomes "false". In other modes enableAdminAccess stays null, so the admin
                // checkbox is never posted.
                if (mode.Equals("server"))
                {
                    enableAdminAccess = String.IsNullOrEmpty(properties.GetValue("ISADMIN")) ? "false" : properties.GetValue("ISADMIN");
                    if (String.Compare(enableAdminAccess, "true", true) != 0 && String.Compare(enableAdminAccess, "false", true) != 0)
                    {
                        enableAdminAccess = "false";
                    }
                }
            }
            else
            {
                // A missing ISADMIN is fatal only in "server" mode.
                if (mode.Equals("server"))
                {
                    Console.WriteLine("ERROR: Enabling/disabling of admin capabilities not specified.");
                    System.Environment.Exit(1);
                    return;
                }
            }
            #endregion

            // Starts with null modulus and exponent until getPublicKey assigns them.
            publicKey = new RSAParameters();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Encrypts the password with the scraped key, builds the form body, posts it and reads the
        /// HTML reply. A failure prints a message and exits with 1.
        /// </summary>
        public void Configure()
        {
            try
            {
                Console.WriteLine("Configuring Web adaptor.");
                Console.Out.Flush();
                Console.WriteLine();
                // If no exponent bytes were loaded, it returns without posting or printing a
                // result. getPublicKey is expected to have filled the key first.
                if (publicKey.Exponent.Length == 0)
                    return;

                //Make calls to register the webadaptor.
                string encryptedPwd = Util.getEncryptedString(this.password, publicKey);
                // contruct the post request.   
                System.Text.StringBuilder requestPayload = new System.Text.StringBuilder();
                // Empty event fields plus the state from getPublicKey, already URL-encoded,
                // reproduce a form submission.
                requestPayload.Append("__EVENTTARGET=&__EVENTARGUMENT=");

                requestPayload.Append("&__VIEWSTATE=");
                requestPayload.Append(viewState);

                requestPayload.Append("&__EVENTVALIDATION=");
                requestPayload.Append(eventValidation);

                requestPayload.Append("&txt_siteUrl=");
                // The site URL and user name are URL-encoded so characters such as '&' or '='
                // cannot break the form body.
                requestPayload.Append(HttpUtility.UrlEncode(this.gisUri.ToString()));

                requestPayload.Append("&txt_userName=");
                requestPayload.Append(HttpUtility.UrlEncode(this.username));

                requestPayload.Append("&txt_password=");
                requestPayload.Append(encryptedPwd);

                requestPayload.Append("&Configurer=Configure");

                // The checkbox field is added only when admin access is "true" in any case,
                // matching how an HTML form omits unchecked boxes. "on" is the value browsers send
                // for a checked box.
                if (!String.IsNullOrEmpty(this.enableAdminAccess) && String.Compare(this.enableAdminAccess, "true", true) == 0)
                {
                    requestPayload.Append("&cbox_enableAdmin=");
                    requestPayload.Append("on");
                }

                // The modulus and exponent are returned exactly as scraped.
                requestPayload.Append("&modulus=");
                requestPayload.Append(modulus);

                requestPayload.Append("&exponent=");
                requestPayload.Append(exponent);

                requestPayload.Append("&encrypted=true");
                requestPayload.Append("&RequestType=cmdline");

                requestPayload.Append("&component=");
                requestPayload.Append(mode);

                // The POST sends both the shared container and the cookies captured from the GET.
                string returnString = Util.SendHttpPostRequest(this.waUri, requestPayload.ToString(), serverCookie, cookieColl, requestTimeOut);


                // An errorLabel paragraph in the reply marks failure. A version-mismatch marker
                // gets its own message, and otherwise the label's own text is printed before
                // exiting with 1.
                if (returnString.IndexOf("<p class=\"errorLabel\">") > 0)
                {
                    if (returnString.IndexOf("wa_versionmismatch") > 0)
                    {
                        Console.WriteLine("Unable to configure the " + Util.getComponentName(mode) + " with the Web Adaptor. Please make sure that the " + 
                            Util.getComponentName(mode) + " and WebAdaptor are of the same version.");
                        System.Environment.Exit(1);
                    }
                    if (returnString.Contains("<p class=\"errorLabel\">"))
                    {
                        // Example: <p class="errorLabel">Bad &amp; input</p> is cut at its first
                        // </p>, stripped of the tags, trimmed and HTML-decoded to "Bad & input".
                        int openParaIdx = returnString.IndexOf("<p class=\"errorLabel\">");
                        // The first "</p>" after the label ends it, so only that paragraph is printed.
                        int closeParaIdx = returnString.IndexOf("</p>", openParaIdx);
                        Console.WriteLine(HttpUtility.HtmlDecode(returnString.Substring(openParaIdx, closeParaIdx - openParaIdx).Replace
                            ("<p class=\"errorLabel\">", "").Replace("</p>", "").Trim()));
                    }
                    else
                    {
                        Console.WriteLine("Unable to register the " + Util.getComponentName(mode) + " with the Web Adaptor. Please make sure that the " +
                            Util.getComponentName(mode) + " machine is running and that the account specified has administrative privileges to the site.");
                    }
                    
                    System.Environment.Exit(1);
                    return;
                }
                // With no error label, success is reported. The hidden showServerWarningMsg field
                // set to true only adds a warning.
                if (returnString.IndexOf("id=\"showServerWarningMsg\" value=\"true\"") > 0)
                {
                    Console.WriteLine("Warning : This Web Adaptor has already been configured. Please configure separate Web Adaptors for Server and Portal.");
                }

                Console.WriteLine("Successfully Registered.");
            }
            catch (Exception e)
            {
                // Any exception during the POST, including a timeout, is printed and exits with 1.
                // Unlike the portal path, there is no special timeout handling.
                Console.WriteLine("Unable to register. " + e.Message);
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// Loads the setup page and pulls out the RSA modulus, exponent, view state and event
        /// validation. Returns false if the key fields are absent; Main then reports it and exits
        /// with 1.
        /// </summary>
        public bool getPublicKey()
        {
            try
            {
                // Without a WA_URL there is nothing to load, so the process exits with 1.
                if (waUri == null)
                {
                    System.Environment.Exit(1);
                    return false;
                }
                UriBuilder myUbuilder = new UriBuilder(waUri);
                // Replacing Query sets RequestType=cmdline as the whole query string of the GET.
                myUbuilder.Query = "RequestType=cmdline";
                using HttpWebResponse httpResponse = Util.SendHttpGetRequest(myUbuilder.Uri, "", serverCookie, requestTimeOut);
                cookieColl = httpResponse.Cookies;
                using var reader = new StreamReader(httpResponse.GetResponseStream());
                string returnString = reader.ReadToEnd();

                int openParaIdx, closeParaIdx;
                // An error label on the GET is printed, but scraping continues. The method returns
                // false only if the key fields are missing.
                if (returnString.Contains("<p class=\"errorLabel\">"))
                {
                    openParaIdx = returnString.IndexOf("<p class=\"errorLabel\">");
                    closeParaIdx = returnString.IndexOf("</p>", openParaIdx);
                    Console.WriteLine(HttpUtility.HtmlDecode(returnString.Substring(openParaIdx, closeParaIdx - openParaIdx).Replace
                        ("<p class=\"errorLabel\">", "").Replace("</p>", "").Trim()));
                }

                // Example: id="modulus" value="abcd" /> makes start point at id=, makes last point
                // at the closing quote before " />", and gives len = last − (start +
                // modString.Length), so the substring is abcd.
                string modString = "id=\"modulus\" value=\"";
                int start = returnString.IndexOf(modString);

                if (start < 0)
                    return false;

                int last = returnString.IndexOf("\" />", start); // 0 < last is not true if not found
                if (last < 0)
                    return false;
                int len = last - (start + modString.Length);

                // This local modulus hides the field and is copied into it only after the exponent
                // is also found, so a page without an exponent leaves both fields unchanged.
                string modulus = returnString.Substring(start + modString.Length, len);

                string expString = "id=\"exponent\" value=\"";
                start = returnString.IndexOf(expString);
                if (start < 0)
                    return false;

                last = returnString.IndexOf("\" />", start); //  0 < last is not true if not found
                if (last < 0)
                    return false;

                len = last - (start + expString.Length);
                string exponent = returnString.Substring(start + expString.Length, len);
                this.modulus = modulus;
                this.exponent = exponent;
                // Util.HexStrToBytes turns the hex text into key bytes, while the original strings
                // stay in the fields for the POST.
                this.publicKey.Exponent = Util.HexStrToBytes(exponent);
                this.publicKey.Modulus = Util.HexStrToBytes(modulus);

                string searchString = @"id=""__VIEWSTATE"" value=""";
                // Each value runs from after value=" to the next quote, the same way as in
                // PortalWebAdaptorConfig.getPage.
                int viewStartIndex = returnString.IndexOf(searchString) + searchString.Length;
                int viewEndIndex = returnString.IndexOf("\"", viewStartIndex);
                viewState = returnString.Substring(viewStartIndex, viewEndIndex - viewStartIndex);

                searchString = @"id=""__EVENTVALIDATION"" value=""";
                viewStartIndex = returnString.IndexOf(searchString) + searchString.Length;
                viewEndIndex = returnString.IndexOf("\"", viewStartIndex);
                eventValidation = returnString.Substring(viewStartIndex, viewEndIndex - viewStartIndex);

                // Encoded here so Configure can append the values without encoding them again.
                viewState = HttpUtility.UrlEncode(viewState);
                eventValidation = HttpUtility.UrlEncode(eventValidation);

                return true;
            }
            catch (Exception e)
            {
                try
                {
                    // A non-web exception leaves wEx null and is reported with its own message.
                    WebException wEx = e as WebException;
                    // A 403 reply means the page rejects remote callers, so the message asks the
                    // user to run the tool on the adaptor's host.
                    if (wEx?.Response != null && ((HttpWebResponse)wEx.Response).StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        Console.WriteLine("The web adaptor configuration URL has to be accessed from the machine hosting the web adaptor.");
                        System.Environment.Exit(1);
                        return false;
                    }
                    else if (wEx?.Status == WebExceptionStatus.ConnectFailure)
                    {
                        Console.WriteLine("ERROR: WebAdaptorURL does not exists.");
                        System.Environment.Exit(1);
                        return false;
                    }
                    Console.WriteLine("Unable to register with ArcGIS Server. " + e.Message);
                    System.Environment.Exit(1);
                    return false;
                }
                catch (Exception)
                {
                    // Reached when inspecting the exception throws, for example on the
                    // HttpWebResponse cast, and falls back to the missing-URL message.
                    Console.WriteLine("ERROR: WebAdaptorURL does not exists.");
                    System.Environment.Exit(1);
                    return false;
                }
            }
        }
        #endregion
        #region Main
        /// <summary>
        /// Dispatches on MODE, and every path ends in success output or an exit with code 1. Any
        /// exception that escapes, including one from argument parsing, prints a generic message
        /// and exits with 1.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                CommandLineParams properties = new CommandLineParams(args);
                string mode = properties.GetValue("MODE");
                // The comparison ignores case, so "Portal" also takes the portal branch. Any other
                // value, "server" included, is handled by this class.
                if (!mode.ToLower().Equals("portal"))
                {
                    WebAdaptorConfig entryPoint = new WebAdaptorConfig(properties);
                    if (entryPoint.getPublicKey())
                        entryPoint.Configure();
                    else
                    {
                        // Reached only when the page had no modulus or exponent, because
                        // getPublicKey exits with 1 on its other failures.
                        Console.WriteLine("Unable to register with ArcGIS Server. The Web Adaptor page has no public key.");
                        System.Environment.Exit(1);
                    }
                }
                else if (mode.ToLower().Equals("portal"))
                {
                    PortalWebAdaptorConfig entryPoint = new PortalWebAdaptorConfig(properties);
                    // validate either returns true or exits the process, so Configure runs
                    // whenever control comes back.
                    if (entryPoint.validate())
                        entryPoint.Configure();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Please make sure that that the ArcGIS Server machine is running and that the account specified has administrative privileges to the site.");
                System.Environment.Exit(1);
            }
        }
        #endregion
    }
}
