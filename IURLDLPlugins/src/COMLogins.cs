/*
 * Signs a user in to an Amazon Cognito user pool and keeps the resulting tokens in a protected
 * file. Login sends a username and password through InitiateAuth, and if Cognito answers with a
 * challenge instead of tokens, DoLoginFlow falls back to a browser PKCE authorization-code flow
 * where the user pastes the code back. RefreshToken uses the refresh-token flow and merges the new
 * tokens into the caller's object. GetValidAuthTokens reads the saved tokens under the login lock.
 * It prompts for credentials when there are none or the refresh token has expired, and refreshes
 * when only the access token has expired. The config lives in a static field shared by every
 * instance, so UpdateConfig or the config constructor must run before any login.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Reflection;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IURLDLPlugins
{
	/// <summary>
	/// Decodes the middle (payload) section of a three-part JWT so that claims such as the expiry
	/// can be read.
	/// </summary>
	internal static class JWT
	{
		/// <summary>
		/// Filled from the payload JSON by field name; exp is seconds since the Unix epoch, as JWTs
		/// define it.
		/// </summary>
		[Obfuscation(Exclude = false, Feature = "-rename")]
		internal class Token
		{
			public ulong exp;
			/// <summary>
			/// The claim name contains a colon, which can't be an identifier, so it is mapped
			/// explicitly.
			/// </summary>
			[JsonProperty(PropertyName = "cognito:groups")]
			public List<string> groups;
			public string iss;
			public string email;
		}
	
		/// <summary>
		/// JWT sections are URL-safe base64 without padding, but Convert.FromBase64String needs
		/// standard characters and a length that is a multiple of four. For example, a 22-character
		/// section is padded with two '=' to 24 characters before it is decoded and read as UTF-8
		/// JSON.
		/// </summary>
		private static string TokenPartToJSon(string token)
		{		
			token = CommonNet.URLBase64ToNetBase64(token);
			int align = Common.RoundUp(token.Length, multiple:4);
			token = token.PadRight(align, '=');
			byte[] decodedToken = Convert.FromBase64String(token);
			return Encoding.UTF8.GetString(decodedToken);
		}
	
		/// <summary>
		/// Returns null unless the string splits into exactly three dot-separated parts; only the
		/// second part is parsed.
		/// </summary>
		internal static Token ToMainToken(string jwt)
		{
			char[] splitter = { '.' };
			string[] parts = jwt.Split(splitter);
			Token res = null;
			if (parts.Length == 3)
				res = Common.ParseJSonText<Token>(TokenPartToJSon(parts[1]));
			return res;
		}

		public enum TokenType { AuthToken, RefreshToken };

		/// <summary>
		/// When the token can't be parsed, the expiry falls back to now plus a default lifetime: 30
		/// minutes for AuthToken, 30 days for RefreshToken.
		/// </summary>
		public static DateTime TokenToExpiryTime(string token, TokenType which)
		{
			var tk = ToMainToken(token);
			DateTime res;
			if (tk != null)
				res = Common.UnixTimeToUTCDateTime(tk.exp);
			else
			{
				res = DateTime.UtcNow;
				switch (which)
				{
					case TokenType.AuthToken:
						res = res.AddMinutes(30);
						break;
					case TokenType.RefreshToken:
						res = res.AddDays(30);
						break;
				}
			}
			return res;
		}
	}

	public class LMAILogin
	{
		public class AmzConfig
		{
			public string redirectUrl;
			public string loginStem;
			public string clientId;
		}
		
		/// <summary>
		/// On success tokens is set; on a failure that is caught, errorMessage is set instead.
		/// </summary>
		public class LoginResult
		{
			public AuthTokens tokens;
			public string errorMessage;
		}

		/// <summary>
		/// The token endpoint's answer, under OAuth2's names.
		/// </summary>
		private class OAuthTokens
		{
			public string access_token;
			public string id_token;
			public string refresh_token;
		}
		
		/// <summary>
		/// Builds the hosted login URL for an authorization-code request with an S256 PKCE
		/// challenge. State and challenge arrive as standard base64 and are converted to the
		/// URL-safe form. Process.Start hands the URL to the shell so that the default handler
		/// opens it. The returned process object is closed at once because nothing waits on it, and
		/// it may be null when an existing process took the request.
		/// </summary>
		private void LoginHttp(string redirectLoc, string state, string codeChallenge)
		{
			string loginUrl = String.Format(lmaiConfig.loginStem + "login?client_id={0}&response_type=code&scope=email+openid&redirect_uri={1}&state={2}&code_challenge_method=S256&code_challenge={3}", lmaiConfig.clientId, HttpUtility.UrlEncode(redirectLoc), CommonNet.NetBase64ToURLBase64(state), CommonNet.NetBase64ToURLBase64(codeChallenge));
			Process proc = Process.Start(loginUrl);
			if (proc != null)
				proc.Close();
		}
		
		/// <summary>
		/// Exchanges the pasted code for tokens by POSTing a form to the token endpoint. The
		/// code_verifier sent here must be the one whose SHA-256 became the challenge in LoginHttp,
		/// or the server rejects the exchange. Only WebException is caught, so other exceptions
		/// propagate to the caller.
		/// </summary>
		private LoginResult GetResFromCode(string code, string redirectLoc, string codeVerify)
		{
			LoginResult res = new LoginResult();
			HttpWebRequest webRequest = CommonNet.CreateHttpWebRequest(lmaiConfig.loginStem + "oauth2/token");
			webRequest.ContentType = "application/x-www-form-urlencoded";
			webRequest.Method = "POST";			
			StringBuilder reqStr = new StringBuilder(512);
			reqStr.AppendFormat("{0}={1}&", "grant_type", "authorization_code");
			reqStr.AppendFormat("{0}={1}&", "client_id", HttpUtility.UrlEncode(lmaiConfig.clientId));
			reqStr.AppendFormat("{0}={1}&", "code", HttpUtility.UrlEncode(code));
			reqStr.AppendFormat("{0}={1}&", "redirect_uri", HttpUtility.UrlEncode(redirectLoc));
			reqStr.AppendFormat("{0}={1}", "code_verifier", HttpUtility.UrlEncode(codeVerify));
			string httpRequest = reqStr.ToString();
			byte[] requestBytes = Encoding.UTF8.GetBytes(httpRequest);
			// Set before the request stream is opened, because HttpWebRequest can't change the
			// length once writing has begun.
			webRequest.ContentLength = requestBytes.Length;
			using (Stream stream = webRequest.GetRequestStream())
				stream.Write(requestBytes, 0, requestBytes.Length);
			try
			{
				string response;
				using (StreamReader reader = new StreamReader(((HttpWebResponse)webRequest.GetResponse()).GetResponseStream()))
				{
					response = reader.ReadToEnd();
				}
				// The token endpoint's OAuth2 fields become the tokens, as in the password sign-in.
				var oauth = Common.ParseJSonText<OAuthTokens>(response);
				// Without an access_token the result comes back with both tokens and errorMessage
				// null.
				if (oauth != null && !String.IsNullOrEmpty(oauth.access_token))
				{
					AuthTokens tokens = new AuthTokens();
					tokens.authToken = oauth.access_token;
					tokens.idToken = oauth.id_token;
					tokens.refreshToken = oauth.refresh_token;
					tokens.authExpiry = JWT.TokenToExpiryTime(tokens.authToken, JWT.TokenType.AuthToken);
					tokens.idExpiry = JWT.TokenToExpiryTime(tokens.idToken, JWT.TokenType.AuthToken);
					if (tokens.refreshToken != null)
						tokens.refreshExpiry = JWT.TokenToExpiryTime(tokens.refreshToken, JWT.TokenType.RefreshToken);
					res.tokens = tokens;
				}
				var debugStr = String.Format("Got response from token server: {0} chars", response.Length);
				Trace.WriteLine(debugStr);
			}
			catch (WebException ex)
			{
				// A timeout or a refused connection carries no response.
				string response = null;
				if (ex.Response != null)
					using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
						response = reader.ReadToEnd();
				res.errorMessage = ex.Message;
				var exMsg = Common.FormatException("getting manual oauth token", ex);
				var debugStr = String.Format("Caught exception. Response from token server: {0}{1}Exception msg: {2}", response, Environment.NewLine, exMsg);
				Trace.WriteLine(debugStr);
			}
			return res;
		}
		
		/// <summary>
		/// A zero ticks is replaced by the current UTC ticks and handed back through ref so the
		/// caller can log it. The state is an HMAC-SHA1 over the 8 bytes of ticks. Its key is 64
		/// bytes of 0xFF whose start is overwritten by the UTF-8 client id plus a fixed suffix. The
		/// 20-byte hash encodes to 28 base64 characters, ending in one '='.
		/// </summary>
		private string GenerateState(ref long ticks)
		{
			if (ticks == 0)
			{
				DateTime dt = DateTime.UtcNow;
				ticks = dt.Ticks;
			}
			byte[] key = new byte[64];
			for (int i = 0; i < 64; i++)
				key[i] = 255;
			byte[] idBytes = Encoding.UTF8.GetBytes(lmaiConfig.clientId + "09");
			Buffer.BlockCopy(idBytes, 0, key, 0, idBytes.Length);
			HMACSHA1 hmac = new HMACSHA1(key);
			var tickBytes = BitConverter.GetBytes(ticks);
			string state = Convert.ToBase64String(hmac.ComputeHash(tickBytes));
			state = state.Replace("+", "/");
			return state;
		}

		/// <summary>
		/// The 66 unreserved characters that PKCE verifiers may use: both letter cases, the digits,
		/// and '-', '.', '_' and '~'.
		/// </summary>
		private const string codeCharset = "QWERTYUIOPASDFG-HJKLZXCVBNM1234.567890asdfgh_jklqwertyuiopzxc~vbnm";
		
		/// <summary>
		/// Builds a 50-character verifier, within PKCE's 43 to 128 range, by taking each character
		/// as a random 32-bit value modulo 66. The challenge is the SHA-256 of the verifier's UTF-8
		/// bytes in standard base64: 32 bytes give 44 characters with one '='. The verifier goes
		/// back through out and must be kept for GetResFromCode.
		/// </summary>
		private string GenerateCodeChallenge(out string verifier)
		{
			StringBuilder sb = new StringBuilder(50);
			int codeChalSetLen = codeCharset.Length;
			using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
			{
				byte[] randBytes = new byte[4];
				for (int x = 0; x < 50; x++)
				{
					rand.GetBytes(randBytes);
					sb.Append(codeCharset[(int)(BitConverter.ToUInt32(randBytes, 0) % (uint)codeChalSetLen)]);
				}
			}
			verifier = sb.ToString();
			SHA256 sha256hasher = new SHA256Managed();
			byte[] hash = sha256hasher.ComputeHash(Encoding.UTF8.GetBytes(verifier));
			string codeChallenge = Convert.ToBase64String(hash);
			Trace.WriteLine(String.Format("CommonLogin: Generated code_challenge {0}", codeChallenge));
			return codeChallenge;
		}

		/// <summary>
		/// The challenge and state must exist before the browser opens, and the prompt for the code
		/// follows. An empty or cancelled entry yields an error result without contacting the
		/// server. GetResFromCode never returns null, so the null check below only catches that
		/// case.
		/// </summary>
		private LoginResult DoWebLogin(IPluginUIServices uiServices)
		{
			string codeVerify;
			string codeChallenge = GenerateCodeChallenge(out codeVerify);
			long ticks = 0;
			string state = GenerateState(ref ticks); 
			Trace.WriteLine(String.Format("CommonLogin: Generated state url code {0} from {1}", state, ticks));
			string redirectLoc = lmaiConfig.redirectUrl;
			LoginHttp(redirectLoc, state, codeChallenge);
			SingleInputBoxParams boxParams = new SingleInputBoxParams();
			boxParams.title = "LetMeAtIt Account Login";
			boxParams.message = "Please copy and paste the code from the browser login into this box and click OK";
			string code = uiServices.SingleInputBox(boxParams);			
			var resLogin = String.IsNullOrEmpty(code) ? null : GetResFromCode(code, redirectLoc, codeVerify);		
			if (resLogin == null)
			{
				resLogin = new LoginResult();
				resLogin.errorMessage = "No login code or incorrect code pasted ";
			}
			return resLogin;
		}

		/// <summary>
		/// Blocks on the async call through Result, so a service failure arrives wrapped in
		/// AggregateException; its inner message is reported instead. An answer that carries a
		/// challenge rather than tokens switches to the browser login, and this holds for the
		/// refresh flow too.
		/// </summary>
		private LoginResult DoLoginFlow(IPluginUIServices uiServices, InitiateAuthRequest firstAuth)
		{
			LoginResult result = new LoginResult();
			Trace.WriteLine(String.Format("LMAILogin: Doing login type {0}", firstAuth.AuthFlow.Value));
			try
			{
				Trace.WriteLine($"LMAILogin: Starting auth with user/password");
				var task = EnsureClient().InitiateAuthAsync(firstAuth);
				task.ConfigureAwait(continueOnCapturedContext: false);
				var authResponse = task.Result;
				firstAuth = null;	// no need for it now
				var state = authResponse.ChallengeName;
				var authRes = authResponse.AuthenticationResult;
				// the login will have succeeded if we get an auth response
				if (authRes == null)
				{
					Trace.WriteLine($"LMAILogin: Error in authentication process. AuthResult was null, challenge type = {state.Value}");		
					return DoWebLogin(uiServices);
				}
				AuthTokens tokens = new AuthTokens();
				tokens.authToken = authRes.AccessToken;
				tokens.idToken = authRes.IdToken;
				tokens.refreshToken = authRes.RefreshToken;
				// update tokens
				tokens.authExpiry = JWT.TokenToExpiryTime(tokens.authToken, JWT.TokenType.AuthToken);
				tokens.idExpiry = JWT.TokenToExpiryTime(tokens.idToken, JWT.TokenType.AuthToken);
				if (authRes.RefreshToken != null)
				{
					tokens.refreshExpiry = JWT.TokenToExpiryTime(tokens.refreshToken, JWT.TokenType.RefreshToken);
				}
				result.tokens = tokens;
				Trace.WriteLine($"LMAILogin: Login success, token expires in {authRes.ExpiresIn} seconds");
			}
			catch (Exception e)
			{
				var err = Common.FormatException("trying to login", e);
				AggregateException aggExe = e as AggregateException;
				if (aggExe != null)
				{
					e = aggExe.InnerException;
				}
				result.errorMessage = e.Message;
				Trace.WriteLine("LMAILogin: " + err);			
				return result;
			}
			return result;
		}

		/// <summary>
		/// Resolved against the plugin directory by Common.GetPluginDirRelativeFileName.
		/// </summary>
		private const string TOKEN_FILE_PATH = "persist/lmaiuser.bin";
		/// <summary>
		/// Name of a system-wide mutex, so every process opening it serialises reads and writes of
		/// the token file.
		/// </summary>
		private const string TOKEN_MUTEX_NAME = "comlog.vendor.example";

		public LMAILogin(AmzConfig config)
		{
			UpdateConfig(config);
		}
		
		public LMAILogin()
		{

		}

		/// <summary>
		/// Static, so it changes the config for every instance.
		/// </summary>
		public static void UpdateConfig(AmzConfig config)
		{
			lmaiConfig = config;
		}
		

		/// <summary>
		/// Returns null when the plugin UI services are unavailable; the browser fallback needs
		/// them to ask for the pasted code. Tokens from a successful login are saved before they
		/// are returned.
		/// </summary>
		public LoginResult Login(Credentials creds)
		{
			IPluginUIServices uiSvcs = Settings.Get<IPluginUIServices>(Settings.TEMP_PLUGIN_UI_SERVICES, null);
			if (uiSvcs == null)
			{
				Trace.WriteLine($"LMAILogin: Couldn't get plugin ui services for login");
				return null;
			}

			var req = new InitiateAuthRequest();
			req.AuthFlow = AuthFlowType.USER_PASSWORD_AUTH;
			req.ClientId = lmaiConfig.clientId;
			var authParams = req.AuthParameters;
			string username = creds.firstText;
			authParams.Add("USERNAME", username);
			authParams.Add("PASSWORD", creds.secondText);
			LoginResult res = DoLoginFlow(uiSvcs, req); 
			Trace.WriteLine($"LMAILogin: Login flow returned token: {res.tokens}");
			if (res != null && res.tokens != null)
			{
				SaveTokens(res.tokens);
			}

			return res;
		}

		/// <summary>
		/// Updates authTokens in place and saves them. The refresh token and its expiry are
		/// replaced only when a non-empty, different one comes back. A failed refresh leaves the
		/// object and the file untouched.
		/// </summary>
		public void RefreshToken(AuthTokens authTokens)
		{
			IPluginUIServices uiSvcs = Settings.Get<IPluginUIServices>(Settings.TEMP_PLUGIN_UI_SERVICES, null);
			if (uiSvcs == null)
			{
				Trace.WriteLine($"LMAILogin: Couldn't get plugin ui services for token refresh");
				return;
			}

			Trace.WriteLine(String.Format("LMAILogin: Refreshing token. Expiry {0}, Time Now {1}", authTokens.authExpiry.ToString(), DateTime.UtcNow.ToString()));
			var theRefresh = authTokens.refreshToken;
			var req = new InitiateAuthRequest();
			req.AuthFlow = AuthFlowType.REFRESH_TOKEN;
			req.ClientId = lmaiConfig.clientId;
			req.AuthParameters.Add("REFRESH_TOKEN", authTokens.refreshToken);
			LoginResult res = DoLoginFlow(uiSvcs, req); 
			// got prospective login tokens from the refresh token, so see if they're not null
			// and update the saved tokens if so
			if (res != null && res.tokens != null)
			{
				AuthTokens newTokens = res.tokens;
				if (!string.IsNullOrEmpty(newTokens.authToken))
				{
					authTokens.authToken = newTokens.authToken;
					authTokens.idToken = newTokens.idToken;
					authTokens.authExpiry = newTokens.authExpiry;
					authTokens.idExpiry = newTokens.idExpiry;
					if (!string.IsNullOrEmpty(newTokens.refreshToken) && newTokens.refreshToken != theRefresh)
					{
						authTokens.refreshExpiry = newTokens.refreshExpiry;
						authTokens.refreshToken = newTokens.refreshToken;
					}
					SaveTokens(authTokens);
				}
			}
		}

		/// <summary>
		/// The login lock stays held while the user is prompted, so concurrent callers wait for one
		/// sign-in. Cancelling the prompt returns null.
		/// </summary>
		private AuthTokens InitialLogin(IJobUIEntry entry, string promptText)
		{
			Common.Login.AcquireLoginLock();
			try
			{
				var utcNow = Common.UTCNowWithSkew();
				var tokens = ReadTokens();
				// For example, with authExpiry at 10:00, refreshExpiry next month and a skewed now
				// of 10:05, this branch is skipped and the tokens are refreshed below. A
				// refreshExpiry in the past instead leads to the credential prompt.
				if (tokens == null || tokens.refreshExpiry <= utcNow)
				{
					var winParams = new CredentialWindowParams();
					winParams.title = "LetMeAtIt - LMAI Account Details";
					winParams.messageText = promptText;
					Credentials creds = entry.PromptForCredentials(winParams);
					if (creds.result == CredentialResult.Cancel)
					{
						return null;
					}

					LoginResult aresult = Login(creds);
					// A failed login, or none for want of UI services, returns the previously read
					// tokens, which may be null or expired.
					if (aresult != null && aresult.tokens != null)
					{
						tokens = aresult.tokens;
					}
				}
				else if (tokens.authExpiry <= utcNow)
				{
					RefreshToken(tokens);
				}
				return tokens;
			}
			finally
			{
				Common.Login.ReleaseLoginLock();
			}
		}

		public AuthTokens GetValidAuthTokens(IJobUIEntry entry, string prompt)
		{
			return InitialLogin(entry, prompt);
		}

		/// <summary>
		/// Returns the saved tokens as stored, with no expiry check or refresh.
		/// </summary>
		public static AuthTokens GetTokens()
		{
			return ReadTokens();
		}

		public void DeleteTokens()
		{
			var s = Common.GetPluginDirRelativeFileName(TOKEN_FILE_PATH);
			Common.DeleteFileLoop(s);
		}

		public void UpdateTokens(AuthTokens tokens)
		{
			SaveTokens(tokens);
		}

		/// <summary>
		/// Tokens are saved as JSON text in UTF-8, passed through a memory stream to
		/// ProtectAndSaveStream while the named mutex is held.
		/// </summary>
		private static void SaveTokens(AuthTokens tokens)
		{
			using (Mutex mutex = new Mutex(false, TOKEN_MUTEX_NAME))
			{
				mutex.WaitOne();
				try
				{
					var path = Common.GetPluginDirRelativeFileName(TOKEN_FILE_PATH);
					Trace.WriteLine("LMAILogin: Saving login tokens to " + path);
					var us = JsonConvert.SerializeObject(tokens);
					var bytes = Encoding.UTF8.GetBytes(us);
					MemoryStream mem = new MemoryStream();
					mem.Write(bytes, 0, bytes.Length);
					Common.Login.ProtectAndSaveStream(path, mem);
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// No loaded stream gives null. A file last modified 60 or more days ago, say 61, is
		/// deleted and also gives null. lastMod is passed by ref for LoadAndUnprotectStream to
		/// fill.
		/// </summary>
		private static AuthTokens ReadTokens()
		{
			AuthTokens tokens = null;
			using (Mutex mutex = new Mutex(false, TOKEN_MUTEX_NAME))
			{
				mutex.WaitOne();
				try
				{
					var path = Common.GetPluginDirRelativeFileName(TOKEN_FILE_PATH);
					DateTime lastMod = DateTime.UtcNow;
					var mem = Common.Login.LoadAndUnprotectStream(path, ref lastMod);
					if (mem != null)
					{
						// token file is more than 60 days old, so ignore it and delete it
						if (DateTime.UtcNow.Subtract(lastMod).TotalDays >= 60)
						{
							Common.DeleteFileLoop(path);
						}
						else
						{
							tokens = Common.ParseJSonText<AuthTokens>(Encoding.UTF8.GetString(mem.ToArray()));
						}
					}
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
			return tokens;
		}

		/// <summary>
		/// Created once per instance on first use, fixed to the US East 2 region with up to two
		/// retries on error.
		/// </summary>
		private AmazonCognitoIdentityProviderClient EnsureClient()
		{
			if (client == null)
			{
				// requests are sent unsigned, so anonymous credentials are used
				var baseCredentials = new Amazon.Runtime.AnonymousAWSCredentials();
				var config = new AmazonCognitoIdentityProviderConfig();
				config.RegionEndpoint = RegionEndpoint.USEast2;
				config.MaxErrorRetry = 2;
				client = new AmazonCognitoIdentityProviderClient(baseCredentials, config);
			}

			return client;
		}

		private AmazonCognitoIdentityProviderClient client;
		private static AmzConfig lmaiConfig;
	}
}
