/*
 * Runs App's start-up steps one at a time without WPF: command-line parsing into fields, reading
 * web-connect blaze files, signature and expiration checks, launch URI decryption, certificate
 * decisions from a saved accept and reject list, URI scheme registration in the registry, the
 * AccessPad pipe message, and error rendering. App's private methods are reached through Call and
 * its private fields through Set on a bare App, so each test fills the fields a method reads
 * before calling it. Tests that redirect XDG_DATA_HOME or write registry keys undo that in finally
 * blocks.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Lorsalia.Utilities.Generic;
using Microsoft.Win32;
using Xunit;

namespace IxleTo.Tests
{
    // App.DoStartup is WPF and can't run here: these tests run the steps it takes, App's own methods called by
    // reflection on a bare App (the WPF stand-in lets it load) and the pieces it calls inline, with the inputs it gives them.
    public class StartupTests
    {
        /// <summary>
        /// Finds a non-public instance method of App by name. An exception thrown inside the method
        /// comes out wrapped in TargetInvocationException, which the certificate test expects.
        /// </summary>
        static object Call(App app, string method, params object[] args) =>
            typeof(App).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, args);

        /// <summary>
        /// Sets a private App field to the value the start-up would have given it before the step
        /// under test runs.
        /// </summary>
        static void Set(App app, string field, object value) =>
            typeof(App).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, value);

        // Fields filled the way App.DoStartup declares these options.
        string m_HostName;
        int m_Width = 800;
        string m_ProxyPassword;
        int m_ProxyMode;
        /// <summary>
        /// int.MinValue is the start value, so the -100 given by /X:-100 is a real change that the
        /// test can see.
        /// </summary>
        int m_X = int.MinValue;
        bool m_MultiMon = true;
        bool m_Kerberos;
        UrlSchemeRegistration m_UriRegistration;

        /// <summary>
        /// Execute writes parsed values into this instance's fields through the lambdas. An option
        /// is named after its field without the m_ prefix, or by the explicit name when one is
        /// given (v, proxy-mode), and matching ignores case, as -WIDTH shows. Output collects the
        /// error and usage text.
        /// </summary>
        CommandLineParser Parser(StringWriter output)
        {
            var description = new CommandDescription
            {
                Options = CommandLineParser.Options(CommandLineOption.Create(this, () => m_HostName, "server:port", "v"),
                    CommandLineOption.Create(this, () => m_Width, "RDP session width (for single monitor, non-fullscreen)"),
                    CommandLineOption.Create(this, () => m_ProxyMode, "proxy mode", "proxy-mode"),
                    CommandLineOption.Create(this, () => m_ProxyPassword, "Proxy Password", "proxy-password"),
                    CommandLineOption.Create(this, () => m_X, "Window position if not in full screen mode"),
                    CommandLineOption.Create(this, () => m_MultiMon, "Use all the monitors"),
                    CommandLineOption.Create(this, () => m_Kerberos, "Enable Kerberos", null, CommandOptionFlag.BreakingChange),
                    CommandLineOption.Create(this, () => m_UriRegistration, "Register URI scheme")),
                MinArgs = 0,
                MaxArgs = 1,
                Description = "[options]* [blazeFile]"
            };
            // MinArgs 0 and MaxArgs 1 allow at most one free argument, a blaze file or URI; two
            // give the count error.
            return new CommandLineParser(null, description) { Output = output };
        }

        [Fact]
        public void CommandLineFillsTheFieldsAndKeepsColonsInValues()
        {
            var parser = Parser(new StringWriter());
            // Only the first colon splits an option from its value, so srv01:3390 and a:b;c stay
            // whole. Both / and - start an option, a bool with no value is true, and enum values
            // match ignoring case. The last item starts with neither prefix, so it is kept as the
            // argument.
            Assert.True(parser.Execute(new[] { "/v:srv01:3390", "-WIDTH:1024", "/UriRegistration:currentuser", "/proxy-mode:2", "/proxy-password:a:b;c", "/X:-100", "/MultiMon:false", "-kerberos", "IxleTo:AbC/+=" }));
            Assert.Equal("srv01:3390", m_HostName);
            Assert.Equal(1024, m_Width);
            Assert.Equal(UrlSchemeRegistration.CurrentUser, m_UriRegistration);
            Assert.Equal(2, m_ProxyMode);
            Assert.Equal("a:b;c", m_ProxyPassword);
            Assert.Equal(-100, m_X);
            Assert.False(m_MultiMon);
            Assert.True(m_Kerberos);
            Assert.Equal(new[] { "IxleTo:AbC/+=" }, parser.CurrentArguments);
        }

        [Theory]
        [InlineData("/bogus", "Unknown option /bogus")]
        [InlineData("a.blaze b.blaze", "Expected 0 to 1 arguments but got 2")]
        [InlineData("/X:abc", "Invalid value for option /X:abc")]
        [InlineData("/X", "Option /X needs a value")]
        [InlineData("/MultiMon:yes", "Invalid value for option /MultiMon:yes")]
        [InlineData("/UriRegistration:7", "Invalid value for option /UriRegistration:7")]
        public void BadCommandLineGivesTheErrorAndTheUsage(string commandLine, string error)
        {
            var output = new StringWriter();
            // Each row must fail and print its error first, followed by the usage, which lists
            // enum values in braces and marks the breaking-change option.
            Assert.False(Parser(output).Execute(commandLine.Split(' ')));
            Assert.StartsWith(error, output.ToString());
            Assert.Contains("/UriRegistration:{Default|CurrentUser|LocalMachine}  Register URI scheme", output.ToString());
            Assert.Contains("Enable Kerberos (breaking change)", output.ToString());
        }

        [Fact]
        public void WebConnectBlazeFileIsReadAndCanBeDeleted()
        {
            string path = Path.Combine(Path.GetTempPath(), "IxleTo-" + Guid.NewGuid() + ".blaze");
            // Lines use the name:type:value form with CRLF endings. wc client:i:1 sets WcClient,
            // and with no password line BlazePassword stays null.
            File.WriteAllText(path, "full address:s:srv01:3390\r\nwc client:i:1\r\nusername:s:bob\r\n");
            var settings = new BlazeSettings();
            settings.SetBlazeFileContent(File.ReadAllText(path));
            Assert.True(settings.WcClient);
            Assert.Null(settings.BlazePassword);
            Assert.True(path.DeleteFileIfPossible());
            Assert.False(File.Exists(path));
        }

        [Theory]
        [InlineData("digital signature2:s:4f2a9c0d1e")]
        [InlineData("digital signature:s:T2ZmZXJlZA==")]
        public void SignatureThatDoesNotMatchIsRefused(string signatureLine)
        {
            var settings = new BlazeSettings();
            // Every signed field is present with signature version 2, but the signature value
            // cannot match, so CheckDigitalSignature must return false for both the newer and the
            // older signature line.
            settings.SetBlazeFileContent("full address:s:srv01\r\nusername:s:bob\r\nx password:s:0a1b\r\nexpiration time:s:4102444800\r\n"
                + "digital signature version:s:2\r\n" + signatureLine + "\r\n");
            Assert.False((bool)Call(new App(), "CheckDigitalSignature", settings));
        }

        [Theory]
        [InlineData("4102444800", 2100)]
        [InlineData("946684800", 2000)]
        [InlineData("soon", 1)]
        [InlineData(null, 1)]
        public void ExpirationDecodesToItsUtcTimeAndBadTextToTheEarliestTime(string text, int year)
        {
            // Expiration text is read as seconds since the Unix epoch in UTC; for example,
            // 946684800 gives the first instant of the year 2000. Text that is not a number, and
            // null, give DateTime.MinValue, which the rows mark with year 1.
            Assert.Equal(year == 1 ? DateTime.MinValue : new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                ConnectAccessSharedUtils.BlazeSignDateDecode(text));
        }

        // Encrypts as SimpleEncryptor documents it, with a test key of our own.
        static string Protect(string text, string key, byte[] entropy)
        {
            // The key is derived by PBKDF2 from the key text, with the entropy as salt and 10000
            // iterations, taking 32 bytes for AES-256. The result is the IV followed by the
            // ciphertext, in Base64.
            byte[] aesKey;
            using (var derive = new Rfc2898DeriveBytes(key, entropy, 10000))
            {
                aesKey = derive.GetBytes(32);
            }
            // A fixed IV of bytes 1 to 16 keeps the output repeatable. The IV travels at the front
            // of the output, so its value does not affect decryption.
            byte[] iv = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(aesKey, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(iv.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        [Fact]
        public void UriDecryptsToTheFourFieldsAndAnotherKeyFails()
        {
            byte[] entropy = Encoding.UTF8.GetBytes("test-entropy");
            // The plain text holds four fields separated by semicolons. The URI is the scheme, a
            // colon and the Base64 text, so the scheme length plus one is cut off before
            // decrypting.
            string uri = "IxleTo:" + Protect("1;11.1.1.0;arg;https://localhost:8443/s.blaze", "test-key", entropy);
            string[] fields = new SimpleEncryptor("test-key", entropy).DecryptString(uri.Substring("IxleTo".Length + 1)).Split(';');
            Assert.Equal(new[] { "1", "11.1.1.0", "arg", "https://localhost:8443/s.blaze" }, fields);
            // Substring(7) is the same cut, the scheme name plus the colon. The test expects a key
            // derived from other text to throw CryptographicException.
            Assert.Throws<CryptographicException>(() => new SimpleEncryptor("other-key", entropy).DecryptString(uri.Substring(7)));
        }

        [Theory]
        [InlineData("LocalHost:8443", "localhost.pfx", true)]
        [InlineData("bad.example:443", "localhost.pfx", false)]
        [InlineData("localhost:8443", "ca.crt", null)]
        public void CertificateErrorIsAcceptedOrRejectedByTheSavedLists(string host, string certificateFile, bool? accepted)
        {
            // Keeps the current XDG_DATA_HOME, which SettingsTests may have set, and points it at
            // a folder of its own. Both are restored or deleted in finally.
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string folder = Path.Combine(Path.GetTempPath(), "IxleTo.StartupTests." + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                // App names the file "Lorsalia Software\\IxleToCertificateSettings.xml" in the data folder; XDocument.Load reads the
                // backslash as a folder separator under Mono too.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorsalia Software", "IxleToCertificateSettings.xml");
                // The folder must exist before SaveUtf8 writes the list there.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The gateway stand-in's certificates that .ci/run makes: the accepted entry is the localhost one.
                var saved = new X509Certificate2("/tmp/ixleto-esg-cert/localhost.pfx", "");
                // One entry rejects bad.example:443 outright. The other accepts localhost:8443
                // only with the hash of the certificate in localhost.pfx.
                new XDocument(new XElement("CertificateSettings", new XElement("Reject", "bad.example:443"),
                    new XElement("Accept", new XAttribute("Certificate", saved.GetCertHashString()), "localhost:8443"))).SaveUtf8(path);
                var app = new App();
                Set(app, "m_CertificateHost", host);
                // The arguments follow RemoteCertificateValidationCallback: sender, certificate,
                // chain, errors. Only the certificate and a name-mismatch error are given, checked
                // under m_CertificateHost. LocalHost is accepted, so host matching ignores case.
                object[] args = { null, new X509Certificate2("/tmp/ixleto-esg-cert/" + certificateFile, ""), null, SslPolicyErrors.RemoteCertificateNameMismatch };
                if (accepted == null)
                    // Another certificate for an accepted host is not taken from the list: the user is asked, with WPF's
                    // prompt, which the stand-in has no Application for.
                    Assert.Throws<TargetInvocationException>(() => Call(app, "ValidateServerCertficate", args));
                else
                    Assert.Equal(accepted, (bool)Call(app, "ValidateServerCertficate", args));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData(UrlSchemeRegistration.CurrentUser)]
        [InlineData(UrlSchemeRegistration.LocalMachine)]
        public void UriRegistrationWritesTheProtocolKeysInTheNamedHive(UrlSchemeRegistration registration)
        {
            // The other hive must stay untouched. DeleteSubKeyTree with false does not throw on a
            // missing key, so cleaning both hives in finally is safe whichever step failed.
            RegistryKey hive = registration == UrlSchemeRegistration.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
            RegistryKey other = registration == UrlSchemeRegistration.CurrentUser ? Registry.LocalMachine : Registry.CurrentUser;
            // Appending the registration value gives each row its own scheme key.
            string scheme = "IxleToTest" + registration;
            try
            {
                UriScheme.RegisterUriScheme(registration, scheme, "IxleTo Protocol", "/opt/IxleTo/IxleTo.exe", "\"%1\"");
                using (RegistryKey key = hive.OpenSubKey(@"Software\Classes\" + scheme))
                {
                    // The default value is "URL:" plus the protocol name, URL Protocol is present
                    // and empty, and shell\open\command holds the quoted program followed by the
                    // argument pattern.
                    Assert.Equal("URL:IxleTo Protocol", key.GetValue(""));
                    Assert.Equal("", key.GetValue("URL Protocol"));
                    Assert.Equal("\"/opt/IxleTo/IxleTo.exe\" \"%1\"", key.OpenSubKey(@"shell\open\command").GetValue(""));
                }
                Assert.Null(other.OpenSubKey(@"Software\Classes\" + scheme));
            }
            finally
            {
                hive.DeleteSubKeyTree(@"Software\Classes\" + scheme, false);
                other.DeleteSubKeyTree(@"Software\Classes\" + scheme, false);
            }
        }

        [Fact]
        public void AccessPadGetsTheConnectionMessageOverItsPipe()
        {
            var settings = new BlazeSettings();
            string pid = Guid.NewGuid().ToString("N");
            // AP host, user and pid decide the pipe name. AP connection includes a non-ASCII
            // character, so the exact encoding of the text shows up in the bytes.
            settings.SetBlazeFileContent("full address:s:srv01\r\nwc client:i:1\r\nblaze password:s:pw\r\nAP host:s:ws1\r\nAP user:s:bob\r\nAP pid:s:" + pid
                + "\r\nAP connection:s:a\u20ac\r\n");
            // The pipe AccessPad serves: "Blaze" + host_user_pid.
            using (var server = new NamedPipeServerStream("Blazews1_bob_" + pid))
            {
                // WaitForConnectionAsync lets the client connect on this thread while the server
                // side waits.
                Task accept = server.WaitForConnectionAsync();
                // DoStartup's two steps, with the builder it passes.
                var app = new App();
                // The stream from the first step is stored in m_AccessPadConnection before the
                // send, the order the two start-up steps take. The builder writes the C command
                // and the two connection strings.
                using (var connection = (Stream)Call(app, "CreateAccessPadConnectionForWebConnect", settings))
                {
                    Set(app, "m_AccessPadConnection", connection);
                    Call(app, "SendWebConnectMessage", settings, new Action<Stream>(stream =>
                    {
                        QDataStreamHelper.Write(stream, 'C');
                        QDataStreamHelper.WriteUnicode(stream, settings.AccessPadConnection);
                        QDataStreamHelper.WriteUnicode(stream, settings.AccessPadConnectionTarget);
                    }));
                }
                // Leaving the using block disposes the client end, so CopyTo reaches the end of
                // the pipe and receives the whole message exactly as it was framed.
                Assert.True(accept.Wait(3000));
                var received = new MemoryStream();
                server.CopyTo(received);
                Assert.Equal("00-00-00-0E-00-43-00-00-00-04-00-61-20-AC-FF-FF-FF-FF", BitConverter.ToString(received.ToArray()));
            }
        }

        [Fact]
        public void ErrorsRenderTheirMessageChainAndTheLogAddsTheStacks()
        {
            Exception error;
            try
            {
                // Throwing and catching for real gives both exceptions stack traces and a true
                // inner link for Render to walk.
                try
                {
                    throw new IOException("disk gone");
                }
                catch (Exception inner)
                {
                    throw new InvalidOperationException("Cannot load", inner);
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            // Without options, Render gives one line per message, outermost first. Chomp removes
            // the trailing newline that the rendered text ends with.
            Assert.Equal("Cannot load" + Environment.NewLine + "disk gone", TranslationDatabase.Render(error).Chomp());
            // With renderStackTrace, each exception in the chain gets its full type name and its
            // stack, so this test method's name appears.
            string log = TranslationDatabase.Render(error, null, "en-us", renderStackTrace: true);
            Assert.StartsWith("System.InvalidOperationException: Cannot load", log);
            Assert.Contains("System.IO.IOException: disk gone", log);
            Assert.Contains(nameof(ErrorsRenderTheirMessageChainAndTheLogAddsTheStacks), log);

            // A blaze file without a full address is a user error: no stack, so ShowException writes no log for it.
            var missing = Assert.ThrowsAny<ApplicationExceptionNoStack>(() => new BlazeSettings().SetBlazeFileContent("username:s:bob\r\n"));
            // An ApplicationExceptionNoStack renders only as its type name and message, even when
            // stacks are asked for.
            Assert.Equal(missing.GetType().FullName + ": 'full address' must be present in the blaze file" + Environment.NewLine,
                TranslationDatabase.Render(missing, null, "en-us", renderStackTrace: true));
        }
    }
}
