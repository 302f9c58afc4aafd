using System;

namespace PrinterMonitorCs
{
	public static class SafeExtensions
	{
		/// <summary>
		/// Returns the result of func, or the default value if func throws
		/// </summary>
		public static TResult Safely<T, TResult>(this T source, Func<T, TResult> func)
		{
			try
			{
				return func(source);
			}
			catch (Exception)
			{
				return default(TResult);
			}
		}
	}
}
