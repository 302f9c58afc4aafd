using System;
using System.IO;

namespace V4PrinterExtensionCs
{
	/// <summary>
	/// Creates a new, empty folder under the temp folder and deletes it with its content on Dispose
	/// </summary>
	class TempDirHelper : IDisposable
	{
		public TempDirHelper(string name)
		{
			TempDirPath = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(TempDirPath);
		}

		public string TempDirPath { get; private set; }

		public void Dispose()
		{
			Directory.Delete(TempDirPath, true);
		}
	}
}
