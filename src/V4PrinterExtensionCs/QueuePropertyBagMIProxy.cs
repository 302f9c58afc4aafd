using System;
using System.Runtime.InteropServices;
using Microsoft.Management.Infrastructure;
using PrinterExtensionLib;

namespace V4PrinterExtensionCs
{
	/// <summary>
	/// Property bag of a print queue, reached through the print management classes of Management Infrastructure
	/// </summary>
	class QueuePropertyBagMIProxy : IPrinterPropertyBag
	{
		private const string Namespace = "root/StandardCimv2";
		private readonly CimSession session;
		private readonly string printerName;

		/// <summary>
		/// Throws if the print queue cannot be reached
		/// </summary>
		public QueuePropertyBagMIProxy(string printerName)
		{
			this.printerName = printerName;
			session = CimSession.Create(null);
			session.GetInstance(Namespace, CreateKey("MSFT_Printer", "Name", printerName));
		}

		public void GetBytes(string bstrName, out uint pcbValue, IntPtr ppValue)
		{
			byte[] data;
			try
			{
				var key = CreateKey("MSFT_PrinterProperty", "PrinterName", printerName);
				key.CimInstanceProperties.Add(CimProperty.Create("PropertyName", bstrName, CimFlags.Key));
				data = (byte[])session.GetInstance(Namespace, key).CimInstanceProperties["Value"].Value;
			}
			catch (CimException ex)
			{
				// A bag reports a missing entry as a failed HRESULT.
				throw new COMException(ex.Message);
			}
			var buffer = Marshal.AllocCoTaskMem(data.Length);
			Marshal.Copy(data, 0, buffer, data.Length);
			Marshal.WriteIntPtr(ppValue, buffer);
			pcbValue = (uint)data.Length;
		}

		private static CimInstance CreateKey(string className, string keyName, string keyValue)
		{
			var instance = new CimInstance(className, Namespace);
			instance.CimInstanceProperties.Add(CimProperty.Create(keyName, keyValue, CimFlags.Key));
			return instance;
		}
	}
}
