using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PrinterExtensionLib;
using PrinterMonitorCs;
using Xunit;

namespace V4PrinterExtensionCs.Tests
{
	/// <summary>
	/// Runs the built program under Mono from a copy of its folder, with its own PRINT_STANDIN_DIR.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		private const string DefaultDriverId = "9f1547e5-4b0f-411b-b572-36a190d33ad8";
		private readonly string root = Path.Combine(Path.GetTempPath(), "V4PrinterExtensionCs.Tests-" + Guid.NewGuid().ToString("N"));
		private readonly string app;
		private readonly string standIn;

		public ProgramTests()
		{
			// The program finds its files beside its own executable, so tests drop itdrvc.xml and
			// manifests here without touching the build folder.
			app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
			standIn = Path.Combine(root, "standin");
			var built = AppDomain.CurrentDomain.BaseDirectory;
			// The exe, the stub assembly and the two native libraries that Mono loads in place of
			// the Windows DLLs.
			foreach (var file in new[] { "V4PrinterExtensionCs.exe", "Stubs.dll", "libkernel32.so", "libV4PrinterDesktopUINative.so" })
			{
				File.Copy(Path.Combine(built, file), Path.Combine(app, file));
			}
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Runs the program in its folder and returns what it printed. A message box it shows is closed with Return.
		/// </summary>
		private string Run(params string[] args)
		{
			// Arguments are joined with spaces and not quoted, so an argument with a space would
			// reach the program split.
			var start = new ProcessStartInfo("mono", "V4PrinterExtensionCs.exe " + string.Join(" ", args))
			{
				WorkingDirectory = app,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			// The stub reads the variable once, into a static field, so it must be in the child's
			// environment at start.
			start.EnvironmentVariables["PRINT_STANDIN_DIR"] = standIn;
			using (var process = Process.Start(start))
			{
				// Reading asynchronously before waiting keeps the child from blocking on a full
				// output pipe.
				var output = process.StandardOutput.ReadToEndAsync();
				// Polls every 500 ms and sends Return to a window titled exactly
				// V4PrinterExtensionCs.exe each time the program is still running; tries 0 to 59
				// pass, so about 30 seconds in, the assertion fails.
				for (var tries = 0; !process.WaitForExit(500); tries++)
				{
					Assert.True(tries < 60, "The program did not end");
					Process.Start("xdotool", "search --name ^V4PrinterExtensionCs.exe$ key Return").WaitForExit();
				}
				return output.Result;
			}
		}

		private string NewRequest(string driverId)
		{
			var request = Path.Combine(standIn, "requests", driverId);
			Directory.CreateDirectory(Path.Combine(request, "driver"));
			File.WriteAllText(Path.Combine(request, "queue"), "Q1");
			File.WriteAllText(Path.Combine(request, "printticket.xml"), "<PrintTicket/>");
			return request;
		}

		[Fact]
		public void RegisterAddsOneRegistrationPerReasonAndUnregisterRemovesThem()
		{
			Assert.Contains("Successfully registered for driver " + DefaultDriverId, Run("/register"));
			var registrations = Path.Combine(standIn, "registrations.txt");
			var lines = File.ReadAllLines(registrations);
			// With no driver id given, the default id is used, and there is one line for each of
			// two reasons.
			Assert.Equal(2, lines.Distinct().Count());
			Assert.All(lines, line => Assert.StartsWith(DefaultDriverId + " ", line));
			Assert.All(lines, line => Assert.EndsWith(" " + Path.Combine(app, "V4PrinterExtensionCs.exe"), line));
			Run("/unregister");
			// Unregister removes the lines by prefix but leaves the file, now empty.
			Assert.Empty(File.ReadAllLines(registrations));
		}

		[Fact]
		public void DemoShowsPrintingPreferencesWithTheInstalledCXml()
		{
			File.WriteAllText(Path.Combine(app, "itdrvc.xml"), "<c/>");
			var output = Run("/demo");
			Assert.Contains("ShowPrintingPreferences: printer=(none) cxml=" + Path.Combine(app, "itdrvc.xml") + " ", output);
			Assert.Contains("ticket=no driver=no queue=no user=no cxml read", output);
		}

		[Fact]
		public void GenCapsWritesTheIndentedCapabilitiesBesideTheCXmlAndFailsOnAMissingFile()
		{
			File.WriteAllText(Path.Combine(app, "x.xml"), "<a><b>1</b></a>");
			Run("/gencaps", "x.xml");
			// Output goes beside the input as x.pc.xml, indented by two spaces; carriage returns
			// are dropped so line endings don't matter.
			Assert.Equal("<a>\n  <b>1</b>\n</a>", File.ReadAllText(Path.Combine(app, "x.pc.xml")).Replace("\r", ""));
			Assert.Contains("Failed to generate PrintCapabilities from C.XML: missing.xml", Run("/gencaps", "missing.xml"));
			Assert.False(File.Exists(Path.Combine(app, "missing.pc.xml")));
		}

		[Theory]
		[InlineData("/devicesettings", "ShowDeviceSettings")]
		[InlineData("/updchecknow", "UPDCheckNowAndApply")]
		public void PrinterFlagsHandOnTheQueueBagOnlyWhenTheQueueIsReached(string flag, string function)
		{
			// With no queues/Q1 folder, the proxy's constructor fails and no queue bag is passed;
			// after the folder is created it is.
			var output = Run(flag, "Q1");
			Assert.Contains(function + ": printer=Q1 ", output);
			Assert.Contains("queue=no", output);
			Directory.CreateDirectory(Path.Combine(standIn, "queues", "Q1"));
			Assert.Contains("queue=yes", Run(flag, "Q1"));
		}

		[Fact]
		public void QueueBagProxyReadsTheEntriesOfTheQueue()
		{
			// The proxy runs in this process, not in a child, so the variable is set here.
			Environment.SetEnvironmentVariable("PRINT_STANDIN_DIR", standIn);
			var queue = Directory.CreateDirectory(Path.Combine(standIn, "queues", "Q1")).FullName;
			File.WriteAllBytes(Path.Combine(queue, "entry"), new byte[] { 1, 2 });
			// The proxy class is internal, so it is reached by reflection through the program's
			// assembly.
			var proxyType = typeof(PrinterExtension).Assembly.GetType("V4PrinterExtensionCs.QueuePropertyBagMIProxy");
			var bag = (IPrinterPropertyBag)Activator.CreateInstance(proxyType, "Q1");
			Assert.Equal(new byte[] { 1, 2 }, PrinterPropertyBagHelper.GetBytes(bag, "entry"));
			// A missing entry turns into a COMException, which the helper reports as null.
			Assert.Null(PrinterPropertyBagHelper.GetBytes(bag, "other"));
		}

		[Fact]
		public void DefaultLaunchCompletesARequestWithTheCXmlFromTheDriverBag()
		{
			var request = NewRequest(DefaultDriverId);
			// The program writes this entry to a temporary folder as itdrvc.xml, passes that path,
			// and deletes the folder afterwards; the asserts below check all three.
			File.WriteAllText(Path.Combine(request, "driver", "itdrvc_dui.xml"), "<c/>");
			var output = Run();
			Assert.Equal("Complete", File.ReadAllText(Path.Combine(request, "result")));
			var cXml = Regex.Match(output, "ShowPrintingPreferences: .*cxml=(\\S+) ").Groups[1].Value;
			Assert.Equal("itdrvc.xml", Path.GetFileName(cXml));
			Assert.NotEqual(app, Path.GetDirectoryName(cXml));
			Assert.False(File.Exists(cXml));
		}

		[Fact]
		public void DefaultLaunchCancelsWithoutACXmlAndTimesOutWithoutARequest()
		{
			var request = NewRequest(DefaultDriverId);
			// A random driver id has no pending request, so the program times out and the default
			// request is untouched.
			Assert.Contains("Timed out while waiting for event from PrinterExtensionManager", Run("/DriverId={" + Guid.NewGuid() + "}"));
			Assert.False(File.Exists(Path.Combine(request, "result")));
			Run();
			// This time the driver bag has no itdrvc_dui.xml, so the request is cancelled with
			// that code, in signed decimal.
			Assert.Equal("Cancel -2147024894 ShowPrintingPreferences did not return S_OK", File.ReadAllText(Path.Combine(request, "result")));
		}

		[Fact]
		public void DriverIdsComeFromTheCommandLineElseTheManifestsElseTheDefaults()
		{
			// With no command-line id or manifest, the second default id is also served.
			var secondDefault = NewRequest("691a4ae5-5ff4-4290-98c1-ef06b0998393");
			Run();
			Assert.True(File.Exists(Path.Combine(secondDefault, "result")));
			var fromManifest = Guid.NewGuid();
			var manifestRequest = NewRequest(fromManifest.ToString());
			File.WriteAllText(Path.Combine(app, "a-manifest.ini"), "[DriverConfig]\n PrinterDriverID = {" + fromManifest + "}\n");
			Run();
			Assert.True(File.Exists(Path.Combine(manifestRequest, "result")));
			var fromCommandLine = Guid.NewGuid();
			var commandLineRequest = NewRequest(fromCommandLine.ToString());
			Run("/DriverId={" + fromCommandLine + "}");
			Assert.True(File.Exists(Path.Combine(commandLineRequest, "result")));
			// A lowercase flag without a value is rejected with its text quoted.
			Assert.Contains("should be passed in the form /DriverId={guid} (currently '/driverid')", Run("/driverid"));
			// A second manifest with no section and a trailing '=' makes the run report that file
			// by path.
			File.WriteAllText(Path.Combine(app, "b-manifest.ini"), "PrinterDriverID = {" + fromManifest + "}=");
			Assert.Contains("Cannot find PrinterDriverID in the manifest file: " + Path.Combine(app, "b-manifest.ini"), Run());
		}
	}
}
