/*
 * Finds the program Windows associates with docType, a document type or URL scheme set by the
 * constructor or GetUrlScheme before Get or FindAssoc reads it. Get returns the associated
 * executable path, and FindAssoc returns the path of a registered handler whose file name matches.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Utils.Interop;

namespace Utils
{
	public class FileAssociation
	{
		[DllImport("Shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern uint AssocQueryStringW(AssocF flags, AssocStr str, string pszAssoc, string pszExtra,
													 [Out] StringBuilder pszOut, [In, Out] ref uint pcchOut);
		protected string docType = string.Empty;

		public FileAssociation()
		{}

		public FileAssociation(string doctype)
		{
			docType = doctype;
		}

		public string Get()
		{
			// Determine what the buffer should be
			uint pcchOut = 0;
			// A null buffer first makes pcchOut report the needed length, which sizes the second
			// call's buffer.
			AssocQueryStringW(AssocF.Verify, AssocStr.Executable, docType, null, null, ref pcchOut);
			// Now allocate the buffer and make the actual call
			StringBuilder pszOut = new StringBuilder((int) pcchOut);
			AssocQueryStringW(AssocF.Verify, AssocStr.Executable, docType, null, pszOut, ref pcchOut);
			// Return the result
			return pszOut.ToString();
		}

		public string FindAssoc(string fname)
		{
			IEnumAssocHandlers handlers = null;
			IAssocHandler handler = null;
			try
			{
				int hr = Win32API.SHAssocEnumHandlers(docType, ASSOC_FILTER.ASSOC_FILTER_NONE, out handlers);

				int fetched = 0; // should be 1 or 0
				while (Win32ErrorHelper.VerifyResult(handlers.Next(1, out handler, out fetched)))
				{
					string fullpath = string.Empty;
					handler.GetName(out fullpath);
					if (handler != null && Marshal.IsComObject(handler))
					{
						Marshal.ReleaseComObject(handler);
					}
					handler = null;

					FileInfo fileInfo = new FileInfo(fullpath);
					// Matches on the file name alone and is case-sensitive: "C:\Apps\viewer.exe"
					// matches "viewer.exe" but not "Viewer.exe".
					if (fileInfo.Name == fname)
					{
						return fullpath;
					}
				}
			}
			catch
			{}
			finally
			{
				if (handlers != null && Marshal.IsComObject(handlers))
				{
					Marshal.ReleaseComObject(handlers);
				}
			}
			// Also reached after any swallowed exception.
			return null;
		}

		public bool GetUrlScheme(string url)
		{
			try
			{
				Uri urlInfo = new Uri(url);
				docType = urlInfo.Scheme;
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
