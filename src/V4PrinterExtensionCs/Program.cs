/*
 * Dispatches on command-line switches, matched case-insensitively, with the first matching check
 * winning. /register and /unregister add or remove the extension for the default driver; /demo
 * shows the preferences UI with no printer event; /gencaps writes PrintCapabilities built from a
 * C.XML; /devicesettings and /updchecknow call the native routines for a named printer. With no
 * switch, it listens for driver events on IDs from /DriverId or from manifest files, waits for one
 * event and shows the preferences UI for it. Any exception is shown in a message box and written
 * to trace and console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FUIConfigurationUI;

using MSXML2;

namespace V4PrinterExtensionCs
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main(string[] args)
		{
			try
			{
				if (args.Any(arg => arg.ToLowerInvariant()=="/register"))
				{
					var driverId = PrinterExtension.DefaultDriverId;
					PrinterExtension.Register(driverId);
					Console.WriteLine("Successfully registered for driver {0}", driverId);
					return;
				}
				else if (args.Any(arg => arg.ToLowerInvariant()=="/unregister"))
				{
					var driverId = PrinterExtension.DefaultDriverId;
					PrinterExtension.Unregister(driverId);
					Console.WriteLine("Successfully unregistered for driver {0}", driverId);
					return;
				}

				// The registration switches return before this point because they need no native
				// code; every branch below calls into the native DLL.
				CoreFunctionWrapper.LoadCorrectLibraryDependingOnPlatform();

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				
				if (args.Any(arg => arg.ToLowerInvariant() == "/demo"))
				{
					var demoManager = new PrinterExtension();
					demoManager.ShowFUI(IntPtr.Zero);
					return;
				}

				if (args.Any(arg => arg.ToLowerInvariant() == "/gencaps"))
				{
					var cFile = PrinterExtension.GetConfiguration();
					// The C.XML path is the last argument not starting with "/", falling back to
					// the configured default; the result goes beside it, so "itdrvc.xml" yields
					// "itdrvc.pc.xml".
					var cXmlPath = args.LastOrDefault(arg => !arg.StartsWith("/")) ?? cFile.CXml;
					var result = PrinterExtension.GetPrintCapabilitiesXml(cXmlPath);
					File.WriteAllText(Path.ChangeExtension(cXmlPath, ".pc.xml"), result);
					return;
				}

				if (args.Any(arg => arg.ToLowerInvariant() == "/devicesettings"))
				{
					// The printer name is the argument right after the switch, or null if the
					// switch comes last.
					var printerName = args.SkipWhile(arg => arg.ToLowerInvariant() != "/devicesettings").Skip(1).FirstOrDefault();
					var propertyBag = CreateQueuePropertyBagProxy(printerName);
					var cFile = PrinterExtension.GetConfiguration();
					CoreFunctionWrapper.ShowDeviceSettings(IntPtr.Zero, printerName, cFile, null, propertyBag);
					return;
				}

				if (args.Any(arg => arg.ToLowerInvariant() == "/updchecknow"))
				{
					var printerName = args.SkipWhile(arg => arg.ToLowerInvariant() != "/updchecknow").Skip(1).FirstOrDefault();
					var propertyBag = CreateQueuePropertyBagProxy(printerName);
					var cFile = PrinterExtension.GetConfiguration();
					CoreFunctionWrapper.UPDCheckNowAndApply(printerName, cFile, null, propertyBag);
					return;
				}


				// default operation: show driver dialog

				var ids = FindDriverIds(args);

				var manager = new PrinterExtension();
				manager.EnableEvents(ids);
				// The event handler stores EventArgs before signalling, so after a successful wait
				// EventArgs is set and its WindowParent becomes the dialog owner.
				if (!manager.WaitForEvent(TimeSpan.FromSeconds(5)))
				{
					throw new Exception("Timed out while waiting for event from PrinterExtensionManager");
				}
				Trace.WriteLine("Event received");
				manager.ShowFUI(manager.EventArgs.WindowParent);
				Trace.WriteLine("After ShowFUI");
			}
			catch (Exception ex)
			{
				ShowMessageBox(ex.Message);
				Trace.WriteLine(ex);
				Console.WriteLine(ex);
			}
		}

		private static void ShowMessageBox(string text)
		{
			MessageBox.Show(text, Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location));
		}

		/// <summary>
		/// Finds driver IDs either from manifest files in the directory or from the command line args
		/// </summary>
		static Guid[] FindDriverIds(string[] args)
		{
			const string prefix = "/driverid";
			var arg = args.FirstOrDefault(x => x.ToLowerInvariant().StartsWith(prefix));
			if (arg != null)
			{
				// Math.Min keeps Substring in range when the argument is exactly "/driverid"; the
				// empty remainder then fails to parse and throws.
				Guid id;
				// Length + 1 skips "/driverid" and one separator, so "/DriverId={guid}" yields
				// "{guid}".
				if (!Guid.TryParse(arg.Substring(Math.Min(prefix.Length + 1, arg.Length)), out id))
				{
					throw new Exception(string.Format("DriverId command line parameter should be passed in the form /DriverId={{guid}} (currently '{0}')", arg));
				}
				return new Guid[] { id };
			}

			
			var currentDir = AppHelper.MapPath(".");
			
			// Every manifest must hold a "PrinterDriverID=guid" line with exactly one '='; one
			// manifest without it aborts the whole lookup with an exception.
			var iniFiles = Directory.GetFiles(currentDir, "*-manifest.ini");
			if (iniFiles.Length > 0)
			{
				var manifestIds = iniFiles.Select(manifestFile =>
				{
					var lineWithId = File.ReadLines(manifestFile)
						.Select(line => line.Trim())
						.FirstOrDefault(line => line.StartsWith("PrinterDriverID"));
					if (lineWithId != null)
					{
						var split = lineWithId.Split('=');
						Guid id;
						if (split.Length == 2 && Guid.TryParse(split[1].Trim(), out id))
						{
							return id;
						}
					}
					throw new Exception("Cannot find PrinterDriverID in the manifest file: " + manifestFile);
				}).ToArray();
				return manifestIds;
			}

			// An empty array makes EnableEvents fall back to its built-in default driver IDs.
			return new Guid[] {};
		}



		static PrinterExtensionLib.IPrinterPropertyBag CreateQueuePropertyBagProxy(string printerName)
		{
			// A failure to build the proxy is only traced, so the native call then receives a null
			// queue property bag.
			try
			{
				return new QueuePropertyBagMIProxy(printerName);
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return null;
		}

	}
}
