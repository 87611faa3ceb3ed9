/*
 * Fetches startup data from an update server. It first gets an LMAI id token from stored tokens, a
 * refresh, saved credentials or a dialog prompt. It then sends the token as a bearer header on a
 * GET that asks for the interceptcs plugin details. The possibly gzipped JSON reply is parsed into
 * InitialUpdateData: plugin entitlement lists are flattened, an active IP address becomes an error
 * message, and config and update fields are copied. The credential prompt runs on the UI thread
 * through the given form's Invoke, and the reply time goes to AWS.FixTimerSkew.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using Newtonsoft.Json;
using IURLDLPlugins;

namespace UrlDL
{
    partial class Server
    {
        const string UPDATE_URL = @"https://secure.updateserver.example/lmai/browser.php";
        // A setting points the programs at another server, such as a stand-in on this machine.
        static string UpdateUrl => Environment.GetEnvironmentVariable("URLDL_UPDATE_URL") ?? UPDATE_URL;
        const string LMAI_CREDENTIALS_FILE = @"persist/lmaicreds.bin";
        const string USER_AGENT = "RaltaDor";

        /// <summary>
        /// Turns the executing assembly's location into a local file system path through
        /// Uri.LocalPath.
        /// </summary>
        internal static string GetExeFilePath()
        {
            return new Uri(Assembly.GetExecutingAssembly().Location).LocalPath;
        }

        internal static string GetExePath()
        {
            return Path.GetDirectoryName(GetExeFilePath());
        }

        /// <summary>
        /// Result of Load; ipError stays null when the reply has no active IP address, and
        /// entitlements stays null when no plugins came back.
        /// </summary>
        internal class InitialUpdateData
        {
            public string ipError;
            public Entitlement[] entitlements;
            public LMAIConfig appConfig;
            public string updateUrl;
            public ulong updateTime;
        }

        /// <summary>
        /// Returns the id token, or null when no login succeeds. Tokens count as expired once now
        /// is at least one minute past the id expiry, so expiry 12:00 is still used at 12:00:59 and
        /// treated as expired from 12:01. Expired tokens are refreshed if the refresh expiry has
        /// not passed by a minute, and deleted if the id expiry still fails that test afterwards.
        /// </summary>
        private static string GetLMAIToken(Form dlMan)
        {
            LMAILogin login = new LMAILogin(AppConfig.GetInstance().AmzLoginConfig);

            AuthTokens tokens = LMAILogin.GetTokens();
            var now = Common.UTCNowWithSkew();

            if (tokens != null && (tokens.idExpiry.AddMinutes(1.0) <= now))
            {
                if (tokens.refreshExpiry.AddMinutes(1.0) > now)
                {
                    login.RefreshToken(tokens);
                }
                if (tokens.idExpiry.AddMinutes(1.0) <= now)
                {
                    login.DeleteTokens();
                    tokens = null;
                }
            }

            if (tokens == null)
            {
                var credsFile = GetLMAICredsFile();
                string uiPrompt = "Please enter your LMAI Account details";
                bool bContinue = true;
                // Stays true only while the credentials came from the file; it decides whether a
                // failed login deletes the file and whether a success saves the credentials.
                bool bUsedSaved = true;
                // Loops until a login succeeds or the user cancels the prompt. A failed login, or
                // none (null), deletes saved credentials, so the next pass prompts.
                while (bContinue)
                {
                    var creds = Common.Login.LoadSavedCredentials(credsFile);
                    if (creds == null)
                    {
                        bUsedSaved = false;
                        // The dialog is invoked through the form so it runs on the form's thread;
                        // a null result means the user cancelled.
                        var res = dlMan.Invoke(new Func<string, CredentialForm.DataEntered>(
                                                            PromptForCredentialsUI), uiPrompt);
                        if (res != null)
                        {
                            CredentialForm.DataEntered userdata = (CredentialForm.DataEntered)res;
                            creds = new Credentials
                            {
                                firstText = userdata.UserName,
                                secondText = userdata.Password,
                                allowPersist = userdata.Persist
                            };
                        }
                    }
                    if (creds != null)
                    {
                        var loginRes = login.Login(creds);
                        if (loginRes != null && loginRes.tokens != null)
                        {
                            tokens = loginRes.tokens;
                            bContinue = false;
                            // Only newly typed credentials are saved, and only when the user chose
                            // to persist them.
                            if (!bUsedSaved && creds.allowPersist)
                            {
                                Common.Login.SaveCredentials(creds, credsFile);
                            }
                        }
                        else
                        {
                            // The error text, empty when loginRes is null, becomes the message of
                            // the next prompt.
                            uiPrompt = $"Login error: {loginRes?.errorMessage}{Environment.NewLine}Please try again or cancel for the free version";
                            if (bUsedSaved)
                            {
                                Common.DeleteFileLoop(credsFile);
                            }
                        }
                    }
                    else
                    {
                        // With no saved credentials and a cancelled prompt, the loop ends with
                        // tokens still null.
                        bContinue = false;
                    }
                }
            }

            if (tokens == null)
            {
                return null;
            }
            return tokens.idToken;
        }

        /// <summary>
        /// Shows the modal credential dialog and returns its data only when it closes with OK,
        /// otherwise null.
        /// </summary>
        private static CredentialForm.DataEntered PromptForCredentialsUI( string prompt )
        {
            var windowParams = new IURLDLPlugins.CredentialWindowParams
            {
                title = "LetMeAtIt - LMAI Account Details",
                messageText = prompt,
                firstEntryLabel = "Email"
            };

            CredentialForm.DataEntered result = null;
            using (var cf = new CredentialForm( windowParams ))
            {
                if (cf.ShowDialog() == DialogResult.OK)
                {
                    result = cf.UserData;
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the stored credentials path relative to the plugin directory.
        /// </summary>
        internal static string GetLMAICredsFile()
        {
            return Common.GetPluginDirRelativeFileName(LMAI_CREDENTIALS_FILE);
        }

        internal static InitialUpdateData Load( Form mainWnd )
        {
            var updateResult = new InitialUpdateData();

            var webClient = CommonNet.CreateWebClient();
            webClient.Headers[HttpRequestHeader.UserAgent] = USER_AGENT;
            // Asks for a gzip body, which GetMaybeGzippedStringResponse decodes below.
            webClient.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip");

            string token = GetLMAIToken(mainWnd);
            // Without a token the request still goes out, just with no Authorization header.
            if(!string.IsNullOrEmpty( token ))
            {
                webClient.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {token}");
            }

            string url = UpdateUrl;
            url += "?plugs=interceptcs"; //request CefSharp interception module details
            Trace.WriteLine("Update: Contacting " + url);
            var gzjson = webClient.DownloadData( url );
            // Recorded right after the download and passed later to FixTimerSkew with the config's
            // allowed time.
            var responseTime = DateTime.UtcNow;
            string result = CommonNet.GetMaybeGzippedStringResponse(new MemoryStream(gzjson), Encoding.UTF8);
            try
            {
                var resultJson = Common.ParseJSonText<UpdateJSon>(result);
                if (resultJson.plugins != null)
                {
                    var plugins = resultJson.plugins.items;
                    if (!Common.IsContainerNullOrEmpty(plugins))
                    {
                        List<Entitlement> ents = new List<Entitlement>();
                        Trace.WriteLine("Initial & update returned plugins:");
                        // Each key names a plugin; all its entitlement lists are appended into one
                        // array in dictionary order.
                        foreach (KeyValuePair<string, List<Entitlement>> pair in plugins)
                        {
                            Trace.WriteLine(pair.Key);
                            ents.AddRange(pair.Value);
                        }
                        updateResult.entitlements = ents.ToArray();
                    }
                }
                if (!string.IsNullOrEmpty(resultJson.activeIPAddress))
                {
                    updateResult.ipError = $"Your account is currently active at ip address {resultJson.activeIPAddress}.{Environment.NewLine}Unblocked browsing is not available{Environment.NewLine}";
                }
                updateResult.appConfig = resultJson.config;
                updateResult.updateUrl = resultJson.updateUrl;
                updateResult.updateTime = resultJson.updateTime;
                // A null config throws here, which the catch below logs with the raw reply before
                // rethrowing.
                AWS.FixTimerSkew(responseTime, resultJson.config.allowedTime);
                webClient.Dispose();
            }
            catch (Exception)
            {
                // Logs the whole reply text so the payload that failed can be seen, then rethrows
                // to the caller.
                Trace.WriteLine($"Server: Caught exception parsing returned json:{Environment.NewLine}{result}");
                throw;
            }
            return updateResult;
        }
    }
}
