/*
 * Starts a remote desktop session from command-line options, a blaze settings file, an encrypted
 * URI-scheme link, or an interactive configuration dialog. DoStartup parses arguments into the m_
 * fields and then picks one path: register the URI scheme and exit, build BlazeSettings from
 * downloaded or local blaze content, build them from /v and the display options, or hand off to
 * RunViaUi when neither is given. For links, ValidateServerCertficate reads m_CertificateHost
 * during the download and consults a per-user XML list of accepted and rejected hosts, which it
 * may add to. Built settings then go through signature and event checks, an optional named-pipe
 * notice, and finally MainWindow; any startup error ends in ShowException and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
	public partial class App : Application, IDisposable
	{
		private string m_CheckEvent;

		private string m_HostName;

		/// <summary>
		/// The default comes from the system environment variable; the /DebugMode option can still
		/// override it because parsing runs later in DoStartup.
		/// </summary>
		private bool m_DebugMode = EnvironmentVariableUtils.GetSystemEnvironmentVariable(ERDP_DEBUG_MODE_ENV, false, false);

		private bool m_MultiMon;

		private bool m_Span;

		private bool m_FullScreen;

		private int m_Width = 800;

		private int m_Height = 600;

		/// <summary>
		/// int.MinValue is kept when /X or /Y is not given, and is passed unchanged to MainWindow
		/// as InitialLeft or InitialTop.
		/// </summary>
		private int m_X = int.MinValue;

		private int m_Y = int.MinValue;

		private bool m_AutoResize;

		private string m_ProxyServer;

		private string m_ProxyUser;

		private string m_ProxyPassword;

		private int m_ProxyMode;

		private bool m_Kerberos;

		private MainWindow m_MainWindow;

		private const string ErdpUriScheme = "IxleTo";

		private const string ErdpFriendlyName = "IxleTo Protocol";

		private UrlSchemeRegistration m_UriRegistration;

		/// <summary>
		/// Holds "host:port" of the settings URL. DoStartup sets it before DownloadData because
		/// ValidateServerCertficate matches list entries against it.
		/// </summary>
		private string m_CertificateHost;

		/// <summary>
		/// Null when no pipe peer is connected; SendWebConnectMessage treats null as nothing to
		/// send, and Dispose releases it.
		/// </summary>
		private NamedPipeClientStream m_AccessPadConnection;

		private static string ERDP_DEBUG_MODE_ENV = "ERDP_DEBUG_MODE";

		/// <summary>
		/// Checks run in a fixed order: no policy errors accepts at once; a Reject entry for the
		/// host refuses even before the hash is read; an Accept entry with the same host and
		/// certificate hash accepts. Otherwise the user is asked, and declining ends the process.
		/// </summary>
		private bool ValidateServerCertficate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors == SslPolicyErrors.None)
			{
				return true;
			}
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorsalia Software\\IxleToCertificateSettings.xml");
			XDocument xDocument = null;
			try
			{
				// A missing directory, missing file or unreadable XML all leave xDocument null, so
				// neither list applies and the user is asked.
				if (Directory.Exists(Path.GetDirectoryName(path)))
				{
					xDocument = XDocument.Load(path);
				}
			}
			catch
			{
			}
			if (xDocument != null && xDocument.Root.Descendants("Reject").Any((XElement a) => a.Value.EqualsInvariantIgnoreCase(m_CertificateHost)))
			{
				return false;
			}
			string certificateHash = cert.GetCertHashString();
			if (xDocument != null && xDocument.Root.Descendants("Accept").Any((XElement a) => a.Value.EqualsInvariantIgnoreCase(m_CertificateHost) && (string)a.Attribute("Certificate") == certificateHash))
			{
				return true;
			}
			StartupErrorData startupErrorData = new StartupErrorData
			{
				ErrorMessage = $"{m_CertificateHost} ({sslPolicyErrors})"
			};
			ShutdownMode shutdownMode = Current.ShutdownMode;
			// Explicit shutdown stops WPF from ending the application when this dialog closes
			// while no other window is open; the previous mode is restored afterwards.
			Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			StartupErrorMessage startupErrorMessage = new StartupErrorMessage(startupErrorData);
			startupErrorMessage.ShowDialog();
			Current.ShutdownMode = shutdownMode;
			// AcceptCertificate is nullable, so both false and an unanswered dialog end the
			// process with code 1.
			if (startupErrorData.AcceptCertificate != true)
			{
				Environment.Exit(1);
			}
			if (startupErrorData.Remember)
			{
				if (xDocument == null)
				{
					xDocument = new XDocument(new XElement("CertificateSettings"));
				}
				// The host text is the element value and the hash the attribute, matching what the
				// Accept lookup above compares; failures to create the directory or save are
				// ignored and the certificate is still accepted for this run.
				xDocument.Root.Add(new XElement("Accept", new XAttribute("Certificate", certificateHash), m_CertificateHost));
				try
				{
					if (!Directory.Exists(Path.GetDirectoryName(path)))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(path));
					}
					xDocument.SaveUtf8(path);
				}
				catch
				{
				}
			}
			return true;
		}

		private void DoStartup(object sender, StartupEventArgs args)
		{
			try
			{
				BlazeSettings blazeSettings;
				// A value of exactly 99 shows the raw argument list before anything else is
				// parsed.
				if (EnvironmentVariableUtils.GetSystemEnvironmentVariable(ERDP_DEBUG_MODE_ENV, 0) == 99)
				{
					("IxleTo: " + args.Args.CslString()).MessageBoxForSplashScreen();
				}
				base.DispatcherUnhandledException += UnhandledExceptionHandlerDispatcher;
				AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandlerAppDomain;
				// Each option writes straight into the named field; MaxArgs of 1 allows at most
				// one positional blaze file or URI.
				CommandDescription description = new CommandDescription
				{
					Options = CommandLineParser.Options(CommandLineOption.Create(this, () => m_HostName, "server:port", "v"), CommandLineOption.Create(this, () => m_Span, "Not supported.  Use /MultiMon instead"), CommandLineOption.Create(this, () => m_MultiMon, "Use all the monitors"), CommandLineOption.Create(this, () => m_FullScreen, "Start in full-screen mode"), CommandLineOption.Create(this, () => m_Width, "RDP session width (for single monitor, non-fullscreen)"), CommandLineOption.Create(this, () => m_Height, "RDP session height (for single monitor, non-fullscreen)"), CommandLineOption.Create(this, () => m_AutoResize, "Resize the RDP session when the window is resized"), CommandLineOption.Create(this, () => m_CheckEvent, "If the blaze file is supported set the event. Otherwise exit with code 99."), CommandLineOption.Create(this, () => m_DebugMode, "Include additional debugging information in error messages"), CommandLineOption.Create(this, () => m_X, "Window position if not in full screen mode"), CommandLineOption.Create(this, () => m_Y, "Window position if not in full screen mode"), CommandLineOption.Create(this, () => m_ProxyMode, "proxy mode", "proxy-mode"), CommandLineOption.Create(this, () => m_ProxyServer, "Proxy server:port", "proxy-server"), CommandLineOption.Create(this, () => m_ProxyUser, "Proxy User", "proxy-user"), CommandLineOption.Create(this, () => m_ProxyPassword, "Proxy Password", "proxy-password"), CommandLineOption.Create(this, () => m_UriRegistration, "Register URI scheme"), CommandLineOption.Create(this, () => m_Kerberos, "Enable Kerberos", null, CommandOptionFlag.BreakingChange)),
					MinArgs = 0,
					MaxArgs = 1,
					Description = "[options]* [blazeFile]"
				};
				CommandLineParser commandLineParser = new CommandLineParser(null, description);
				// Parser output is captured so usage or error text becomes the message of the
				// thrown exception instead of going to the console.
				using (StringWriter stringWriter = new StringWriter())
				{
					commandLineParser.Output = stringWriter;
					if (!commandLineParser.Execute(args.Args))
					{
						throw new ApplicationExceptionNoTranslateNoStack(stringWriter.ToString());
					}
				}
				commandLineParser.Output = null;
				DebuggingEx.VerboseDebugging = m_DebugMode;
				// Any registration value other than Default only registers the scheme and exits
				// with code 0, without connecting.
				if (m_UriRegistration != UrlSchemeRegistration.Default)
				{
					UriScheme.RegisterUriScheme(m_UriRegistration, ErdpUriScheme, ErdpFriendlyName, Assembly.GetExecutingAssembly().Location, "\"%1\"");
					Environment.Exit(0);
				}
				string blazeFile = null;
				string fileContent = null;
				if (commandLineParser.CurrentArguments.Any())
				{
					if (!string.IsNullOrEmpty(m_HostName))
					{
						throw new ApplicationExceptionNoTranslateNoStack("Cannot specify /v when a blaze file is supplied");
					}
					blazeFile = commandLineParser.CurrentArguments[0];
					// The link is the scheme name and a colon, compared case-insensitively,
					// followed by encrypted text.
					if (blazeFile.StartsWith(ErdpUriScheme + ":", StringComparison.CurrentCultureIgnoreCase))
					{
						try
						{
							string protectedData = blazeFile.Substring(ErdpUriScheme.Length + 1);
							byte[] entropy = Encoding.UTF8.GetBytes("<uri-scheme-entropy>");
							string[] array = new SimpleEncryptor("<uri-scheme-key>", entropy).DecryptString(protectedData).Split(';');
							// The decrypted text must split on ';' into exactly four fields with
							// "1" first; field 1 is the minimum product version and field 3 the
							// settings URL.
							if (array.Length != 4 || array[0] != "1")
							{
								throw new ApplicationExceptionNoTranslateNoStack("Cannot parse URI scheme invocation. Please update and try again.");
							}
							string text2 = array[1];
							string arg = array[2];
							string text3 = array[3];
							string productVersion = ReflectionUtilities2.GetProductVersion(includeBuild: true);
							Version version = new Version(text2);
							Version version2 = new Version(productVersion);
							if (version2 < version && version2.Revision != 0)
							{
								throw new ApplicationExceptionNoTranslateNoStack("This version of IxleTo is out-of-date.  Please update and try again.");
							}
							// The callback is added to the process-wide ServicePointManager, so
							// the HTTPS download below is validated by ValidateServerCertficate.
							ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertficate;
							using (WebClient webClient = new WebClient())
							{
								Uri uri = new Uri(text3);
								m_CertificateHost = uri.Host + ":" + uri.Port;
								byte[] bytes = webClient.DownloadData(text3);
								fileContent = Encoding.UTF8.GetString(bytes);
							}
						}
						catch (ApplicationExceptionNoTranslateNoStack)
						{
							throw;
						}
						catch (Exception ex)
						{
							throw new ApplicationExceptionNoTranslateNoStack("Unable to retrieve settings: " + ex.Message);
						}
					}
					else if (File.Exists(blazeFile))
					{
						fileContent = File.ReadAllText(blazeFile);
					}
					else
					{
						throw new ApplicationExceptionNoTranslateNoStack("\"" + blazeFile + "\" not found");
					}
					blazeSettings = new BlazeSettings();
					// SetDefaultsForBlazeFile is empty, so defaults come from BlazeSettings and
					// the file content alone.
					SetDefaultsForBlazeFile(blazeSettings);
					blazeSettings.SetBlazeFileContent(fileContent);
					// These are assigned after the file content, so command-line Kerberos and
					// proxy values replace whatever the file set.
					blazeSettings.KerberosMode = m_Kerberos;
					blazeSettings.ProxyMode = m_ProxyMode;
					blazeSettings.ProxyServer = m_ProxyServer;
					blazeSettings.ProxyUser = m_ProxyUser;
					blazeSettings.ProxyPassword = m_ProxyPassword;
					// WcClient files are deleted once read; in check-event mode deletion waits
					// until after the event is set further down.
					if (blazeSettings.WcClient && string.IsNullOrEmpty(m_CheckEvent) && blazeFile != null)
					{
						blazeFile.DeleteFileIfPossible();
					}
					// Signatures are checked only when the file carries no BlazePassword. On
					// failure the event is still set so a waiting process is released before exit
					// code 1.
					if (blazeSettings.BlazePassword == null && !CheckDigitalSignature(blazeSettings))
					{
						if (!m_CheckEvent.IsNullOrEmpty())
						{
							using (EventWaitHandle eventWaitHandle = EventWaitHandle.OpenExisting(m_CheckEvent))
							{
								eventWaitHandle.Set();
							}
						}
						"Digital signature is incorrect".MessageBoxForSplashScreen();
						Environment.Exit(1);
					}
				}
				else
				{
					if (string.IsNullOrEmpty(m_HostName))
					{
						RunViaUi();
						return;
					}
					blazeSettings = new BlazeSettings();
					SetDefaultsForCommandLine(blazeSettings);
					// MultiMon wins over Span; choosing any of FullScreen, Span or MultiMon gives
					// full-screen mode.
					MonitorForRemoteSession useMultiMon = m_MultiMon ? MonitorForRemoteSession.UseAll : (m_Span ? MonitorForRemoteSession.SpanAll : MonitorForRemoteSession.Current);
					MsRdpScreenModeId screenMode = (!m_FullScreen && !m_Span && !m_MultiMon) ? MsRdpScreenModeId.Normal : MsRdpScreenModeId.FullScreen;
					blazeSettings.FullAddress = m_HostName;
					blazeSettings.ScreenMode = screenMode;
					blazeSettings.UseMultiMon = useMultiMon;
					blazeSettings.AutoResizeEnabled = m_AutoResize;
					blazeSettings.DesktopHeight = m_Height;
					blazeSettings.DesktopWidth = m_Width;
					blazeSettings.KerberosMode = m_Kerberos;
					blazeSettings.ProxyMode = m_ProxyMode;
					blazeSettings.ProxyServer = m_ProxyServer;
					blazeSettings.ProxyUser = m_ProxyUser;
					blazeSettings.ProxyPassword = m_ProxyPassword;
				}
				IxleToVM viewModel = new IxleToVM(blazeSettings, IxleTo.MainWindow.VirtualScreenPixels);
				// In check-event mode an unsupported file exits with 99 without setting the event;
				// OpenExisting throws when the event does not exist, which ends in exit code 1.
				if (!m_CheckEvent.IsNullOrEmpty())
				{
					if (!viewModel.Controller.BlazeFileSupported())
					{
						Debugging.DebugMessage("Cannot use IxleTo because the Blaze file is not supported");
						Environment.Exit(99);
					}
					using (EventWaitHandle eventWaitHandle2 = EventWaitHandle.OpenExisting(m_CheckEvent))
					{
						eventWaitHandle2.Set();
					}
					if (blazeSettings.WcClient)
					{
						blazeFile.DeleteFileIfPossible();
					}
				}
				// When the session is launched seamlessly elsewhere, this process exits with 0 and
				// opens no window.
				if (viewModel.LaunchSeamlessInOtherSession())
				{
					Environment.Exit(0);
				}
				// The payload is the tag 'C' followed by two Unicode strings; nothing is sent when
				// no pipe was opened.
				m_AccessPadConnection = CreateAccessPadConnectionForWebConnect(blazeSettings);
				SendWebConnectMessage(blazeSettings, delegate (Stream ms)
				{
					QDataStreamHelper.Write(ms, 'C');
					QDataStreamHelper.WriteUnicode(ms, blazeSettings.AccessPadConnection);
					QDataStreamHelper.WriteUnicode(ms, blazeSettings.AccessPadConnectionTarget);
				});
				m_MainWindow = new MainWindow(viewModel)
				{
					InitialTop = m_Y,
					InitialLeft = m_X
				};
				m_MainWindow.Show();
			}
			catch (Exception ex2)
			{
				ShowException(ex2);
				Environment.Exit(1);
			}
		}

		/// <summary>
		/// Returns false when neither signature is present and true without further checks when
		/// XPassword is empty. Otherwise both signatures are recomputed from the fields,
		/// DigitalSignature2 is preferred over DigitalSignature, and the result also requires the
		/// decoded expiry not to have passed in UTC.
		/// </summary>
		private bool CheckDigitalSignature(BlazeSettings blazeSettings)
		{
			if (blazeSettings.DigitalSignature.IsNullOrEmpty() && blazeSettings.DigitalSignature2.IsNullOrEmpty())
			{
				return false;
			}
			if (blazeSettings.XPassword.IsNullOrEmpty())
			{
				return true;
			}
			DateTime dateTime = ConnectAccessSharedUtils.BlazeSignDateDecode(blazeSettings.ExpirationTime);
			string shareCode = "<blaze-share-code>";
			// AlternateShell is used unless empty, in which case XrdpAlternateShell is used, or
			// null if both are empty.
			Tuple<string, string> tuple = ConnectAccessSharedUtils.BlazeSign(blazeSettings.DigitalSignatureVersion, shareCode, blazeSettings.Username, blazeSettings.FullAddress, blazeSettings.AlternateShell.EmptyAsNull() ?? blazeSettings.XrdpAlternateShell.EmptyAsNull(), dateTime);
			string digitalSignature = tuple.Item1;
			string digitalSignature2 = tuple.Item2;
			bool flag = false;
			if (!string.IsNullOrEmpty(blazeSettings.DigitalSignature2))
			{
				flag = blazeSettings.DigitalSignature2 == digitalSignature2;
			}
			else if (!string.IsNullOrEmpty(blazeSettings.DigitalSignature))
			{
				flag = blazeSettings.DigitalSignature == digitalSignature;
			}
			if (!(flag && DateTime.UtcNow <= dateTime))
			{
				return false;
			}
			return true;
		}

		private NamedPipeClientStream CreateAccessPadConnectionForWebConnect(BlazeSettings blazeSettings)
		{
			// A pipe is only attempted for WcClient settings that carry both an AccessPadPid and a
			// BlazePassword.
			if (blazeSettings.AccessPadPid == null || blazeSettings.BlazePassword == null || !blazeSettings.WcClient)
			{
				return null;
			}
			string connectionId = blazeSettings.AccessPadHost + "_" + blazeSettings.AccessPadUser + "_" + blazeSettings.AccessPadPid;
			// Example: host "h1", user "u" and pid "42" give the pipe name "Blazeh1_u_42", opened
			// on the local machine.
			string pipeName = "Blaze" + connectionId;
			try
			{
				NamedPipeClientStream namedPipeClientStream = new NamedPipeClientStream(pipeName);
				// Waits up to 1000 ms; a timeout or any other failure returns null rather than
				// stopping startup.
				namedPipeClientStream.Connect(1000);
				return namedPipeClientStream;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Frames each message as a length prefix followed by the bytes written by builder; send
		/// errors are only logged.
		/// </summary>
		private void SendWebConnectMessage(BlazeSettings blazeSettings, Action<Stream> builder)
		{
			if (m_AccessPadConnection == null)
			{
				return;
			}
			try
			{
				byte[] buffer;
				int length;
				using (MemoryStream memoryStream = new MemoryStream())
				{
					// A zero placeholder is written first so builder appends after the header; its
					// size is then subtracted from the total.
					QDataStreamHelper.Write(memoryStream, 0);
					int headerLength = (int)memoryStream.Length;
					builder(memoryStream);
					// GetBuffer returns the stream's own array, so the prefix rewritten below
					// still lands in buffer. Example: a 4-byte header and 20 payload bytes give
					// length 24 and a prefix of 20.
					buffer = memoryStream.GetBuffer();
					length = (int)memoryStream.Length;
					memoryStream.Seek(0L, SeekOrigin.Begin);
					QDataStreamHelper.Write(memoryStream, length - headerLength);
				}
				m_AccessPadConnection.Write(buffer, 0, length);
				m_AccessPadConnection.Flush();
			}
			catch (Exception ex)
			{
				Debugging.DebugMessage("Error sending to AccessPad: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns stored settings and, when none is selected, adds and selects a new entry filled
		/// by SetDefaultsForUi.
		/// </summary>
		private SavedSettings LoadSettings()
		{
			SavedSettings savedSettings = new SavedSettings();
			savedSettings.Load();
			if (savedSettings.Current == null)
			{
				BlazeSettings blazeSettings = new BlazeSettings();
				SetDefaultsForUi(blazeSettings);
				savedSettings.Settings.Add(blazeSettings);
				savedSettings.Current = blazeSettings;
			}
			return savedSettings;
		}

		/// <summary>
		/// Shows the configuration dialog in a loop, carrying its size and position over between
		/// rounds; width above zero marks that a previous size exists.
		/// </summary>
		private void RunViaUi()
		{
			double height = -1.0;
			double width = -1.0;
			double top = -1.0;
			double left = -1.0;
			Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			while (true)
			{
				SavedSettings savedSettings = LoadSettings();
				ConfigurationWindow configurationWindow = new ConfigurationWindow(savedSettings);
				if (width > 0.0)
				{
					configurationWindow.Height = height;
					configurationWindow.Top = top;
					configurationWindow.Left = left;
					configurationWindow.Width = width;
				}
				bool? dialogResult = configurationWindow.ShowDialog();
				// Only an explicit false leaves the loop and exits with 0; a null result still
				// goes on to connect.
				if (dialogResult.HasValue && !dialogResult.GetValueOrDefault())
				{
					break;
				}
				ReconnectClass.Reset();
				BlazeSettings current = savedSettings.Current;
				// Settings are reloaded before saving so changes stored meanwhile are kept, with
				// the chosen entry kept as current.
				savedSettings = LoadSettings();
				savedSettings.Current = current;
				savedSettings.Save();
				// Command-line Kerberos and proxy values are set after Save, on the settings this
				// session's view model uses.
				savedSettings.Current.KerberosMode = m_Kerberos;
				savedSettings.Current.ProxyMode = m_ProxyMode;
				savedSettings.Current.ProxyServer = m_ProxyServer;
				savedSettings.Current.ProxyUser = m_ProxyUser;
				savedSettings.Current.ProxyPassword = m_ProxyPassword;
				height = configurationWindow.Height;
				top = configurationWindow.Top;
				left = configurationWindow.Left;
				width = configurationWindow.Width;
				IxleToVM ixleToVM = new IxleToVM(savedSettings.Current, IxleTo.MainWindow.VirtualScreenPixels);
				// Remote application mode hands control to the main window and closes the app when
				// it closes; other sessions run modally and return to the dialog afterwards.
				if (savedSettings.Current.RemoteApplicationMode)
				{
					if (ixleToVM.LaunchSeamlessInOtherSession())
					{
						Environment.Exit(0);
					}
					m_MainWindow = new MainWindow(ixleToVM);
					m_MainWindow.Show();
					Current.MainWindow = m_MainWindow;
					Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
					return;
				}
				m_MainWindow = new MainWindow(ixleToVM);
				m_MainWindow.ShowDialog();
			}
			Environment.Exit(0);
		}

		private void UnhandledExceptionHandlerAppDomain(object sender, UnhandledExceptionEventArgs e)
		{
			// Thrown objects that are not Exception are wrapped so ShowException can render them.
			if (!(e.ExceptionObject is Exception ex))
			{
				ex = new ApplicationException($"Critical error: {e.ExceptionObject}");
			}
			ShowException(ex);
			Environment.Exit(1);
		}

		private void UnhandledExceptionHandlerDispatcher(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			ShowException(e.Exception);
			// Marking the exception handled before exiting stops WPF's default crash handling from
			// running as well.
			e.Handled = true;
			Environment.Exit(1);
		}

		private void ShowException(Exception ex)
		{
			string message = TranslationDatabase.Render(ex).Chomp();
			// Exceptions other than the two no-stack types also get a full English report with
			// stack trace in a temp log named by UTC ticks; if writing fails, the message is shown
			// without the log path.
			if (!(ex is ApplicationExceptionNoStack) && !(ex is ApplicationExceptionNoTranslateNoStack))
			{
				string logFileName = "IxleTo-" + DateTime.UtcNow.Ticks + ".log";
				try
				{
					File.WriteAllText(Path.Combine(Path.GetTempPath(), logFileName), "LorlezoRDP: Error at " + DateTime.Now + "\r\n" + TranslationDatabase.Render(ex, null, "en-us", renderStackTrace: true));
					message = message + "\r\n\r\nSee %TEMP%\\" + logFileName;
				}
				catch
				{
				}
			}
			message.MessageBoxForSplashScreen("IxleTo", MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		/// <summary>
		/// Returns the current user principal name, rewritten to the same user under a different
		/// suffix for one fixed domain. Any failure returns whatever was reached, possibly null.
		/// </summary>
		private string CurrentUserDqn()
		{
			string userName = null;
			try
			{
				userName = UserPrincipal.Current.UserPrincipalName;
				if (ActiveDirectoryHelper.GetDomainName(userName).EqualsInvariantIgnoreCase("lorsalia.com"))
				{
					userName = ActiveDirectoryHelper.GetUserName(userName) + "@lorsalia.local";
				}
			}
			catch
			{
			}
			return userName;
		}

		private void SetDefaultsForBlazeFile(BlazeSettings settings)
		{
		}

		internal void SetDefaultsForCommandLine(BlazeSettings settings)
		{
			settings.Username = CurrentUserDqn();
			settings.RedirectClipboard = true;
			settings.DisplayConnectionBar = MsRdpDisplayConnectionBar.Pinned;
			settings.AudioMode = MsRdpAudioMode.PlayOnClient;
			settings.AudioCaptureMode = MsRdpAudioCaptureMode.DontRecord;
		}

		/// <summary>
		/// Matches SetDefaultsForCommandLine except that it also selects full-screen mode on the
		/// current monitor.
		/// </summary>
		internal void SetDefaultsForUi(BlazeSettings settings)
		{
			settings.Username = CurrentUserDqn();
			settings.RedirectClipboard = true;
			settings.DisplayConnectionBar = MsRdpDisplayConnectionBar.Pinned;
			settings.AudioMode = MsRdpAudioMode.PlayOnClient;
			settings.AudioCaptureMode = MsRdpAudioCaptureMode.DontRecord;
			settings.ScreenMode = MsRdpScreenModeId.FullScreen;
			settings.UseMultiMon = MonitorForRemoteSession.Current;
		}

		/// <summary>
		/// Only explicit disposal releases the window and pipe; the finalizer passes false and
		/// releases nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && m_MainWindow != null)
			{
				m_MainWindow.Dispose();
				m_MainWindow = null;
			}
			if (disposing && m_AccessPadConnection != null)
			{
				m_AccessPadConnection.Dispose();
				m_AccessPadConnection = null;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		~App()
		{
			Dispose(disposing: false);
		}
	}
}
