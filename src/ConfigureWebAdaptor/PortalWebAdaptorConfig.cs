/*
 * Registers a portal with a web adaptor from the command line by replaying the adaptor's ASP.NET
 * setup form. validate checks the parsed arguments and stores them in fields, and any missing or
 * malformed value exits the process with code 1. Configure then calls getPage, which GETs the
 * form, keeps its cookies in the static cookieColl and scrapes the __VIEWSTATE and
 * __EVENTVALIDATION hidden fields, and Configure posts those back with the portal URL and
 * credentials. validate has to run first, because getPage exits when waUri is unset. Outcomes
 * reach the caller through console text and the process exit code, not through return values.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security;
using System.Threading;
using System.Web;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Security.Principal;
using ESRI.ArcGIS.WebAdaptor.ConfigureWebAdaptor;

namespace ConfigureWebAdaptor
{
    class PortalWebAdaptorConfig
    {
        /// <summary>
        /// Static, so every instance passes this one container to both the GET in getPage and the
        /// POST in Configure.
        /// </summary>
        public static System.Net.CookieContainer serverCookie = new System.Net.CookieContainer();

        #region Private Members

        private Uri portalUri;
        private Uri waUri;
        private string username;
        private string password;
        private string enableAdminAccess;
        private string viewState;
        private string eventValidation;
        /// <summary>
        /// Filled from the GET response in getPage and handed to the POST in Configure, so getPage
        /// must run before the body is sent.
        /// </summary>
        private static CookieCollection cookieColl;
        /// <summary>
        /// 360 × 1000 = 360000, passed as the timeout to both Util requests.
        /// </summary>
        private int requestTimeOut = 360 * 1000;
        /// <summary>
        /// Sent as the Reindex form field. It stays "true" unless a valid REINDEX argument replaces
        /// it in validate.
        /// </summary>
        private string reindex = "true";
        CommandLineParams properties;
        #endregion

        public PortalWebAdaptorConfig(CommandLineParams properties)
        {
            // OR-ing adds TLS 1.0, 1.1 and 1.2 to the protocols already enabled without removing
            // any, and the setting is process-wide for later requests.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls |
                              SecurityProtocolType.Tls11 |
                              SecurityProtocolType.Tls12;
            this.properties = properties;
        }
        /// <summary>
        /// Returns true only when every check passes. Each failing check calls Environment.Exit(1),
        /// so callers never see false.
        /// </summary>
        public bool validate()
        {
            // Fewer than five parsed properties, including none at all, prints the help text and
            // exits with 1 before any single argument is checked.
            if (properties == null || properties.GetPropertyCount() == 0 || properties.GetPropertyCount() < 5)
            {
                Console.WriteLine("ERROR: Incorrect Usage : ");
                CommandLineParams.PrintHelp();
                System.Environment.Exit(1);
            }
            #region Parameter checks

            // check for the WAUrl
            if (properties.contains("WA_URL"))
            {
                try
                {
                    waUri = new Uri(properties.GetValue("WA_URL"));

                    // check if the path ends with "portal"
                    // if not modify the URL
                    if (!waUri.LocalPath.TrimEnd('/').EndsWith("/portal"))
                    {
                        UriBuilder newUriBuilder = new UriBuilder();
                        newUriBuilder.Host = waUri.Host;
                        newUriBuilder.Port = waUri.Port;
                        newUriBuilder.Scheme = waUri.Scheme;
                        newUriBuilder.Path = waUri.LocalPath.TrimEnd('/') + "/portal/";
                        waUri = newUriBuilder.Uri;
                    }
                }
                catch (Exception)
                {
                    // A string that Uri cannot parse ends up here, and the process exits before
                    // waUri is used.
                    Console.WriteLine("ERROR: Incorrect WebAdaptorURL format.");
                    System.Environment.Exit(1);
                }
                // The scheme is lowered before comparing, so HTTP in any case is refused. Only
                // plain http is rejected.
                if (waUri.Scheme.ToLower().Equals("http"))
                {
                    Console.WriteLine("Portal configuration requires https enabled on the Web Server. Please use https URL of the WebAdaptor.");
                    System.Environment.Exit(1);
                }
                // A host with no dot, such as a bare machine name or localhost, is refused. A
                // dotted IPv4 address passes this test.
                if (!waUri.Host.Contains("."))
                {
                    Console.WriteLine("Portal configuration requires fully qualified domain name in the WebAdaptor URL");
                    System.Environment.Exit(1);
                }
            }
            else
            {
                Console.WriteLine("ERROR: Web Adaptor URL not specified.");
                System.Environment.Exit(1);
            }
            // check if the URL is specified
            if (properties.contains("URL"))
            {
                try
                {
                    portalUri = new Uri(properties.GetValue("URL"));
                }
                catch (Exception)
                {
                    Console.WriteLine("Incorrect PortalURL format.");
                    System.Environment.Exit(1);
                }

                // The portal URL gets the same dotted-host test, but unlike the adaptor URL it may
                // use http.
                if (!portalUri.Host.Contains("."))
                {
                    Console.WriteLine("Portal configuration requires fully qualified domain name in the Portal URL");
                    System.Environment.Exit(1);
                }
            }
            else
            {
                Console.WriteLine("ERROR: PortalURL not specified.");
                System.Environment.Exit(1);
            }

            // check username
            if (properties.contains("USERNAME"))
            {
                // A key given with an empty value counts as an error, the same as a missing key.
                username = properties.GetValue("USERNAME");
                if (String.IsNullOrEmpty(username))
                {
                    Console.WriteLine("ERROR: Username is empty.");
                    System.Environment.Exit(1);
                }
            }
            else
            {
                Console.WriteLine("ERROR: Username not specified.");
                System.Environment.Exit(1);
            }

            // check password
            if (properties.contains("PASSWORD"))
            {
                password = properties.GetValue("PASSWORD");
                if (String.IsNullOrEmpty(password))
                {
                    Console.WriteLine("ERROR: password is empty.");
                    System.Environment.Exit(1);
                }
            }
            else
            {
                Console.WriteLine("ERROR: Password not specified.");
                System.Environment.Exit(1);
            }

            if (properties.contains("REINDEX"))
            {
                // An empty REINDEX becomes "true", and so does any value other than true or false
                // in any case. Example: "yes" becomes "true", while "FALSE" is kept as "FALSE" and
                // sent unchanged.
                reindex = String.IsNullOrEmpty(properties.GetValue("REINDEX")) ? "true" : properties.GetValue("REINDEX");
                if (String.Compare(reindex, "true", true) != 0 && String.Compare(reindex, "false", true) != 0)
                {
                    reindex = "true";
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Loads the form state, builds a URL-encoded form body, posts it to waUri and reads the
        /// returned HTML to decide success or failure. Every failure path exits with 1.
        /// </summary>
        public void Configure()
        {
            try
            {
                // getPage is what fills viewState and eventValidation, which the body below
                // depends on.
                if (!getPage())
                    return;
                Console.WriteLine("Configuring Web adaptor...");
                Console.Out.Flush();
                Console.WriteLine();
                //Issue registration
                //Make calls to register the webadaptor.

                // contruct the post request.

                System.Text.StringBuilder requestPayload = new System.Text.StringBuilder();
                // Empty event fields plus the scraped state reproduce a normal form submission.
                // viewState and eventValidation were already URL-encoded in getPage, so they are
                // appended as they are.
                requestPayload.Append("__EVENTTARGET=&__EVENTARGUMENT=");

                requestPayload.Append("&__VIEWSTATE=");
                requestPayload.Append(viewState);

                requestPayload.Append("&__EVENTVALIDATION=");
                requestPayload.Append(eventValidation);

                requestPayload.Append("&txt_portalUrl=");
                // User values are URL-encoded so that a '&' or '=' in, say, the password cannot
                // split or rename a form field.
                requestPayload.Append(HttpUtility.UrlEncode(this.portalUri.ToString()));

                requestPayload.Append("&txt_userName=");
                requestPayload.Append(HttpUtility.UrlEncode(this.username));

                requestPayload.Append("&txt_password=");
                requestPayload.Append(HttpUtility.UrlEncode(this.password));

                requestPayload.Append("&portalConfigurer=Configure");

                requestPayload.Append("&RequestType=cmdline");


                requestPayload.Append("&Reindex=");
                requestPayload.Append(this.reindex);

                // The POST carries both the shared container and the cookies captured from the
                // GET.
                string returnString = Util.SendHttpPostRequest(this.waUri, requestPayload.ToString(), serverCookie, cookieColl, this.requestTimeOut);

                // The reply is the rendered page. An errorLabel paragraph means failure, and
                // marker text inside the page picks which message is printed before exiting with
                // 1.
                if (returnString.IndexOf("<p class=\"errorLabel\">") > 0)
                {
                    if (returnString.IndexOf("WebContextUrlNotConfigured") > 0)
                    {
                        Console.WriteLine("A Web Adaptor has already been configured with Portal for ArcGIS. For configuring multiple Web Adaptors with Portal, please configure WebContextURL in the Portal Admin.");
                        System.Environment.Exit(1);
                    }
                    else if (returnString.IndexOf("wa_portalversionmismatch") > 0)
                    {
                        Console.WriteLine("Unable to configure the Portal with the Web Adaptor. Please make sure that the Portal and WebAdaptor are of the same version.");
                        System.Environment.Exit(1);
                    }
                    else
                    {
                        Console.WriteLine("Unable to register the Portal with the Web Adaptor. Please make sure that that the Portal is running and that the account specified has administrative privileges.");
                        System.Environment.Exit(1);
                    }
                }
                else
                {
                    // With no error label the registration counts as done. The hidden
                    // showPortalWarningMsg field set to true only adds a warning line.
                    if (returnString.IndexOf("id=\"showPortalWarningMsg\" value=\"true\"") > 0)
                    {
                        Console.WriteLine("Warning : This Web Adaptor has already been configured. Please configure separate Web Adaptors for Server and Portal.");
                    }

                    Console.WriteLine("Successfully Registered.");
                }
            }
            catch (Exception e)
            {
                // Only a timeout is special: the registration may still finish, so the user is
                // pointed at the portal home page and the process exits with 0.
                WebException wE = e as WebException;
                if (wE != null && wE.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    UriBuilder waUriBuilder = new UriBuilder(waUri);
                    string searchTerm = waUriBuilder.Path;
                    int i = searchTerm.IndexOf("/webadaptor");
                    if (i > 0)
                        searchTerm = searchTerm.Remove(i);
                    waUriBuilder.Path = searchTerm;
                    string strDisplayUrl = waUriBuilder.Uri.ToString().TrimEnd(new char[] { '/' }) + "/home";
                    Console.WriteLine("The operation timed out while waiting for a response from the portal application. Please open the portal application using the URL " + strDisplayUrl + " to see if configuring the Web Adaptor completed successfully.");
                    System.Environment.Exit(0);
                }
                // Every other exception, including a WebException that is not a timeout, is
                // printed and exits with 1.
                Console.WriteLine("Unable to register. " + e.Message);
                System.Environment.Exit(1);
            }
        }
        /// <summary>
        /// GETs the adaptor page and captures its cookies and form state. It returns true on
        /// success, and every failure exits with 1.
        /// </summary>
        public bool getPage()
        {
            try
            {
                if (waUri == null)
                {
                    System.Environment.Exit(1);
                    return false;
                }
                using HttpWebResponse httpResponse = Util.SendHttpGetRequest(waUri, "", serverCookie, requestTimeOut);
                // Saved in the static field so that Configure's POST can send the session cookies
                // back.
                cookieColl = httpResponse.Cookies;
                using var reader = new StreamReader(httpResponse.GetResponseStream());
                string returnString = reader.ReadToEnd();

                string searchString = @"id=""__VIEWSTATE"" value=""";
                // The value starts right after the opening quote of value=" and ends at the next
                // quote. Example: id="__VIEWSTATE" value="abc" yields abc.
                int viewStartIndex = returnString.IndexOf(searchString) + searchString.Length;
                int viewEndIndex = returnString.IndexOf("\"", viewStartIndex);
                viewState = returnString.Substring(viewStartIndex, viewEndIndex - viewStartIndex);

                searchString = @"id=""__EVENTVALIDATION"" value=""";
                viewStartIndex = returnString.IndexOf(searchString) + searchString.Length;
                viewEndIndex = returnString.IndexOf("\"", viewStartIndex);
                eventValidation = returnString.Substring(viewStartIndex, viewEndIndex - viewStartIndex);

                // Encoded once here so that Configure can append the values directly, keeping
                // characters such as +, / and = from being misread in the form body.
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
                    // A 403 reply means the page refuses remote callers, so the message tells the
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
                    Console.WriteLine("Unable to register with Portal. " + e.Message);
                    System.Environment.Exit(1);
                    return false;
                }
                catch (Exception)
                {
                    // Reached if inspecting the exception throws in turn, for example when the
                    // cast of Response to HttpWebResponse fails. It falls back to the same
                    // missing-URL message.
                    Console.WriteLine("ERROR: WebAdaptorURL does not exists.");
                    System.Environment.Exit(1);
                    return false;
                }
            }
        }
    }
}
