using System.Runtime.InteropServices;

namespace FUIConfigurationUI
{
	/// <summary>
	/// Paths of the driver's configuration files, handed to the native functions of V4PrinterDesktopUINative.dll
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class CConfigurationFilePath
	{
		public string UcDll;
		public string UrDll;
		public string ScDll;
		public string SfDll;
		public string CXml;
		public string FXml;
		public string LangXml;
		public string PXml;
		public string LangChm;
		public string ScCts;
		public string Ppd;
		public string ItdrvLcBmp;
		public string ItdrvXcBmp;
		public string ItdrvYcBmp;
		public string ItdrvZcBmp;
		public string ExtraBmp;
		public string VerFile;
	}
}
