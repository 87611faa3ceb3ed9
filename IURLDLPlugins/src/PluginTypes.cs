/*
 * Shared types that pass between the host and its plugins. They include a lock-free job status
 * flag set, the abstract job contract, parameter and result objects for UI prompts and browser
 * logins, and exceptions whose extra fields survive serialization. A hex/byte converter and plugin
 * metadata complete the set. The types deriving from MarshalByRefObject are reached by proxy when
 * they cross application domain boundaries. ScopedManualResetLock and Debugging are small helpers
 * around them.
 */
using System;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.IO.Compression;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Net.NetworkInformation;
using System.Xml.Serialization;


namespace IURLDLPlugins
{
	/// <summary>
	/// Being a struct, each copy holds its own flags. The atomic methods guard only the instance
	/// they run on, so changes must be made to the stored value, not to a copy.
	/// </summary>
	public struct JobStatus
	{
		[System.Flags]
		public enum Flags
		{
			/// <summary>
			/// The values are single bits, so both requests together give 3.
			/// </summary>
			None				= 0x00000000,
			SuspendRequested	= 0x00000001,
			CancelRequested		= 0x00000002
		}

		private int flags;
		
		/// <summary>
		/// Atomically clears the given bits and returns the flags as they were before. The
		/// compare-exchange is retried until the value it found equals the one the new value was
		/// computed from, so a concurrent change is never overwritten.
		/// </summary>
		public int Clear(Flags f)
		{
			int new_flags;
			int old_flags = Thread.VolatileRead(ref flags);
			int mask = ~( (int)f );
			int prev_flags;
			
			// For example, with flags 3, Clear(SuspendRequested) uses the mask ~1 and computes 2.
			// If another thread changed flags first, CompareExchange returns that newer value and
			// the loop recomputes from it.
			new_flags = old_flags & mask;
			while ((prev_flags = Interlocked.CompareExchange(ref flags, new_flags, old_flags)) != old_flags)
			{
				new_flags = prev_flags & mask;
				old_flags = prev_flags;
			}
			
			return prev_flags;
		}
		
		/// <summary>
		/// Sets the bits atomically with the same retry loop as Clear and returns the prior value.
		/// For example, with flags 1, Or(CancelRequested) stores 3 and returns 1, so the caller can
		/// tell whether the bit was already set.
		/// </summary>
		public int Or(Flags f)
		{
			int new_flags;
			int old_flags = Thread.VolatileRead(ref flags);
			int prev_flags;
			
			new_flags = old_flags | (int)f;
			while ((prev_flags = Interlocked.CompareExchange(ref flags, new_flags, old_flags)) != old_flags)
			{
				new_flags = (int)f | prev_flags;
				old_flags = prev_flags;
			}
			
			return prev_flags;
		}

		/// <summary>
		/// True when any bit of f is set; with flags 2, IsSet(SuspendRequested | CancelRequested)
		/// is true.
		/// </summary>
		public bool IsSet(Flags f)
		{
			return ((Thread.VolatileRead(ref flags) & (int)f) != 0);
		}
		
		/// <summary>
		/// Clears every flag atomically, whatever its prior value.
		/// </summary>
		public void Reset()
		{
			Interlocked.Exchange(ref flags, 0);
		}
		
		/// <summary>
		/// A Flags enum prints its set names, so 3 becomes "SuspendRequested, CancelRequested".
		/// </summary>
		public override string ToString()
		{
			return ((Flags)flags).ToString();
		}
	}

	[Serializable]
	public abstract class IURLDLJob : MarshalByRefObject, IDisposable
	{
		public abstract string					Name { get; }
		public abstract string					Url { get; }
		public abstract void					OnCreate(IJobUIEntry progressWnd);
		public abstract void					Run(IJobUIEntry progressWnd);
		public abstract void					Cancel();
		public abstract void					Suspend();
		public abstract bool					WaitForCompletion(int timeout);
		public abstract void					Dispose();
		/// <summary>
		/// Returns a JobStatus value, which is a copy of the job's flags.
		/// </summary>
		public abstract JobStatus				GetStatusFlags();
		public abstract string					DebugData { get; }
	}

	public class CheckedMessageBoxParams
	{
		public string messageText;
		public string title;
		public WinButtons buttons;
		public WinIcon icon;
	}

	public class UIMenu
	{
		public string title;
		public List<UIMenuItem> items;
		
		/// <summary>
		/// The item list starts empty, so items can be appended straight away.
		/// </summary>
		public UIMenu( string name )
		{
			title = name;
			items = new List<UIMenuItem>();
		}
	}

	public class UIMenuItem
	{
		public string name;
		public UIMenuItemCallback callback;
	}

	public struct BrowserLoginArgs
	{
		/// <summary>
		/// The fields this overload doesn't take are set to null so that every field has a defined
		/// value.
		/// </summary>
		public BrowserLoginArgs(string initUrl, IEquatable<string> exitUrlComparer, List<string> cookieHostsToGet, int width, int height,
				string title, string message, bool needsLocalStorage = false)
		{
			initialUrl = initUrl;
			exitComparer = exitUrlComparer;
			cookieUrls = cookieHostsToGet;
			browserWidth = width;
			browserHeight = height;
			winTitle = title;
			winMessage = message;
			needsLocalStorageData = needsLocalStorage;
			initialCookies = null;
			noDeleteCookieHosts = null;
			indexedDBsToRead = null;
		}

		public BrowserLoginArgs(string initUrl, IEquatable<string> exitUrlComparer, List<string> cookieHostsToGet, int width, int height,
				string title, string message, List<string> cookieHostsToKeep, List<Cookie> initialRequestCookies = null, bool needsLocalStorage = false)
		{
			initialUrl = initUrl;
			exitComparer = exitUrlComparer;
			cookieUrls = cookieHostsToGet;
			browserWidth = width;
			browserHeight = height;
			winTitle = title;
			winMessage = message;
			noDeleteCookieHosts = cookieHostsToKeep;
			initialCookies = initialRequestCookies;
			needsLocalStorageData = needsLocalStorage;
			indexedDBsToRead = null;
		}

		/// <summary>
		/// This is a struct method, so it must be called on the variable that will be passed on; a
		/// copy won't see the change.
		/// </summary>
		public void SetIndexedDBsToRead(List<string> dbs)
		{
			indexedDBsToRead = dbs;
		}

		public string				initialUrl;
		
		/* Decides, from the url the login window is currently at, whether the browser has
			reached the success part of the login flow. */
		public IEquatable<string>		exitComparer;
		
		/* Cookies from these URLs will be returned to the login caller */
		public List<string>			cookieUrls;
		
		public int					browserWidth, browserHeight;
		
		public string				winTitle;
		public string				winMessage;

		public bool					needsLocalStorageData;
		
		/* cookies to start the login session with */
		public List<Cookie>			initialCookies;

		/* domains whose cookies shouldn't be deleted */
		public List<string>			noDeleteCookieHosts;

		public List<string>			indexedDBsToRead;
	}
	
	/// <summary>
	/// The message constructor sets Abort, the cookie constructor sets OK, and the WinResult
	/// constructor sets only Outcome, leaving the other properties null.
	/// </summary>
	public class BrowserLoginResult
	{
		public List<Cookie>				Cookies	{ get; private set; }
		public Dictionary<string, string> LocalStorage { get; private set; }
		
		/* If the login failed, contains a description */
		public string					ErrorMessage { get; private set; }

		/* WinResult.OK when cookies were returned, Abort when the login failed */
		public WinResult				Outcome
		{
			get;
			set;
		}
		
		public BrowserLoginResult(string msg)
		{
			ErrorMessage = msg;
			Outcome = WinResult.Abort;
		}

		public BrowserLoginResult(List<Cookie> outCookies)
		{
			Cookies = outCookies;
			Outcome = WinResult.OK;
		}
		
		public BrowserLoginResult(WinResult result)
		{
			Outcome = result;
		}
		
		public void SetLocalStorageResult(Dictionary<string,string> storage)
		{
			LocalStorage = storage;
		}
	}

	public class SingleInputBoxParams
	{
		public string title;
		public string message;
	}

	public class CredentialWindowParams : MarshalByRefObject
	{
		public string title;
		public string messageText;
		public string firstEntryLabel;
		public string secondEntryLabel;		
	}

	public class Credentials : MarshalByRefObject
	{
		public CredentialResult result;
		public string firstText;
		public string secondText;
		public bool allowPersist;
	}
}

namespace IURLDLPlugins
{
	/// <summary>
	/// The constructor blocks until the event is signalled, and Dispose signals it. Used in a using
	/// block, the event is set even when the guarded code throws.
	/// </summary>
	public class ScopedManualResetLock : IDisposable
	{
		private ManualResetEventSlim slimEv;

		public ScopedManualResetLock(ManualResetEventSlim theLock)
		{
			slimEv = theLock;
			theLock.Wait();
		}

		public void Dispose()
		{
			slimEv.Set();
		}
	}


	public static class Debugging
	{
		/* Conditional break on Mono debug builds */
		[Conditional("DEBUGGING")]
		public static void Assert(bool condition)
		{
			// Breaks into the debugger only under the Mono runtime; elsewhere a failed assertion
			// does nothing.
			if (!condition && Common.DetermineRuntime() == Common.Runtime.Mono)
				Debugger.Break();
		}
		[Conditional("DEBUGGING")]
		public static void Assert(bool condition, string message)
		{
			if (!condition && Common.DetermineRuntime() == Common.Runtime.Mono)
				Debugger.Break();
		}

		[Conditional("DEBUGGING")]
		public static void WriteLine(string text)
		{
		}
		
		[Conditional("DEBUGGING")]
		public static void WriteFormat( string format, params object[] o )
		{
		}

		[Conditional("DEBUGGING")]
		public static void WriteFormatWithStackTrace(string format, params object[] o)
		{
		}

		[Conditional("DEBUGGING")]
		public static void WriteFormat( CultureInfo culture, string format, params object[] o )
		{
		}

		[Conditional("DEBUGGING")]
		public static void WriteWithStackTrace(CultureInfo culture, string format, params object[] o)
		{
		}

		[Conditional("DEBUGGING")]
		public static void CheckSerialization(object o)
		{
		}

		[Conditional("DEBUGGING")]
		public static void CheckSerialization<T>(List<T> list)
		{
		}
	}
	
	
	public class InvalidTimeJobRange : Exception
	{
		public string BaseUrl	{ get; private set; }
		
		public InvalidTimeJobRange()
		{
		}
		
		public InvalidTimeJobRange(string url, string message)
			: this(url, message, null)
		{
		}

		/* Deserialisation ctor */
		protected InvalidTimeJobRange(SerializationInfo info, StreamingContext context) 
			: base(info, context)
		{
			// The key must match the one written in GetObjectData, or BaseUrl is lost across
			// serialization.
			BaseUrl = info.GetString("BaseUrl");
		}

		public InvalidTimeJobRange(string url, string message, Exception inner) 
			: base(message, inner) 
		{
			BaseUrl = url;
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("BaseUrl", BaseUrl);
		}
	}

	public class UpgradeRequiredException : Exception
	{
		public string	PluginTag	{ get; private set; }
		public string	Feature		{ get; private set; }
		public string	Url			{ get; private set; }

		public UpgradeRequiredException(string feature, string plugName, string tag, string url) 
			: base(String.Format("The {0} plugin needs to be upgraded to enable the {1} feature", plugName, feature))
		{
			Feature = feature;
			PluginTag = tag;
			Url = url;
		}

		/// <summary>
		/// The bool is ignored. It lets this signature differ from the four-string constructor
		/// above, so the message is taken as given instead of being formatted.
		/// </summary>
		public UpgradeRequiredException(string message, string feature, string tag, string url, bool unused) 
			: base(message)
		{
			Feature = feature;
			PluginTag = tag;
			Url = url;
		}

		/* Deserialisation ctor */
		protected UpgradeRequiredException(SerializationInfo info, StreamingContext context) 
			: base(info, context)
		{
			// The keys must match those written in GetObjectData.
			PluginTag = info.GetString("PluginTag");
			Feature = info.GetString("Feature");
			Url = info.GetString("Url");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("PluginTag", PluginTag);
			info.AddValue("Feature", Feature);
			info.AddValue("Url", Url);
		}
	}
	
	public class AccessDeniedException : Exception
	{
		public AccessDeniedException(string message)
			: base(message)
		{
		}
	}

	public class EntitlementException : Exception
	{
		public EntitlementException(string msg, bool loaded)
			: base(msg)
		{
			LoadedFree = loaded;
		}
		
		public bool	LoadedFree	{ get; private set; }
	}
	
	
	/* Class to allow us to parse a hex string into an array of bytes */
	public class HexToBin
	{
		/// <summary>
		/// Caches the text form: it is set by Parse or built lazily by ToString.
		/// </summary>
		string	binHex;
		
		public byte[] Value	{ get; private set; }
		
		public HexToBin(byte[] binary)
		{
			binHex = null;
			Value = binary;
		}

		private HexToBin(byte[] binary, string str)
			: this(binary)
		{
			binHex = str;
		}
		
		/// <summary>
		/// Reads two characters per byte, so an odd trailing character is ignored; "1F0" gives one
		/// byte, 0x1F. A non-hex pair makes Convert.ToByte throw FormatException.
		/// </summary>
		private static byte[] StrToBin(string binStr)
		{
			int numBytes = binStr.Length / 2;
			byte[] bytes = new byte[numBytes];
			for (int x = 0; x < numBytes; ++x)
			{
				bytes[x] = System.Convert.ToByte(binStr.Substring(x * 2, 2), 16);
			}
			return bytes;
		}		
		
		private static string BinToStr( byte[] bytes )
		{
			char[] result = new char[bytes.Length * 2];
			int v;

			for (int bx = 0; bx < bytes.Length; ++bx)
			{
				v = bytes[bx] >> 4;
				// Maps a nibble to an uppercase hex digit without branching. With v = 10, (0 >>
				// 31) & -7 is 0, so the result is 55 + 10 = 65, 'A'. With v = 3, (-7 >> 31) is -1,
				// so -7 is added and 55 + 3 - 7 = 51, '3'.
				result[bx * 2] = (char)(55 + v + (((v - 10) >> 31) & -7));
				v = bytes[bx] & 0x0F;
				result[bx * 2 + 1] = (char)(55 + v + (((v - 10) >> 31) & -7));
			}
            
			return new string(result);
		}

		public override string ToString()
		{
			if (binHex == null)
			{
				binHex = BinToStr(Value);
			}
			return binHex;
		}
		
		/// <summary>
		/// Uppercases the input and drops the first two characters when the second is 'X'; "0x1f"
		/// becomes "1F" and the bytes [0x1F]. ToString then returns the stored "1F" without
		/// rebuilding it.
		/// </summary>
		public static HexToBin Parse(string hexString)
		{
			hexString = hexString.ToUpperInvariant();
			if (hexString.Length >= 2 && hexString[1] == 'X')
			{
				hexString = hexString.Substring(2);
			}
			return new HexToBin(StrToBin(hexString), hexString);
		}
	}

	public class PluginInfo : MarshalByRefObject
	{
		public string name;
		public string aboutText;
		public Version version;
		public string tag;
		public uint numJobs;
	}
}
