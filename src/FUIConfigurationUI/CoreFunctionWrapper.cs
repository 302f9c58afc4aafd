using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using MSXML2;
using PrinterExtensionLib;

namespace FUIConfigurationUI
{
	/// <summary>
	/// Wraps native functions from V4PrinterDesktopUINative.dll
	/// </summary>
	internal class CoreFunctionWrapper
	{
		
		private const string CoreDllName = "V4PrinterDesktopUINative.dll";


		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr LoadLibrary(string libraryName);

		/// <summary>
		/// Function ShowPrintingPreferences from the V4PrinterDesktopUINative.dll
		/// </summary>
		[DllImport(CoreDllName, CharSet = CharSet.Unicode)]
		public static extern ResultCode ShowPrintingPreferences(
			IntPtr hwndOwner,
			CConfigurationFilePath configurationFilePath,
			IntPtr hPrinter,
			IXMLDOMDocument2 pPrintTicket,
			IPrinterPropertyBag driverPropertyBag,
			IPrinterPropertyBag queuePropertyBag,
			IPrinterPropertyBag userPropertyBag
		);
		[DllImport(CoreDllName, CharSet = CharSet.Unicode)]
		public static extern ResultCode ShowDeviceSettings(
			IntPtr hwndOwner,
			string printerName,
			CConfigurationFilePath configurationFilePath,
			IPrinterPropertyBag driverPropertyBag,
			IPrinterPropertyBag queuePropertyBag
		);
		[DllImport(CoreDllName, CharSet = CharSet.Unicode)]
		public static extern ResultCode UPDCheckNowAndApply(
			string printerName,
			CConfigurationFilePath configurationFilePath,
			IPrinterPropertyBag driverPropertyBag,
			IPrinterPropertyBag queuePropertyBag
		);
		/// <summary>
		/// Function GetPrintCapabilitiesXML from the V4PrinterDesktopUINative.dll
		/// </summary>
		[DllImport(CoreDllName, CharSet = CharSet.Unicode)]
		public static extern int GetPrintCapabilitiesXML(
				[MarshalAs(UnmanagedType.LPWStr)] string pathToCXml,
				[MarshalAs(UnmanagedType.LPWStr)] string pathToCoreDll,
				[MarshalAs(UnmanagedType.Interface)] out IXMLDOMDocument2 ppCapabilities);
		
		/// <summary>
		/// Loads the correct platform specific library for the operating system architecture
		/// </summary>
		public static void LoadCorrectLibraryDependingOnPlatform()
		{
			// select the correct folder
			string folder = IntPtr.Size == 4 ? "i386" : "amd64";
			// IntPtr.Size is 4 only in a 32-bit process, so the folder follows the bitness of this
			// process, not of the OS. Once the module is loaded, later P/Invoke calls by the same
			// file name bind to it instead of searching again. A failed load is not checked; the
			// first P/Invoke call then does its own search and throws if nothing is found.
			string dllPath = Path.Combine(folder, CoreDllName);
			// explicitely load the dll from the device path; this will only work if the dll does not `context switch` between processes
			// if it does, than the only way to avoid the P/Invoke marshaller messing with the dll and revert it back to product path is to
			// distribute the core dll alongside the extension manager dll
			LoadLibrary(dllPath);
		}
		private static FileVersionInfo coreVersion = null;
		public static FileVersionInfo CoreDllVersion()
		{
			// The version is read once and cached. Two threads arriving together may both read the
			// file, which only repeats work.
			if (coreVersion == null)
			{
				// This looks next to the entry assembly, not in the i386/amd64 folder used by
				// LoadCorrectLibraryDependingOnPlatform.
				string coreDllPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), CoreDllName);
				coreVersion = FileVersionInfo.GetVersionInfo(coreDllPath);
			}
			return coreVersion;
		}
	}
}
