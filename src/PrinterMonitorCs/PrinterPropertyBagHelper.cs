using System;
using System.Runtime.InteropServices;
using PrinterExtensionLib;

namespace PrinterMonitorCs
{
	public static class PrinterPropertyBagHelper
	{
		/// <summary>
		/// Returns the bytes of the named entry of the property bag, or null if the bag has no such entry
		/// </summary>
		public static byte[] GetBytes(IPrinterPropertyBag propertyBag, string name)
		{
			// GetBytes writes the address of a buffer that it allocated into ppValue; the caller frees it.
			var ppValue = Marshal.AllocCoTaskMem(IntPtr.Size);
			try
			{
				uint count;
				propertyBag.GetBytes(name, out count, ppValue);
				var buffer = Marshal.ReadIntPtr(ppValue);
				var data = new byte[count];
				Marshal.Copy(buffer, data, 0, data.Length);
				Marshal.FreeCoTaskMem(buffer);
				return data;
			}
			catch (COMException)
			{
				return null;
			}
			finally
			{
				Marshal.FreeCoTaskMem(ppValue);
			}
		}
	}
}
