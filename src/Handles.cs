using System;
using System.Runtime.InteropServices;

namespace OmniPageCSDK.RecPDF
{
	/// <summary>
	/// An engine handle, invalid when zero; each subclass hands the raw pointer to the engine call
	/// that frees it.
	/// </summary>
	abstract class RecHandle : SafeHandle
	{
		protected RecHandle() : base(IntPtr.Zero, true) { }
		public override bool IsInvalid => handle == IntPtr.Zero;
	}

	class DocumentHandle : RecHandle
	{
		protected override bool ReleaseHandle() => !ErrorCheck.IsRecAPIError(PInvoke.rPdfClose(handle));
	}

	class OperationHandle : RecHandle
	{
		protected override bool ReleaseHandle() => !ErrorCheck.IsRecAPIError(PInvoke.rPdfOpCancel(handle));
	}

	class FileEnumeratorHandle : RecHandle
	{
		protected override bool ReleaseHandle() => !ErrorCheck.IsRecAPIError(PInvoke.rPdfOpCloseFileEnumeration(handle));
	}
}
