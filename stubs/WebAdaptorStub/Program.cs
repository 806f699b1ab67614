// A stand-in for the Web Adaptor's setup page, which can't be had here: it serves the page that the
// configuration tool reads and checks the forms that it posts, for the one administrator account
// given on its command line. It binds to 127.0.0.1 only.
// Usage: WebAdaptorStub HTTP_PORT HTTPS_PORT USERNAME PASSWORD CERT_FILE
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

int httpPort = int.Parse(args[0]);
int httpsPort = int.Parse(args[1]);
string adminUser = args[2];
string adminPassword = args[3];

// The key pair that the tool encrypts the password with in server mode.
RSA passwordKey = RSA.Create(2048);
RSAParameters publicKey = passwordKey.ExportParameters(false);

// A self-signed TLS certificate for 127.0.0.1, written as PEM so a client can trust it.
RSA certKey = RSA.Create(2048);
CertificateRequest certRequest = new CertificateRequest("CN=127.0.0.1", certKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
SubjectAlternativeNameBuilder altNames = new SubjectAlternativeNameBuilder();
altNames.AddIpAddress(IPAddress.Loopback);
certRequest.CertificateExtensions.Add(altNames.Build());
X509Certificate2 certificate = certRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(args[4], certificate.ExportCertificatePem());

// Session id (the cookie) to the view state and event validation that its page handed out.
ConcurrentDictionary<string, (string ViewState, string EventValidation)> sessions = new ConcurrentDictionary<string, (string, string)>();
object registrationLock = new object();
string? registeredSite = null;
string? registeredPortal = null;

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpPort);
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
});
WebApplication app = builder.Build();

app.Run(async context =>
{
    string path = context.Request.Path.Value!.TrimEnd('/');
    string component = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
    // An empty segment, as in "/webadaptor//server", names no page.
    if (path.Contains("//") || (component != "server" && component != "portal"))
    {
        context.Response.StatusCode = 404;
        return;
    }
    context.Response.ContentType = "text/html; charset=utf-8";

    if (HttpMethods.IsGet(context.Request.Method))
    {
        string sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // 20 random bytes give base64 with a trailing '=', so the values always need URL-encoding.
        (string ViewState, string EventValidation) state = (Convert.ToBase64String(RandomNumberGenerator.GetBytes(20)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(20)));
        sessions[sessionId] = state;
        context.Response.Cookies.Append("SessionId", sessionId, new CookieOptions { Path = "/", HttpOnly = true });
        await context.Response.WriteAsync(Page(component, state, null, false));
        return;
    }

    IFormCollection form = await context.Request.ReadFormAsync();
    string? cookie = context.Request.Cookies["SessionId"];
    if (cookie == null || !sessions.TryGetValue(cookie, out var session)
        || form["__VIEWSTATE"] != session.ViewState || form["__EVENTVALIDATION"] != session.EventValidation)
    {
        await context.Response.WriteAsync(Page(component, ("", ""), "The session has expired or the form was not served by this page. Please reload the page.", false));
        return;
    }

    string? password = form["txt_password"];
    if (component == "server")
    {
        try
        {
            password = Encoding.UTF8.GetString(passwordKey.Decrypt(Convert.FromHexString(password!), RSAEncryptionPadding.Pkcs1));
        }
        catch (Exception)
        {
            password = null;
        }
    }

    string? error = null;
    bool warning = false;
    lock (registrationLock)
    {
        if (component == "portal" && registeredPortal != null)
        {
            error = "WebContextUrlNotConfigured: a portal is already registered with this Web Adaptor.";
        }
        else if (form["txt_userName"] != adminUser || password != adminPassword)
        {
            error = "The account &quot;" + WebUtility.HtmlEncode(form["txt_userName"]) + "&quot; is not an administrator of the site, or its password is wrong.";
        }
        else if (component == "server")
        {
            registeredSite = form["txt_siteUrl"];
            Console.WriteLine("Registered server " + registeredSite + " (administrative access " + (form["cbox_enableAdmin"] == "on" ? "on" : "off") + ")");
            warning = registeredPortal != null;
        }
        else
        {
            registeredPortal = form["txt_portalUrl"];
            Console.WriteLine("Registered portal " + registeredPortal + " (Reindex=" + form["Reindex"] + ")");
            warning = registeredSite != null;
        }
    }
    await context.Response.WriteAsync(Page(component, session, error, warning));
});

app.Start();
Console.WriteLine("Listening on http://127.0.0.1:" + httpPort + " and https://127.0.0.1:" + httpsPort + "; certificate in " + args[4]);
app.WaitForShutdown();

// The setup page: hidden fields written as the tool parses them, then the warning flag and the
// error label, if any, after the page head.
string Page(string component, (string ViewState, string EventValidation) state, string? error, bool warning)
{
    StringBuilder html = new StringBuilder();
    html.Append("<!DOCTYPE html>\n<html>\n<head><title>Web Adaptor setup</title></head>\n<body>\n<form method=\"post\">\n");
    html.Append("<input type=\"hidden\" name=\"__VIEWSTATE\" id=\"__VIEWSTATE\" value=\"" + state.ViewState + "\" />\n");
    html.Append("<input type=\"hidden\" name=\"__EVENTVALIDATION\" id=\"__EVENTVALIDATION\" value=\"" + state.EventValidation + "\" />\n");
    if (component == "server")
    {
        html.Append("<input type=\"hidden\" name=\"modulus\" id=\"modulus\" value=\"" + Convert.ToHexString(publicKey.Modulus!) + "\" />\n");
        html.Append("<input type=\"hidden\" name=\"exponent\" id=\"exponent\" value=\"" + Convert.ToHexString(publicKey.Exponent!) + "\" />\n");
    }
    if (warning)
    {
        html.Append("<input type=\"hidden\" id=\"show" + (component == "server" ? "Server" : "Portal") + "WarningMsg\" value=\"true\" />\n");
    }
    if (error != null)
    {
        html.Append("<p class=\"errorLabel\">" + error + "</p>\n");
    }
    html.Append("</form>\n</body>\n</html>\n");
    return html.ToString();
}
