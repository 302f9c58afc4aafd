using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using FUIConfigurationUI;
using MSXML2;
using PrinterExtensionLib;
using PrinterMonitorCs;

namespace V4PrinterExtensionCs
{
	public class PrinterExtension
	{
		private static readonly Guid PrintPreferences_Reason = new Guid("EC8F261F-267C-469F-B5D6-3933023C29CC");
		private static readonly Guid PrinterNotifications_Reason = new Guid("23BB1328-63DE-4293-915B-A6A23D929ACB");
		private static readonly Guid UserLaunch_Reason = new Guid("8476A964-3DBE-4CE1-9E07-EA85EA44B5F1");
		/// <summary>
		/// The reasons whose events this class handles, and so registers for
		/// </summary>
		private static readonly Guid[] HandledReasons = { PrintPreferences_Reason, PrinterNotifications_Reason };

		private static readonly Guid PrinterExtensionId = new Guid("F42FE71B-CDF9-43C3-B1D1-CFEAAC01F59F");
		public static readonly Guid DefaultDriverId = new Guid("9F1547E5-4B0F-411b-B572-36A190D33AD8");

		private static readonly Guid[] DefaultDriverIds =
		{
			DefaultDriverId,
			new Guid("691A4AE5-5FF4-4290-98C1-EF06B0998393"),
		};

		/// <summary>
		/// The callback thread writes this field and another thread reads it after WaitForEvent
		/// returns. Volatile makes that reader see the latest value.
		/// </summary>
		private volatile IPrinterExtensionEventArgs pEventArgs;
		private List<PrinterExtensionManager> managers = new List<PrinterExtensionManager>();
		/// <summary>
		/// Auto-reset means one WaitOne consumes one Set. A second wait blocks until the next
		/// driver event.
		/// </summary>
		private AutoResetEvent eventReceived = new AutoResetEvent(false);

		public PrinterExtension()
		{
		}

		public static void Register(Guid printerDriverId)
		{
			var pManager = new PrinterExtensionManager();
			var assemblyLocation = Assembly.GetExecutingAssembly().Location;
			foreach (var reasonId in HandledReasons)
			{
				pManager.Register(printerDriverId, reasonId, PrinterExtensionId, assemblyLocation);
			}
		}

		public static void Unregister(Guid printerDriverId)
		{
			var pManager = new PrinterExtensionManager();
			foreach (var reasonId in HandledReasons)
			{
				pManager.Unregister(printerDriverId, reasonId, PrinterExtensionId);
			}
		}

		/// <summary>
		/// Listens for the driver events of the given drivers, or of DefaultDriverIds when none are given.
		/// </summary>
		public void EnableEvents(Guid[] ids)
		{
			foreach (var id in ids.Length > 0 ? ids : DefaultDriverIds)
			{
				var manager = new PrinterExtensionManager();
				manager.OnDriverEvent += manager_OnDriverEvent;
				manager.EnableEvents(id);
				managers.Add(manager);
			}
		}

		/// <summary>
		/// Blocks the current thread until an event is received or the specified timeout elapses.
		/// </summary>
		public bool WaitForEvent(TimeSpan timeout)
		{
			return eventReceived.WaitOne(timeout);
		}

		public IPrinterExtensionEventArgs EventArgs
		{
			get { return pEventArgs; }
		}

		private void manager_OnDriverEvent(IPrinterExtensionEventArgs pEventArgs)
		{
			// The args must be stored before Set(). Otherwise a waiter released by Set could read
			// the previous or a null value.
			this.pEventArgs = pEventArgs;
			eventReceived.Set();

			var data = new Dictionary<string, string>()
							{
								{ "PrintQueueName", pEventArgs.PrinterQueue.Name },
								{ "SourceApplication", pEventArgs.SourceApplication },
								{ "DetailedReasonId", pEventArgs.DetailedReasonId.ToString() }
							};
			if (pEventArgs.ReasonId == PrinterNotifications_Reason)
			{
				data["BidiNotification"] = pEventArgs.BidiNotification;
			}
		}

		public void ShowFUI(IntPtr hwndOwner)
		{
			// These are the defaults from the install folders. The files found in the driver
			// property bag below replace the C, P and version paths; all other paths stay at the
			// install location.
			var configurationFilePath = GetConfiguration();

			if (EventArgs != null)
			{
				var driverProperties = EventArgs.Safely(args => args.DriverProperties);
				
				// The extracted files are deleted when this block is disposed. The native dialog
				// must therefore run and return inside the block.
				using (var tempDirHelper = new TempDirHelper("DesktopUI"))
				{
					if (driverProperties != null)
					{
						string cXml = ExtractFileFromPropertyBag(driverProperties, "itdrvc.xml", tempDirHelper.TempDirPath);
						if (cXml!=null)
						{
							configurationFilePath.CXml = cXml;
						}
						string pXml = ExtractFileFromPropertyBag(driverProperties, "itdrvp.xml", tempDirHelper.TempDirPath);
						if (pXml != null)
						{
							configurationFilePath.PXml = pXml;
						}
						string verFile = ExtractFileFromPropertyBag(driverProperties, "itdrvp.ver", tempDirHelper.TempDirPath);
						if (verFile != null)
						{
							configurationFilePath.VerFile = verFile;
						}
					}
					
					var hPrinter = EventArgs.PrinterQueue.Handle;
					var printSchemaTicket = EventArgs.PrintSchemaTicket;
					// The native function takes the MSXML interface. The cast throws
					// InvalidCastException if XmlNode is not an IXMLDOMDocument2.
					var pPrintTicket = (IXMLDOMDocument2)printSchemaTicket.XmlNode;
					var result = CoreFunctionWrapper.ShowPrintingPreferences(
						hwndOwner,
						configurationFilePath,
						hPrinter,
						pPrintTicket,
						driverProperties,
						EventArgs.PrinterQueue.GetProperties(),
						EventArgs.UserProperties
					 );
					// Any result other than S_OK cancels the request.
					if (result == ResultCode.S_OK)
					{
						EventArgs.Request.Complete();
					}
					else
					{
						EventArgs.Request.Cancel((int)result, "ShowPrintingPreferences did not return S_OK");
					}
				}

			}
			else
			{
				// Without event args there is no queue, ticket or property bag, so only the
				// installed files are used and the result is ignored.
				CoreFunctionWrapper.ShowPrintingPreferences(
					hwndOwner,
					configurationFilePath,
					IntPtr.Zero,
					null,
					null,
					null,
					null
				 );
			}
			
		}

		/// <summary>
		/// Tries to extract file with the name specified from the property bag
		/// </summary>
		/// <param name="propertyBag"></param>
		/// <param name="fileName">Name of the file we are looking for</param>
		/// <param name="targetDir">Target directory where to extract the file</param>
		/// <returns>Full path to the extracted file or null if the file was not present in the property bag</returns>
		private static string ExtractFileFromPropertyBag(IPrinterPropertyBag propertyBag, string fileName, string targetDir)
		{
			var data = GetFileDataFromPropertyBag(propertyBag, fileName);
			if (data != null)
			{
				var targetFile = Path.Combine(targetDir, fileName);
				// WriteAllBytes overwrites a file of the same name left in the folder.
				File.WriteAllBytes(targetFile, data);
				return targetFile;
			}
			return null;
		}

		/// <summary>
		/// Tries to extract the file of the given name from the property bag
		/// </summary>
		/// <param name="propertyBag">property bag where to look for the file</param>
		/// <param name="fileName">name of the file we are looking for (<b>short name only without path!</b>)</param>
		/// <returns>byte array with the content of the file or NULL</returns>
		private static byte[] GetFileDataFromPropertyBag(IPrinterPropertyBag propertyBag, string fileName)
		{
			// Names are tried in this order and the first hit wins. For example, "itdrvc.xml"
			// tries "itdrvc_dui.xml", then "itdrvc_DUI.xml", then "itdrvc.xml". A null from
			// GetBytes moves on to the next name.
			foreach (var suffix in new[] { "_dui", "_DUI", "" })
			{
				var composedFileName = Path.GetFileNameWithoutExtension(fileName) + suffix + Path.GetExtension(fileName);
				byte[] data = PrinterPropertyBagHelper.GetBytes(propertyBag, composedFileName);
				if (data != null)
				{
					return data;
				}
			}
			// not found
			return null;
		}
		/// <summary>
		///Returns pathnames of the configuration files.
		/// </summary>
		public static CConfigurationFilePath GetConfiguration()
		{
			// A 32-bit process uses the i386 binaries and a 64-bit process uses amd64, matching
			// the native DLL that was loaded.
			var winXX = AppHelper.MapPath(IntPtr.Size == 4 ? "i386" : "amd64");
			var common = AppHelper.MapPath("common");
			var global = AppHelper.MapPath("");
			var cfgFile = new CConfigurationFilePath
			{
				UcDll = Path.Combine(winXX, "itdrvuc.dll"),
				UrDll = Path.Combine(winXX, "itdrvur.dll"),
				ScDll = Path.Combine(winXX, "itdrvsc.dll"),
				SfDll = Path.Combine(winXX, "itdrvsf.dll"),
				CXml = Path.Combine(global, "itdrvc.xml"),
				FXml = Path.Combine(common, "itdrvf.xml"),
				LangXml = Path.Combine(common, "string\\itdrven.xml"),
				PXml = Path.Combine(global, "itdrvp.xml"),
				LangChm = Path.Combine(common, "help\\itdrven.chm"),
				ScCts = Path.Combine(common, "itdrvsc.cts"),
				Ppd = Path.Combine(global, "itdrv.ppd"),
				ItdrvLcBmp = Path.Combine(common, "itdrvlc.bmp"),
				ItdrvXcBmp = Path.Combine(common, "itdrvxc.bmp"),
				ItdrvYcBmp = Path.Combine(common, "itdrvyc.bmp"),
				ItdrvZcBmp = Path.Combine(common, "itdrvzc.bmp"),
				ExtraBmp = Path.Combine(common, "itdrv.bmp"),
				VerFile = Path.Combine(global, "ssv4p.ver"),
			};
			
			return cfgFile;
		}

		/// <summary>
		///Calculates and returns xml string with PrintCapabilities.
		/// using CXML
		/// </summary>
		public static string GetPrintCapabilitiesXml(string pathToCXml)
		{
			// The platform copy of the native DLL must be loaded before the first P/Invoke call.
			// UcDll is taken from the same platform folder.
			CoreFunctionWrapper.LoadCorrectLibraryDependingOnPlatform();
			var configFile = GetConfiguration();
			IXMLDOMDocument2 document;
			var result = CoreFunctionWrapper.GetPrintCapabilitiesXML(pathToCXml, configFile.UcDll, out document);
			// Any nonzero HRESULT is treated as failure, including success codes such as S_FALSE.
			if (result != 0)
			{
				throw new Exception("Failed to generate PrintCapabilities from C.XML: " + pathToCXml);
			}
			else if (document == null)
			{
				throw new Exception("GetPrintCapabilities returned S_OK, but the document is null");
			}
			else
			{
				var xml = document.xml;
				// Re-parsing through XDocument gives indented output without the XML declaration.
				// It throws XmlException if the text is not well-formed.
				var normalized = XDocument.Parse(xml);
				xml = normalized.ToString();
				return xml;
			}
		}
	}

}
