/*
 * Declares the native PDF entry points and adds thin managed wrappers that fill in array counts,
 * convert strings, or pass null pointers for outputs the caller does not want. Handles flow
 * between calls through out parameters. rPdfOpen and rPdfOptOpen yield a DocumentHandle, and
 * rPdfOpStart, rPdfOpStartEx and rPdfGetOp yield an OperationHandle. Both are then passed to the
 * page-editing, file-enumeration and execute calls. Every call returns its RECERR unchanged, so
 * callers must check it themselves, for example through ErrorCheck.RecAPI.
 */
using OmniPageCSDK.ArgTypes;
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace OmniPageCSDK.RecPDF
{
	class PInvoke
	{
		/// <summary>
		/// Library names carry no extension, so DllImport resolves the platform-specific file name
		/// when the first call binds.
		/// </summary>
		const string KERNELAPIDLL = "kernelapi";
		const string RECPDFIDLL = "recpdf";

		/// <summary>
		/// This is the only import from the kernel library. It is internal, while the PDF imports
		/// are public or private.
		/// </summary>
		[DllImport(KERNELAPIDLL, EntryPoint = "kRecFree", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal static extern RECERR _kRecFree(IntPtr pArray);

		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfInit();
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfQuit();
		/// <summary>
		/// The W entry points are bound with CharSet.Unicode, so string arguments reach native code
		/// as UTF-16.
		/// </summary>
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOpenW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpen(string fileName, string password, out DocumentHandle handle);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfCompactW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfCompact(string sourceFileName, string destinationFileName);
		/// <summary>
		/// This import takes raw pointers instead of strings, so it is private and reached only
		/// through the UTF8String wrapper further down.
		/// </summary>
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfUndoLastUpdate", CallingConvention = CallingConvention.StdCall)]
		private static extern RECERR rPdfUndoLastUpdate_(IntPtr fileName, IntPtr password);
		/// <summary>
		/// The close, enumeration-close and cancel imports take a bare IntPtr instead of a handle
		/// wrapper. The reliability contract declares they will not corrupt state, which allows
		/// them inside constrained execution regions. SuppressUnmanagedCodeSecurity skips the
		/// per-call security stack walk.
		/// </summary>
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		[SuppressUnmanagedCodeSecurity]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public static extern RECERR rPdfClose(IntPtr handle);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfGetOp(DocumentHandle handle, out OperationHandle ophandle);
		/// <summary>
		/// The bool is marshalled as a single byte (I1) rather than the default four-byte Win32
		/// BOOL, so the native side must write exactly one byte.
		/// </summary>
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfFileHasText(DocumentHandle handle, UIntPtr position, [MarshalAs(UnmanagedType.I1)] out bool hasText);
		/// <summary>
		/// Page counts and page positions use UIntPtr so that they match a pointer-sized native
		/// integer on both 32-bit and 64-bit processes.
		/// </summary>
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfGetPageCount(DocumentHandle handle, out UIntPtr pageCount);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpStart(out OperationHandle ophandle);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpStartEx(int sid, out OperationHandle ophandle);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpAddFile(OperationHandle operation, DocumentHandle docHandle);
		/// <summary>
		/// A single call returns the first document, the total file count and an enumerator. That
		/// enumerator feeds rPdfOpGetNextFile and is finally released with
		/// rPdfOpCloseFileEnumeration.
		/// </summary>
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpGetFirstFile(OperationHandle ophandle, out DocumentHandle handle, out UIntPtr numfiles, out FileEnumeratorHandle enumerator);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpGetNextFile(FileEnumeratorHandle enumerator, out DocumentHandle handle);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		[SuppressUnmanagedCodeSecurity]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public static extern RECERR rPdfOpCloseFileEnumeration(IntPtr enumerator);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpRotatePage(OperationHandle operation, DocumentHandle handle, UIntPtr position, Rotation rotation);
		/// <summary>
		/// The array-taking page imports are private because they need an explicit element count.
		/// The public wrappers below derive that count from the array length, so a caller cannot
		/// pass a mismatched pair.
		/// </summary>
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOpDeletePages", CallingConvention = CallingConvention.StdCall)]
		private static extern RECERR rPdfOpDeletePages_(OperationHandle operation, DocumentHandle handle, [In] UIntPtr[] pageIndexArray, UIntPtr numPages);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOpCopyPages", CallingConvention = CallingConvention.StdCall)]
		private static extern RECERR rPdfOpCopyPages_(OperationHandle ophandle, DocumentHandle handle, UIntPtr destposition, DocumentHandle srchandle, [In] UIntPtr[] otherPositions, UIntPtr pages);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOpInsertHPAGEs", CallingConvention = CallingConvention.StdCall)]
		private static extern RECERR rPdfOpInsertHPAGEs_(OperationHandle ophandle, DocumentHandle handle, UIntPtr destposition, [In] IntPtr[] srcpages, UIntPtr pagecount, [MarshalAs(UnmanagedType.I1)] bool imageOnly);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOpMergeTextToPages", CallingConvention = CallingConvention.StdCall)]
		private static extern RECERR rPdfOpMergeTextToPages_(OperationHandle ophandle, DocumentHandle handle, UIntPtr destposition, [In] IntPtr[] srcpages, UIntPtr srcpagecount);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOpMovePages", CallingConvention = CallingConvention.StdCall)]
		private static extern RECERR rPdfOpMovePages_(OperationHandle ophandle, DocumentHandle handle, UIntPtr destposition, [In] UIntPtr[] otherPositions, UIntPtr pages);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		[SuppressUnmanagedCodeSecurity]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public static extern RECERR rPdfOpCancel(IntPtr ophandle);
		[DllImport(RECPDFIDLL, CallingConvention = CallingConvention.StdCall)]
		public static extern RECERR rPdfOpExecute(OperationHandle ophandle);
		/// <summary>
		/// Seven imports bind the same native function. In each one, a different group of outputs
		/// is declared as IntPtr instead of out. This lets a wrapper pass IntPtr.Zero, a null
		/// pointer, for outputs it does not want.
		/// </summary>
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPDFSecurityInfoW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPDFSecurityInfo_(string fileName, out Encryption encryption, out UIntPtr keySize, out Restrictions restrictions, [MarshalAs(UnmanagedType.I1)] out bool hasMasterPassword, [MarshalAs(UnmanagedType.I1)] out bool hasUserPassword);
		/// <summary>
		/// Encryption and key size are always paired. In every variant both are either out
		/// parameters or both are IntPtr.
		/// </summary>
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPDFSecurityInfoW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPDFSecurityInfo_(string fileName, IntPtr encryption, IntPtr keySize, out Restrictions restrictions, [MarshalAs(UnmanagedType.I1)] out bool hasMasterPassword, [MarshalAs(UnmanagedType.I1)] out bool hasUserPassword);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPDFSecurityInfoW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPDFSecurityInfo_(string fileName, out Encryption encryption, out UIntPtr keySize, IntPtr restrictions, [MarshalAs(UnmanagedType.I1)] out bool hasMasterPassword, [MarshalAs(UnmanagedType.I1)] out bool hasUserPassword);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPDFSecurityInfoW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPDFSecurityInfo_(string fileName, IntPtr encryption, IntPtr keySize, IntPtr restrictions, [MarshalAs(UnmanagedType.I1)] out bool hasMasterPassword, [MarshalAs(UnmanagedType.I1)] out bool hasUserPassword);
		/// <summary>
		/// The two password flags are likewise paired, so each variant requests both or neither.
		/// </summary>
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPDFSecurityInfoW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPDFSecurityInfo_(string fileName, out Encryption encryption, out UIntPtr keySize, out Restrictions restrictions, IntPtr hasMasterPassword, IntPtr hasUserPassword);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPDFSecurityInfoW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPDFSecurityInfo_(string fileName, out Encryption encryption, out UIntPtr keySize, IntPtr restrictions, IntPtr hasMasterPassword, IntPtr hasUserPassword);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPDFSecurityInfoW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPDFSecurityInfo_(string fileName, IntPtr encryption, IntPtr keySize, out Restrictions restrictions, IntPtr hasMasterPassword, IntPtr hasUserPassword);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfGetPathW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern RECERR rPdfGetPath_(DocumentHandle handle, StringBuilder buffer, UIntPtr bufferSize);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOptOpenW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		public static extern RECERR rPdfOptOpen(string Path, string Password, out DocumentHandle Handle);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOptAddCommandStrW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		public static extern RECERR rPdfOptAddCommandStr(DocumentHandle Handle, string Command);
		[DllImport(RECPDFIDLL, EntryPoint = "rPdfOptimizeW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		public static extern RECERR rPdfOptimize(DocumentHandle Handle, string OptFileName);

		/// <summary>
		/// The file name and password are converted to UTF8String and passed as pointers, since
		/// this entry point has no W variant bound here.
		/// </summary>
		public static RECERR rPdfUndoLastUpdate(string fileName, string password)
		{
			// The stacked using blocks keep both wrappers alive for the whole native call and
			// dispose them as soon as it returns, even if it throws.
			using (var fn = new UTF8String(fileName))
			using (var pw = new UTF8String(password))
			{
				return rPdfUndoLastUpdate_(fn.Ptr, pw.Ptr);
			}
		}

		/// <summary>
		/// The count is taken from pageIndexArray.Length. A null array therefore throws
		/// NullReferenceException before any native call, while an empty array sends a count of
		/// zero. For example, new UIntPtr[] { 0, 2 } sends count 2.
		/// </summary>
		public static RECERR rPdfOpDeletePages(OperationHandle operation, DocumentHandle handle, UIntPtr[] pageIndexArray)
		{
			return rPdfOpDeletePages_(operation, handle, pageIndexArray, new UIntPtr((ulong)pageIndexArray.Length));
		}
		/// <summary>
		/// Positions in otherPositions refer to the document behind otherHandle. They are copied
		/// into the document behind handle at position, and the count is again the array length.
		/// </summary>
		public static RECERR rPdfOpCopyPages(OperationHandle ophandle, DocumentHandle handle, UIntPtr position, DocumentHandle otherHandle, UIntPtr[] otherPositions)
		{
			return rPdfOpCopyPages_(ophandle, handle, position, otherHandle, otherPositions, new UIntPtr((ulong)otherPositions.Length));
		}
		/// <summary>
		/// The srcpages entries are passed as raw pointers, and imageOnly is marshalled as a
		/// one-byte bool. The count goes through a uint conversion here, whereas the UIntPtr[]
		/// wrappers use ulong.
		/// </summary>
		public static RECERR rPdfOpInsertHPAGEs(OperationHandle ophandle, DocumentHandle handle, UIntPtr position, IntPtr[] srcpages, bool imageOnly)
		{
			return rPdfOpInsertHPAGEs_(ophandle, handle, position, srcpages, new UIntPtr((uint)srcpages.Length), imageOnly);
		}
		/// <summary>
		/// The source pages are passed as raw pointers with their count taken from the array
		/// length. The operation handle, destination document and position go through unchanged.
		/// </summary>
		public static RECERR rPdfOpMergeTextToPages(OperationHandle ophandle, DocumentHandle handle, UIntPtr destposition, IntPtr[] srcpages)
		{
			return rPdfOpMergeTextToPages_(ophandle, handle, destposition, srcpages, new UIntPtr((uint)srcpages.Length));
		}
		/// <summary>
		/// The positions listed in otherPositions are moved within the same document to position.
		/// The count is the array length, as in the copy wrapper.
		/// </summary>
		public static RECERR rPdfOpMovePages(OperationHandle ophandle, DocumentHandle handle, UIntPtr position, UIntPtr[] otherPositions)
		{
			return rPdfOpMovePages_(ophandle, handle, position, otherPositions, new UIntPtr((ulong)otherPositions.Length));
		}
		/// <summary>
		/// This overload requests all five outputs and maps directly onto the fully out-typed
		/// import.
		/// </summary>
		public static RECERR rPdfGetPDFSecurityInformation(string fileName, out Encryption encryption, out UIntPtr keySize, out Restrictions restrictions, out bool hasMasterPassword, out bool hasUserPassword)
		{
			return rPdfGetPDFSecurityInfo_(fileName, out encryption, out keySize, out restrictions, out hasMasterPassword, out hasUserPassword);
		}
		/// <summary>
		/// This overload omits the password flags by passing IntPtr.Zero for both. The native call
		/// therefore receives null for those two outputs.
		/// </summary>
		public static RECERR rPdfGetPDFSecurityInformation(string fileName, out Encryption encryption, out UIntPtr keySize, out Restrictions restrictions)
		{
			return rPdfGetPDFSecurityInfo_(fileName, out encryption, out keySize, out restrictions, IntPtr.Zero, IntPtr.Zero);
		}
		/// <summary>
		/// This overload omits only restrictions, passing a null pointer in its slot and out
		/// parameters for the rest.
		/// </summary>
		public static RECERR rPdfGetPDFSecurityInformation(string fileName, out Encryption encryption, out UIntPtr keySize, out bool hasMasterPassword, out bool hasUserPassword)
		{
			return rPdfGetPDFSecurityInfo_(fileName, out encryption, out keySize, IntPtr.Zero, out hasMasterPassword, out hasUserPassword);
		}
		/// <summary>
		/// This overload returns just encryption and key size, with restrictions and both password
		/// flags passed as null pointers.
		/// </summary>
		public static RECERR rPdfGetPDFSecurityInformation(string fileName, out Encryption encryption, out UIntPtr keySize)
		{
			return rPdfGetPDFSecurityInfo_(fileName, out encryption, out keySize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		}
		/// <summary>
		/// This overload drops encryption and key size together and matches the import whose first
		/// two outputs are IntPtr.
		/// </summary>
		public static RECERR rPdfGetPDFSecurityInformation(string fileName, out Restrictions restrictions, out bool hasMasterPassword, out bool hasUserPassword)
		{
			return rPdfGetPDFSecurityInfo_(fileName, IntPtr.Zero, IntPtr.Zero, out restrictions, out hasMasterPassword, out hasUserPassword);
		}
		/// <summary>
		/// This overload returns only restrictions, so the other four output slots are null
		/// pointers.
		/// </summary>
		public static RECERR rPdfGetPDFSecurityInformation(string fileName, out Restrictions restrictions)
		{
			return rPdfGetPDFSecurityInfo_(fileName, IntPtr.Zero, IntPtr.Zero, out restrictions, IntPtr.Zero, IntPtr.Zero);
		}
		/// <summary>
		/// This overload returns only the password flags, so encryption, key size and restrictions
		/// are passed as null pointers.
		/// </summary>
		public static RECERR rPdfGetPDFSecurityInformation(string fileName, out bool hasMasterPassword, out bool hasUserPassword)
		{
			return rPdfGetPDFSecurityInfo_(fileName, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out hasMasterPassword, out hasUserPassword);
		}
		public static RECERR rPdfGetPath(DocumentHandle handle, out string path)
		{
			// The buffer is preallocated to 65536 characters, because the native side writes into
			// it in place and cannot grow it.
			var sb = new StringBuilder(65536);
			// The buffer size passed in is the StringBuilder capacity in UTF-16 characters,
			// matching the Unicode marshalling of the buffer.
			var rc = rPdfGetPath_(handle, sb, new UIntPtr((uint)sb.Capacity));
			// The path is read back whatever the return code, so on failure it holds whatever the
			// buffer contains. Callers should check rc before using it.
			path = sb.ToString();
			return rc;
		}
	}
}
