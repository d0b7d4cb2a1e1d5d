using System;
using System.Runtime.InteropServices;

namespace OmniPageCSDK.RecPDF
{
	/// <summary>
	/// A NUL-terminated UTF-8 copy of a string in unmanaged memory, freed on Dispose; a null
	/// string gives IntPtr.Zero.
	/// </summary>
	sealed class UTF8String : IDisposable
	{
		public IntPtr Ptr { get; private set; }

		public UTF8String(string s)
		{
			Ptr = Marshal.StringToCoTaskMemUTF8(s);
		}

		public void Dispose()
		{
			Marshal.FreeCoTaskMem(Ptr);
			Ptr = IntPtr.Zero;
		}
	}
}
