/*
 * Runs the built tool against its command-line checks and against a live stub that accepts only
 * the account admin with the password s3cret. ArgumentTests expect exit code 1 and a specific
 * message for each bad or missing argument. EndToEndTests register a server over http, with the
 * password RSA-encrypted from the page's key, and a portal over https with the stub's certificate
 * trusted. They then check the exit code, the tool's output and the registration lines the stub
 * printed. Several tests chain runs against one stub, because the stub remembers registrations
 * between requests.
 */
using System.Net;
using System.Text;
using Xunit;

namespace ConfigureWebAdaptor.Tests
{
    public class ArgumentTests
    {
        /// <summary>
        /// Each case is one space-separated argument string. "USERNAME=" stays as an argument with
        /// an empty value, while "" yields no arguments at all.
        /// </summary>
        [Theory]
        [InlineData("", "Please make sure that that the")]
        [InlineData("MODE=server WA_URL=http://127.0.0.1:1/webadaptor", "ERROR: Incorrect Usage : \nUsage: ConfigureWebAdaptor KEY=value")]
        [InlineData("MODE=server WA_URL=http://127.0.0.1:1/webadaptor URL=https://gis.example.com/gis USERNAME= PASSWORD=x ISADMIN=true", "ERROR: Username is empty.")]
        [InlineData("MODE=server WA_URL=http://127.0.0.1:1/webadaptor URL=https://gis.example.com/gis USERNAME=admin PASSWORD=x", "ERROR: Enabling/disabling of admin capabilities not specified.")]
        [InlineData("MODE=portal WA_URL=http://wa.example.com/webadaptor URL=https://portal.example.com/portal USERNAME=admin PASSWORD=x", "Portal configuration requires https enabled")]
        [InlineData("MODE=portal WA_URL=https://localhost/webadaptor URL=https://portal.example.com/portal USERNAME=admin PASSWORD=x", "requires fully qualified domain name in the WebAdaptor URL")]
        [InlineData("MODE=server WA_URL=http://127.0.0.1:1/webadaptor URL=https://gis.example.com/gis USERNAME=admin PASSWORD=x ISADMIN=true", "ERROR: WebAdaptorURL does not exists.")]
        public void RejectsBadArguments(string args, string expected)
        {
            // RemoveEmptyEntries turns the empty case into zero arguments instead of one empty
            // argument.
            var (exitCode, output) = Tool.Run(null, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(1, exitCode);
            Assert.Contains(expected, output);
        }
    }

    public class EndToEndTests
    {
        /// <summary>
        /// ISADMIN=true is why the stub logs "administrative access on".
        /// </summary>
        static (int ExitCode, string Output) Server(Stub stub, string password, string path = "/webadaptor")
        {
            return Tool.Run(null, "MODE=server", "WA_URL=http://127.0.0.1:" + stub.HttpPort + path,
                "URL=https://gis.example.com:6443/gis", "USERNAME=admin", "PASSWORD=" + password, "ISADMIN=true");
        }

        /// <summary>
        /// Uses the https port and passes the stub's certificate file, because the portal WA_URL
        /// must be https. REINDEX=false shows up in the stub's log as "Reindex=false".
        /// </summary>
        static (int ExitCode, string Output) Portal(Stub stub, string username, string path = "/webadaptor")
        {
            return Tool.Run(stub.CertFile, "MODE=portal", "WA_URL=https://127.0.0.1:" + stub.HttpsPort + path,
                "URL=https://portal.example.com/portal", "USERNAME=" + username, "PASSWORD=s3cret", "REINDEX=false");
        }

        /// <summary>
        /// The stub serves any path whose last segment, after trailing slashes are trimmed, is
        /// server or portal. Both WA_URL forms are expected to reach its server page.
        /// </summary>
        [Theory]
        [InlineData("/webadaptor")]
        [InlineData("/webadaptor/server/")]
        public void ServerModeRegisters(string path)
        {
            using Stub stub = new Stub();

            var (exitCode, output) = Server(stub, "s3cret", path);

            Assert.Equal(0, exitCode);
            Assert.Contains("Successfully Registered.", output);
            // Stop returns everything the stub printed, including the line it writes when a form
            // is accepted.
            Assert.Contains("Registered server https://gis.example.com:6443/gis (administrative access on)", stub.Stop());
        }

        [Theory]
        [InlineData("/webadaptor")]
        [InlineData("/webadaptor/portal/")]
        public void PortalModeRegistersOverHttps(string path)
        {
            using Stub stub = new Stub();

            var (exitCode, output) = Portal(stub, "admin", path);

            Assert.Equal(0, exitCode);
            Assert.Contains("Successfully Registered.", output);
            Assert.Contains("Registered portal https://portal.example.com/portal (Reindex=false)", stub.Stop());
        }

        [Fact]
        public void WrongPasswordPrintsThePagesError()
        {
            using Stub stub = new Stub();

            // The stub answers a wrong password with an error label in which the quotes are
            // written as &quot;. The tool is expected to print them as plain quotes.
            var (exitCode, output) = Server(stub, "wrong");

            Assert.Equal(1, exitCode);
            Assert.Contains("The account \"admin\" is not an administrator", output);
            Assert.DoesNotContain("Registered server", stub.Stop());
        }

        /// <summary>
        /// An HttpListener answers exactly one request, since GetContext is called once, with a
        /// form lacking the modulus and exponent fields the tool needs to encrypt the password.
        /// </summary>
        [Fact]
        public void PageWithoutKeyFails()
        {
            int port = Stub.FreePort();
            using HttpListener page = new HttpListener();
            page.Prefixes.Add("http://127.0.0.1:" + port + "/");
            page.Start();
            Task.Run(() =>
            {
                HttpListenerContext context = page.GetContext();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("<html><body><form></form></body></html>"));
                context.Response.Close();
            });

            var (exitCode, output) = Tool.Run(null, "MODE=server", "WA_URL=http://127.0.0.1:" + port + "/webadaptor",
                "URL=https://gis.example.com:6443/gis", "USERNAME=admin", "PASSWORD=s3cret", "ISADMIN=true");

            Assert.Equal(1, exitCode);
            Assert.Contains("The Web Adaptor page has no public key.", output);
        }

        [Fact]
        public void WrongPortalAccountFails()
        {
            using Stub stub = new Stub();

            // An unknown account makes the stub return its error page, and portal mode is expected
            // to report only a general failure.
            var (exitCode, output) = Portal(stub, "someone");

            Assert.Equal(1, exitCode);
            Assert.Contains("Unable to register the Portal with the Web Adaptor.", output);
        }

        [Fact]
        public void SecondPortalIsRefused()
        {
            using Stub stub = new Stub();
            // The first registration must succeed so the second hits the stub's already-registered
            // portal.
            Assert.Equal(0, Portal(stub, "admin").ExitCode);

            var (exitCode, output) = Portal(stub, "admin");

            Assert.Equal(1, exitCode);
            Assert.Contains("please configure WebContextURL in the Portal Admin.", output);
        }

        [Fact]
        public void ServerAfterPortalWarnsAndRegisters()
        {
            using Stub stub = new Stub();
            // With a portal already registered, the stub adds the showServerWarningMsg flag to the
            // server page. The tool warns but still registers.
            Assert.Equal(0, Portal(stub, "admin").ExitCode);

            var (exitCode, output) = Server(stub, "s3cret");

            Assert.Equal(0, exitCode);
            Assert.Contains("Warning : This Web Adaptor has already been configured.", output);
            Assert.Contains("Successfully Registered.", output);
        }
    }
}
