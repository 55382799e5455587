using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Utils
{
	public abstract class StringUtils
	{
		/// <summary>
		/// ASCIIEncoding turns any character above 0x7F into '?' on encode, and any byte above 0x7F
		/// into '?' on decode, so non-ASCII text does not round-trip.
		/// </summary>
		private static ASCIIEncoding asciiEncoding = new ASCIIEncoding();
		private const int MaxLengthName = 250;
		private const int MaxLengthPass = 20;
		private const int MinLengthPass = 6;

		public static bool IsEmpty(string s)
		{
			return s == null || s.Length == 0;
		}
		
		public static byte[] ToASCIIByteArray(string s)
		{
			return asciiEncoding.GetBytes(s);
		}
		
		public static string FromASCIIByteArray(byte[] bytes)
		{
			return asciiEncoding.GetString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The comparison is ordinal and case-sensitive. A null or empty needle returns false, and
		/// items in haystack must not be null.
		/// </summary>
		public static bool Contains(string[] haystack, string needle)
		{
			if (haystack == null || haystack.Length < 1 || IsEmpty(needle))
			{
				return false;
			}

			foreach (string item in haystack)
			{
				if (item.Equals(needle)) return true;
			}
			return false;
		}

		/// <summary>
		/// Возвращает строку с замененными вхождениями <paramref name="oldString"/>
		/// </summary>
		/// <param name="sourceString">строка в которой производится поиск и замена</param>
		/// <param name="oldString">строка удаляемая из названия</param>
		/// <param name="newString">строка вставляемая в название</param>
		/// <returns>Строка <paramref name="sourceString"/> с замененными вхождениями <paramref name="oldString"/></returns>
		public static string Replace(string sourceString, string oldString, string newString)
		{
			// oldString must be non-empty, and every occurrence is replaced, not just the first.
			string result = sourceString.Replace(oldString, newString);
			return result;
		}

		#region serialize/deserialize
		/// <summary>
		/// Serializes with the runtime type of data, so data must not be null; that call sits
		/// outside the try. Any error while writing is thrown on to the caller, and fs may then
		/// hold partial output.
		/// </summary>
		public static void XmlSerialize<T, T2>(Stream fs, T data, Type[] wellknown)
			where T : new()
			where T2 : IDataContractSurrogate, new()
		{
			DataContractSerializer ser = CreateXmlSerializer<T2>(data.GetType(), wellknown);
			try
			{
				ser.WriteObject(fs, data);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Returns default(T), which is null for reference types, on any read failure. Reading uses
		/// typeof(T) while writing used the runtime type; both still agree because the root element
		/// is always "Options" in the empty namespace.
		/// </summary>
		public static T XmlDeserialize<T, T2>(Stream fs, Type[] wellknown)
			where T : new()
			where T2 : IDataContractSurrogate, new()
		{
			T result = default(T);
			try
			{
				DataContractSerializer ser = CreateXmlSerializer<T2>(typeof(T), wellknown);
				result = (T) ser.ReadObject(fs);
			}
			catch 
			{
			}
			return result;
		}

		public static void JsonSerialize<T, T2>(Stream fs, T data, Type[] wellknown) 
			where T : new() 
			where T2 : IDataContractSurrogate, new()
		{
			DataContractJsonSerializer ser = CreateJsonSerializer<T2>(data.GetType(), wellknown);
			try
			{
				ser.WriteObject(fs, data as object);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// As with XML, any failure yields default(T).
		/// </summary>
		public static T JsonDeserialize<T,T2>(Stream fs, Type[] wellknown)
			where T : new()
			where T2 : IDataContractSurrogate, new()
		{
			T result = default(T);
			try
			{
				DataContractJsonSerializer ser = CreateJsonSerializer<T2>(typeof (T), wellknown);
				result = (T) ser.ReadObject(fs);
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Uses a plain DataContractSerializer for the static type T, without the surrogate or
		/// known types that XmlSerialize uses.
		/// </summary>
		public static string ToBase64String<T>(T data)	where T : new()
		{
			return Convert.ToBase64String(SerializeObject(data));
		}

		/// <summary>
		/// Null data was serialized to no bytes, and it comes back as new T() for a reference type,
		/// not as null.
		/// </summary>
		public static T FromBase64String<T>(string sourceString) where T : new()
		{
			return DeserializeObject<T>(Convert.FromBase64String(sourceString));
		}

		/// <summary>
		/// Convert BYTE's Array to String using X2 formatter 
		/// </summary>
		/// <param name="data">Array of input data for type BYTE</param>
		/// <returns>String with X2 data</returns>		
		public static string FromByteArrayToX2(byte[] data)
		{
			// Output is lowercase with two digits per byte, so {0x0A, 0xFF} gives "0aff".
			StringBuilder buffer = new StringBuilder();
			foreach (byte b in data)
			{
				buffer.Append((b.ToString("X2")).ToLower());
			}
			return buffer.ToString();
		}

		/// <summary>
		/// Convert X2 String to Byte's Array
		/// </summary>
		/// <param name="data">String with X2's data</param>
		/// <returns>BYTE's Array </returns>
		public static byte[] ToByteArrayFromX2(string data)
		{
			// Expects an even number of hex digits; with an odd length the last Substring runs
			// past the end and throws. "0aFF" gives {0x0A, 0xFF}.
			byte[] result = new byte[data.Length / 2];
			int index = 0;
			for (int position = 0; position < data.Length; position += 2)
			{
				result[index] = Convert.ToByte(data.Substring(position, 2), 16);
				index++;
			}
			return result;
		}


		/// <summary>
		/// Drops trailing '\0' characters, so "ab\0\0" becomes "ab".
		/// </summary>
		public static string RemoveEndOfStr(string data)
		{
			int len = 0;
			for (int i = data.Length - 1; i >= 0; i--)
			{
				if (data[i] == '\0')
				{
					len = len + 1;
				}
				else
				{
					break;
				}
			}

			if (len > 0)
			{
				return data.Remove(data.Length - len, len);
			}

			return data;
		}
		#endregion

		#region parse urls and usernames

		/// <summary>
		/// Удалить все случайное в ID пользователя. 
		/// Случайное - это последовательность букв, 
		/// цифр составляющая не менее 12 символов
		/// </summary>
		/// <param name="userId"></param>
		/// <returns></returns>
		public static string TruncateUserID(string userId)
		{
			// Strips a trailing run of underscores plus at least 12 letters or digits, so
			// "jdoe_A1B2C3D4E5F6" becomes "jdoe". The match is taken from the trimmed string, but
			// Replace acts on the untrimmed userId.
			string pattern = "\\.*(_+([0-9a-zA-Z]{12,}))$";
			string optionalServerIndex = ParsHostName(userId.Trim(), pattern);
			if (IsEmpty(optionalServerIndex))
			{ 
				return userId; 
			}
			return userId.Replace(optionalServerIndex, "");
		}

		/// <summary>
		/// Удалить все случайное в сетевом имени.
		/// Случайное - это последовательность букв, 
		/// цифр составляющая не менее 12 символов
		/// </summary>
		/// <param name="ntName">Сетевое ID пользователя (\\DOMAIN\USER)</param>
		/// <returns><paramref name="ntName"/> если в строке не найдено случайного</returns>
		public static string TruncateNetworkName(string ntName)
		{
			// The pattern is unanchored, so the random part can sit anywhere, and ".*?" lazily
			// matches nothing.
			string pattern = "\\.*(_+[0-9a-zA-Z]{12,}).*?";
			string optionalServerIndex = ParsHostName(ntName.Trim(), pattern);
			if (IsEmpty(optionalServerIndex))
			{ 
				return ntName; 
			}

			ntName = ntName.Replace(optionalServerIndex, "");
			return TruncateNetworkName(ntName.Trim());
		}

		/// <summary>
		///                  server         path  filename  #1             #2
		/// parse '192.168.0.1:8000/#RS_VRS_CO/#FavoritesForm?OBJECT=None&amp;COMMAND=None'		
		/// </summary>
		/// <param name="url">Строка адреса
		/// <para><example>"leaf:192.168.0.1:8000/#NC_VRS_CO@VRS_02/#WorkListForm?OBJECT=None&amp;COMMAND=None"</example></para></param>
		/// <returns>
		/// Коллекция параметров
		/// </returns>
		public static Dictionary<string, string> ParseURL(string url)
		{
			// Every part split on '?', the path included, is parsed as parameters.
			// "srv/#Form?OBJECT=None&COMMAND=None" yields {"srv/#Form": "", "OBJECT": "None",
			// "COMMAND": "None"}. Later duplicate keys overwrite earlier ones.
			Dictionary<string, string> prms = new Dictionary<string, string>();
			string[] parts = url.Split(new char[] { '?' });
			if (parts.Length < 1)
			{
				return prms;	
			}
			
			foreach (string str in parts)
			{
				ParseSubURL(prms, str);
			}
			
			return prms;
		}

		private static void ParseSubURL(Dictionary<string, string> prms, string source)
		{
			string[] parts = source.Split(new char[] { '&' });
			if (parts.Length > 1)
			{
				foreach (string prm in parts)
				{
					string[] kvp = SplitURLParams(prm);
					prms[kvp[0]] = kvp[1];
				}
			}
			else if (parts.Length == 1)
			{
				string[] kvp = SplitURLParams(parts[0]);
				prms[kvp[0]] = kvp[1];
			}
		}

		private static string[] SplitURLParams(string param)
		{
			string[] arr = new string[2];
			// Only the text up to a second '=' survives, so "a=b=c" gives key "a" and value "b".
			// Without any '=' the value is empty.
			string[] part = param.Split(new char[] { '=' });
			if (part.Length > 1)
			{
				arr[0] = part[0];
				arr[1] = part[1];
			}
			else
			{
				arr[0] = part[0];
				arr[1] = string.Empty;
			}
			return arr;
		}

		/// <summary>
		/// Обрезать или добавить префикс в URL
		/// </summary>
		/// <param name="url">Строка содержащая URL</param>
		/// <returns>Строка содержащая URL с добавленными/удаленными префиксами</returns>
		public static string PrepareURL(string url)
		{
			if (!IsEmpty(url))
			{
				Helpers.ToConsole(EventLogEntryType.Information, "Incoming URL '{0}'", url);
				// Prefix removal is case-sensitive and hits every occurrence, not just a leading
				// one.
				url = url
					.Replace("LeafLite.Model:", "")
					.Replace("leaf:", "")
					.Replace("/", @"\");

				url = string.Format(@"\{0}", url.Replace(@"\\", @"\"));
				if (url.IndexOf(@"\\") == -1)
				{
					url = string.Format(@"\{0}", url);
				}

				// Only one trailing backslash is removed.
				if (url.IndexOf(@"\", (url.Length - 1)) != -1)
				{
					url = url.Remove(url.Length - 1, 1);
				}

				Helpers.ToConsole(EventLogEntryType.Information, "Processed URL '{0}'", url);
			}

			return url;
		}
		#endregion

		#region parse IPs

		/// <summary>
		/// Returns the first match, or an empty string when nothing matches and also on a bad
		/// pattern or null input. With Multiline, a '$' in the pattern also matches at each line
		/// end.
		/// </summary>
		private static string ParsHostName(string hostname, string pattern)
		{
			try
			{
				Regex regular = new Regex(pattern, RegexOptions.CultureInvariant |
												  RegexOptions.Compiled |
												  RegexOptions.Multiline |
												  RegexOptions.IgnoreCase);
				if (regular != null)
				{
					Match m = regular.Match(hostname, 0);
					if (m.Success)
					{
						return m.Value;
					}
				}
			}
			catch
			{
			}
			return string.Empty;
		}

		public static string IPPattern
		{
			// Each octet is limited to 0–255 and bounded by \b, and the pattern is unanchored.
			get {	return @"\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\." +
							 @"(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\." +
							 @"(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\." +
							 @"(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b";}
		}

		/// <summary>
		/// Whether IP adress is correct
		/// </summary>
		/// <param name="ip">String with IP adress</param>
		/// <returns>true if adress is correct</returns>
		public static bool VerifyIP(string ip)
		{
			return Regex.Match(ip, IPPattern).Success;
		}

		/// <summary>
		/// Parse "leaf:192.168.0.1:8000" or "file", return "192.168.0.1"
		/// </summary>
		/// <param name="source">source string for parse</param>
		/// <returns>IP adress string if it is or String.Empty</returns>
		public static string GetIP(string source)
		{
			try
			{
				Regex regular = new Regex(IPPattern, RegexOptions.CultureInvariant |
													 RegexOptions.Compiled |
													 RegexOptions.Multiline |
													 RegexOptions.IgnoreCase);
				if (regular != null)
				{
					Match m = regular.Match(source, 0);
					if (m.Success)
					{
						return m.Value;
					}
				}
			}
			catch
			{
			}
			return string.Empty;
		}

		/// <summary>
		/// Verify file path for "file" schema
		/// </summary>
		/// <param name="url">String with path like "file://192.168.0.1/folder1/folder2/folder3"</param>
		/// <returns>true if the url has file pattern</returns>
		public static bool IsFileShare(string url)
		{
			try
			{
				string source = @"(\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\." +
							 @"(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\." +
							 @"(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\." +
							 @"(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b).(\S)+";

				Regex regular = new Regex(source, RegexOptions.CultureInvariant |
												  RegexOptions.Compiled |
												  RegexOptions.Multiline |
												  RegexOptions.IgnoreCase);
				if (regular != null)
				{
					Match m = regular.Match(url, 0);
					return m.Success;
				}
			}
			catch (Exception ex)
			{
				Helpers.ToConsole(EventLogEntryType.Error, "StringUtils.IsFileShare, Exception: {0}", ex.Message);
			}
			return false;
		}

		#endregion

		#region email pattern

		public static string EmailPattern
		{
			get
			{
				return @"^(?<name>[_a-zA-Z0-9-]+(\.[_a-zA-Z0-9-]+)*)@(?<domain>[a-zA-Z0-9-]+(\.[a-zA-Z0-9-]+)*(\.[a-zA-Z]{2,4}))$";
			}
		}

		/// <summary>
		/// Whether email is correct
		/// </summary>
		/// <param name="email">email adress for verify</param>
		/// <returns>true if email is correct</returns>
		public static bool VerifyEmail(string email)
		{
			return Regex.Match(email, EmailPattern).Success;
		}

		#endregion

		#region userid pattern

		public static string InvalidUserIdSymbols
		{
			get { return @"\/|,=*+[];:""<>?%()!^~`#& "; }
		}

		/// <summary>
		/// Verify username has correct chars
		/// </summary>
		/// <param name="userId">source string</param>
		/// <returns>true if userid has correct chars</returns>
		public static bool VerifyUserName(string userId)
		{
			// Rejects any listed symbol, space included, and anything longer than 250 characters.
			// An empty name passes, and a null one throws.
			char[] chars = InvalidUserIdSymbols.ToCharArray();
			if (userId.IndexOfAny(chars) != -1)
			{
				return false;
			}
			else if (userId.Length > MaxLengthName) return false;

			return true;
		}

		#endregion
		#region password pattern

		public static string InvalidPasswordSymbols
		{
			get { return @"\/|,=[];:""<>()"; }
		}
		/// <summary>
		/// Verify Password has correct chars and leanth
		/// </summary>
		/// <param name="password">source string</param>
		/// <returns>true if password has correct chars and leanth</returns>
		public static bool VerifyPassword(string password)
		{
			// Length must be 6 to 20 inclusive. The forbidden set is smaller than for user names,
			// so space, '*', '?', '%' and '#' are allowed here.
			char[] chars = InvalidPasswordSymbols.ToCharArray();
			if (password.IndexOfAny(chars) != -1) return false;
			else if (password.Length < MinLengthPass || password.Length > MaxLengthPass) return false;

			return true;
		}

		public static string GetRemotePassword(string template)
		{
			return string.Format("!+fb{0}_!", template);
		}

		#endregion

		#region [ Private methods ]
		private static byte[] SerializeObject<T>(T data) where T : new()
		{
			if (data == null) return new byte[] {};
			
			DataContractSerializer serializer = new DataContractSerializer(typeof(T));
			MemoryStream fs = new MemoryStream();
			serializer.WriteObject(fs, data);
			return fs.ToArray();
		}

		private static T DeserializeObject<T>(Byte[] data) where T : new()
		{
			if(data == null || data.Length == 0) return ((default(T) != null ? default(T) : new T()));
			
			DataContractSerializer serializer = new DataContractSerializer(typeof(T));
			MemoryStream fs = new MemoryStream(data);
			return (T)serializer.ReadObject(fs);
		}

		/// <summary>
		/// A struct surrogate is used as its default value, and a class surrogate gets a fresh
		/// instance per serializer. The root is fixed at "Options" with no namespace, and object
		/// references are preserved, so output must be read back through this same setup.
		/// </summary>
		private static DataContractSerializer CreateXmlSerializer<T>(Type dtType, Type[] wellknown)
			where T : IDataContractSurrogate, new()
		{
			T property = (default(T) != null
							  ? default(T)
							  : new T());

			DataContractSerializer ds = new DataContractSerializer(dtType,
																   "Options", "",
																   wellknown,
																   int.MaxValue,
																   true, true,
																   property);
			return ds;
		}

		/// <summary>
		/// Extension data is kept rather than ignored, and type hints are not forced on every
		/// object.
		/// </summary>
		private static DataContractJsonSerializer CreateJsonSerializer<T>(Type dtType, Type[] wellknown)
			where T:IDataContractSurrogate, new()
		{
			T property = (default(T) != null
							? default(T)
							: new T());

			DataContractJsonSerializer ds = new DataContractJsonSerializer(dtType, wellknown, int.MaxValue, false, property, false);
			return ds;
		}
		#endregion
	}
}
