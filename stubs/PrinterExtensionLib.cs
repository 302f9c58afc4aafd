// Stand-in for PrinterExtensionLib, the interop of the Windows print system's printer-extension COM types.
// It keeps its state in the folder named by PRINT_STANDIN_DIR (default: print-standin in the temp folder):
//   registrations.txt      a line a registration: driver id, reason id, extension id, program path
//   queues/<queue name>/   the queue's property bag, a file an entry
//   requests/<driver id>/  a pending print-preferences request: queue (the queue's name), application,
//                          printticket.xml, driver/ and user/ (property bags, a file an entry);
//                          Complete and Cancel write its outcome to result
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MSXML2;

namespace PrinterExtensionLib
{
	/// <summary>
	/// The stub interface has GetBytes only; the real IPrinterPropertyBag also has typed getters
	/// and setters (bool, Int32, string, bytes) and read and write streams.
	/// </summary>
	[ComImport, Guid("2A8BE4FC-A240-4A96-B0F7-15B8B16AC102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPrinterPropertyBag
	{
		void GetBytes([MarshalAs(UnmanagedType.BStr)] string bstrName, out uint pcbValue, IntPtr ppValue);
	}

	public interface IPrinterQueue
	{
		string Name { get; }
		IntPtr Handle { get; }
		IPrinterPropertyBag GetProperties();
	}

	public interface IPrintSchemaTicket
	{
		object XmlNode { get; }
	}

	public interface IPrinterExtensionRequest
	{
		void Complete();
		void Cancel(int hr, string logMessage);
	}

	public interface IPrinterExtensionEventArgs
	{
		IPrinterQueue PrinterQueue { get; }
		IPrintSchemaTicket PrintSchemaTicket { get; }
		IPrinterPropertyBag DriverProperties { get; }
		IPrinterPropertyBag UserProperties { get; }
		IPrinterExtensionRequest Request { get; }
		Guid ReasonId { get; }
		Guid DetailedReasonId { get; }
		string SourceApplication { get; }
		string BidiNotification { get; }
		IntPtr WindowParent { get; }
	}

	public class PrinterExtensionManager
	{
		private static readonly string RegistrationsFile = Path.Combine(StandInState.Dir, "registrations.txt");

		public event Action<IPrinterExtensionEventArgs> OnDriverEvent;

		public void Register(Guid printerDriverId, Guid reasonId, Guid printerExtensionId, string path)
		{
			Directory.CreateDirectory(StandInState.Dir);
			File.AppendAllLines(RegistrationsFile, new[] { string.Join(" ", printerDriverId, reasonId, printerExtensionId, path) });
		}

		public void Unregister(Guid printerDriverId, Guid reasonId, Guid printerExtensionId)
		{
			var prefix = string.Join(" ", printerDriverId, reasonId, printerExtensionId) + " ";
			if (File.Exists(RegistrationsFile))
			{
				File.WriteAllLines(RegistrationsFile, File.ReadAllLines(RegistrationsFile).Where(line => !line.StartsWith(prefix)).ToArray());
			}
		}

		/// <summary>
		/// Delivers the pending request for the driver, if there is one, on another thread
		/// </summary>
		public void EnableEvents(Guid printerDriverId)
		{
			var dir = Path.Combine(StandInState.Dir, "requests", printerDriverId.ToString());
			if (Directory.Exists(dir) && !File.Exists(Path.Combine(dir, "result")))
			{
				var args = new PrinterExtensionEventArgs(dir);
				new Thread(() => OnDriverEvent(args)).Start();
			}
		}
	}

	static class StandInState
	{
		public static readonly string Dir = Environment.GetEnvironmentVariable("PRINT_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "print-standin");

		public static string QueueDir(string queueName)
		{
			return Path.Combine(Dir, "queues", queueName);
		}
	}

	class PrinterExtensionEventArgs : IPrinterExtensionEventArgs, IPrintSchemaTicket, IPrinterExtensionRequest
	{
		private readonly string dir;

		public PrinterExtensionEventArgs(string dir)
		{
			this.dir = dir;
			PrinterQueue = new PrinterQueue(ReadText("queue"));
			SourceApplication = ReadText("application");
			XmlNode = new PrintTicketDocument(ReadText("printticket.xml"));
			DriverProperties = new FilePropertyBag(Path.Combine(dir, "driver"));
			UserProperties = new FilePropertyBag(Path.Combine(dir, "user"));
		}

		public IPrinterQueue PrinterQueue { get; private set; }
		public string SourceApplication { get; private set; }
		public object XmlNode { get; private set; }
		public IPrinterPropertyBag DriverProperties { get; private set; }
		public IPrinterPropertyBag UserProperties { get; private set; }
		public IPrintSchemaTicket PrintSchemaTicket { get { return this; } }
		public IPrinterExtensionRequest Request { get { return this; } }
		/// <summary>
		/// The stub reports one fixed reason for every event and repeats it as the detailed reason,
		/// while the real event arguments carry the reason the print system raised.
		/// </summary>
		public Guid ReasonId { get { return new Guid("EC8F261F-267C-469F-B5D6-3933023C29CC"); } }
		public Guid DetailedReasonId { get { return ReasonId; } }
		public string BidiNotification { get { return null; } }
		/// <summary>
		/// No parent window is given here; for a print-preferences event the real arguments give
		/// the window of the application that asked.
		/// </summary>
		public IntPtr WindowParent { get { return IntPtr.Zero; } }

		public void Complete()
		{
			Finish("Complete");
		}

		public void Cancel(int hr, string logMessage)
		{
			Finish(string.Format("Cancel {0} {1}", hr, logMessage));
		}

		private void Finish(string result)
		{
			File.WriteAllText(Path.Combine(dir, "result"), result);
			Console.WriteLine("Request: " + result);
		}

		private string ReadText(string name)
		{
			var path = Path.Combine(dir, name);
			return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
		}
	}

	class PrinterQueue : IPrinterQueue
	{
		public PrinterQueue(string name)
		{
			Name = name;
			// The handle is a GCHandle to this object, not a printer handle as the real queue
			// gives.
			Handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
		}

		public string Name { get; private set; }
		public IntPtr Handle { get; private set; }

		public IPrinterPropertyBag GetProperties()
		{
			return new FilePropertyBag(StandInState.QueueDir(Name));
		}
	}

	class PrintTicketDocument : IXMLDOMDocument2
	{
		public PrintTicketDocument(string xml)
		{
			this.xml = xml;
		}

		public string xml { get; private set; }
	}

	class FilePropertyBag : IPrinterPropertyBag
	{
		private readonly string dir;

		public FilePropertyBag(string dir)
		{
			this.dir = dir;
		}

		public void GetBytes(string bstrName, out uint pcbValue, IntPtr ppValue)
		{
			var path = Path.Combine(dir, bstrName);
			if (!File.Exists(path))
			{
				throw new COMException("No entry " + bstrName, unchecked((int)0x80070490));
			}
			var data = File.ReadAllBytes(path);
			var buffer = Marshal.AllocCoTaskMem(data.Length);
			Marshal.Copy(data, 0, buffer, data.Length);
			Marshal.WriteIntPtr(ppValue, buffer);
			pcbValue = (uint)data.Length;
		}
	}
}
