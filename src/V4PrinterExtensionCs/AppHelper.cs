using System;
using System.IO;

namespace V4PrinterExtensionCs
{
	static class AppHelper
	{
		/// <summary>
		/// Returns the full path of the given path under the folder the program runs from
		/// </summary>
		public static string MapPath(string path)
		{
			return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
		}
	}
}
