namespace FUIConfigurationUI
{
	/// <summary>
	/// HRESULT returned by the native functions of V4PrinterDesktopUINative.dll
	/// </summary>
	public enum ResultCode : int
	{
		S_OK = 0,
	}
}
