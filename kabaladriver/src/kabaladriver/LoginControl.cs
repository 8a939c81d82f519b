/*
 * Runs the login flow that the page in LoginWindow starts through the object it registers as
 * "driverclient". asyncLogin first checks for an upgrade and, depending on the mode, may ask the
 * user, start an upgrade and end the process, or go on. Going on means starting threadLogin on a
 * new thread; it calls doLogin and hands the JSON result to the page's CSharpCallback_LoginAfter.
 * doLogin calls wrapperLogin, which can swap the endpoint and RSA-encrypt the password before the
 * session is created, registered and saved.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace kabaladriver
{
    public class LoginControl
    {
        /// <summary>
        /// The instance methods here are called from page script and pass straight on to
        /// LoginWindow's static methods, which act on the single stored window.
        /// </summary>
        public void minWindow()
        {
            LoginWindow.minWindow();
        }
        public void closeWindow()
        {
            LoginWindow.closeWindow();
        }
        public void showWindow()
        {
            LoginWindow.showNormal();
        }
        public void asyncOpenMainWindow()
        {
            Thread thread = new Thread(threadOpenWindow);
            // The main window's browser and dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // The empty array is never read by threadOpenWindow; it only satisfies the
            // parameterized thread start.
            thread.Start(new string[] { });
        }
        public static void threadOpenWindow(object parameters)
        {
            // LoginWindow.window is the instance the constructor stored, so it must already exist
            // before this thread starts.
            LoginWindow.window.Hide();

            // Application.Run blocks this thread until MainWindow closes, so the main window gets
            // its own message loop apart from the login window's.
            System.Windows.Forms.Application.Run(new MainWindow());
        }

        public void asyncLogin(string protocol, string address, string username, string password)
        {
            string server = protocol + address;
            string appname = "kabaladriver";
            string version = new ConfigManager().getKabalaVersion();
            KLogs.info(server, appname, version);

            // With wait set to false, invokeJS queues the status script and returns at once, so
            // the upgrade check below is not held up.
            LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1011") + "...\")", false);
            // The check runs on the caller's thread. Only the three mode constants below are
            // handled, so any other value starts no login and the page never gets
            // CSharpCallback_LoginAfter.
            int upgradeMode = KUpgrade.checkUpgrade(server, appname, version);
            if (KUpgrade.UpgradeModel_NO == upgradeMode)
            {
                LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1012") + "...\")", false);
                // Login runs on its own thread so this call can return. The four arguments go in
                // the order threadLogin unpacks them.
                Thread thread = new Thread(threadLogin);
                thread.Start(new string[] { protocol, address, username, password });
            }
            else if (KUpgrade.UpgradeModel_Optional == upgradeMode)
            {
                // In optional mode the dialog and download run on a new thread. The login still
                // goes ahead unless an installer was actually started.
                new Thread(() =>
                {
                    // This stays true when the user declines, when no file was saved, or when
                    // anything throws.
                    bool continueLogin = true;
                    try
                    {
                        if (KDialogTools.confirm(commons.KLanguage.getValue("k.upgraderemind"), commons.KLanguage.getValue("k.1013")))
                        {
                            LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1014") + "...\")", false);
                            string saveFile = KUpgrade.doUpgrade(server, appname, version);
                            // The installer is started only for a file that exists. Otherwise
                            // control falls through to the login below.
                            if (KFileTools.isFile(saveFile))
                            {
                                LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1015") + "...\")", false);
                                KUpgrade.startUpgradeForInnosetup(saveFile, KCommonTools.getExeParentPath());

                                continueLogin = false;
                                // Shutdown goes in order: IPC, then the commons exit, then
                                // Environment.Exit(0). Environment.Exit ends the process, so
                                // nothing after it runs.
                                Program.shutdownIPC();
                                com.zalsalio.kabala.commons.KCommonTools.exit();
                                System.Environment.Exit(0);
                            }
                        }
                    }
                    catch (Exception ex) 
                    {
                        KLogs.error(ex);
                        // A failed upgrade is shown to the user, and the login then continues
                        // because continueLogin is still true.
                        KDialogTools.message(commons.KLanguage.getValue("k.1016", ex.Message));
                    }

                    if (continueLogin)
                    {
                        LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1012") + "...\")", false);
                        Thread thread = new Thread(threadLogin);
                        thread.Start(new string[] { protocol, address, username, password });
                    }

                }).Start();
                
            }
            else if (KUpgrade.UpgradeModel_Force == upgradeMode)
            {
                // In forced mode the login goes on only when the user accepts but no file is
                // produced. Declining or any exception ends the process.
                new Thread(() =>
                {
                    bool doLogin = false;
                    try
                    {
                        if (KDialogTools.confirm(commons.KLanguage.getValue("k.upgraderemind"), commons.KLanguage.getValue("k.1017")))
                        {
                            LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1014") + "...\")", false);
                            string saveFile = KUpgrade.doUpgrade(server, appname, version);
                            if (KFileTools.isFile(saveFile))
                            {
                                LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1015") + "...\")", false);
                                KUpgrade.startUpgradeForInnosetup(saveFile, KCommonTools.getExeParentPath());
                                Program.shutdownIPC();
                                com.zalsalio.kabala.commons.KCommonTools.exit();
                                System.Environment.Exit(0);
                            }
                            else
                            {
                                doLogin = true;
                            }
                        }
                        else
                        {
                            Program.shutdownIPC();
                            com.zalsalio.kabala.commons.KCommonTools.exit();
                            System.Environment.Exit(0);
                        }
                    }
                    catch (Exception ex) 
                    {
                        // Here an exception ends the process with no message to the user, unlike
                        // optional mode.
                        KLogs.error(ex);
                        Program.shutdownIPC();
                        com.zalsalio.kabala.commons.KCommonTools.exit();
                        System.Environment.Exit(0);
                    }
                    
                    if (doLogin)
                    {
                        LoginWindow.invokeJS("CSharpJS_ChangeLoginText(\"" + commons.KLanguage.getValue("k.1012") + "...\")", false);
                        Thread thread = new Thread(threadLogin);
                        thread.Start(new string[] { protocol, address, username, password });
                    }

                }).Start();                
            }
        }

        public static void threadLogin(object parameters)
        {
            // The cast throws unless parameters is a string array. That array needs at least four
            // items in the order protocol, address, username, password.
            string[] arguments = (string[])parameters;
            string json = doLogin(arguments[0], arguments[1], arguments[2], arguments[3]);

            // json is placed unquoted as the argument, so the page receives it as an object
            // literal, not as a string.
            LoginWindow.invokeJS("CSharpCallback_LoginAfter(" + json + ")", false);
        }

        /// <summary>
        /// Login failures never reach the caller as exceptions. Any exception becomes a map with
        /// code 1 and the exception message; success gives code 0 and "OK". The result is returned
        /// as JSON.
        /// </summary>
        public static string doLogin(string protocol, string address, string username, string password)
        {   
            KGlobal.startupOnBoot = false;

            Dictionary<string, Object> resultMap = new Dictionary<string, Object>();

            try
            {
                string submitEndpoint = "";
                string submitPassword = password;
                // After this call submitEndpoint may be a server-supplied endpoint instead of
                // protocol plus address. submitPassword may be base64 RSA ciphertext instead of
                // the typed password.
                wrapperLogin(protocol + address, password, out submitEndpoint, out submitPassword);

                KLogs.info("endpoint=" + submitEndpoint);
                
                string[] macArray = KCommonTools.GetMacAddress();
                Session session = KabalaLogin.loginbypasswd(submitEndpoint, username, submitPassword, macArray);
                KLogs.info("用户登录成功", username);

                // The session is registered under the endpoint actually used, which can differ
                // from the typed address.
                KabalaSession.session(submitEndpoint, session);
                KGlobal.sessionLoginId = username;

                // This is reached only after a successful login. It saves the protocol, address
                // and password as typed, not the submitted values, together with the session
                // serialized to JSON.
                ConfigManager.saveLoginData(protocol, address, username, password, KJsonTools.ObjectToJson(session));

                resultMap.Add("code", 0);
                resultMap.Add("message", "OK");
            }
            catch(Exception ex)
            {
                KLogs.error(ex, username);
                resultMap.Add("code", 1);
                resultMap.Add("message", ex.Message);
            }
            return KJsonTools.Map2Json(resultMap);
        }

        public static void wrapperLogin(string endpoint, string password, out string submitEndpoint, out string submitPassword)
        {
            // Both outputs start as the inputs. They stay that way when queryServer returns null
            // or an empty map, or lacks the keys below.
            submitEndpoint = endpoint;
            submitPassword = password;

            Dictionary<string, Object> result = KabalaApis.queryServer(endpoint);
            if(result != null && result.Count > 0)
            {
                // The endpoint is replaced only by a non-null value with a non-empty string form.
                if(result.ContainsKey("endpoint") && result["endpoint"] != null && result["endpoint"].ToString().Length > 0)
                {
                    submitEndpoint = result["endpoint"].ToString();
                }

                if(result.ContainsKey("rsakey"))
                {
                    // Any failure in decoding, parsing or encrypting is logged, and submitPassword
                    // keeps the value it already had.
                    try
                    {
                        string rsakey = result["rsakey"].ToString();
                        KLogs.info("rsakey", rsakey);
                        // The key is base64 of an encoded public key that BouncyCastle parses. The
                        // cast throws if the key is not RSA.
                        RsaKeyParameters keys = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(rsakey));
                        // This rebuilds the key in the .NET XML format. Modulus and exponent are
                        // written as base64 of their unsigned big-endian bytes, so no leading sign
                        // byte is carried over.
                        string xml = String.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
                                        Convert.ToBase64String(keys.Modulus.ToByteArrayUnsigned()),
                                        Convert.ToBase64String(keys.Exponent.ToByteArrayUnsigned()));

                        RSACryptoServiceProvider rsap = new RSACryptoServiceProvider();
                        rsap.FromXmlString(xml);
                        // false selects PKCS#1 v1.5 padding, which caps the plaintext at the key
                        // length minus 11 bytes. For a 2048-bit key that is 245 bytes of UTF-8
                        // password; a longer one throws and the catch keeps the original value.
                        byte[] cipherbytes = rsap.Encrypt(Encoding.UTF8.GetBytes(password), false);
                        submitPassword = Convert.ToBase64String(cipherbytes);
                    }
                    catch(Exception ex)
                    {
                        KLogs.error(ex);
                    }                    
                }
            }
        }
    }
}
