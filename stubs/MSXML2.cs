// Stand-in for MSXML2's IXMLDOMDocument2 (msxml6 on Windows): the interface alone, with xml.
using System.Runtime.InteropServices;

namespace MSXML2
{
	[ComImport, Guid("2933BF95-7B36-11D2-B20E-00C04F983E60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IXMLDOMDocument2
	{
		string xml { get; }
	}
}
