/*
 * Exception that carries an engine return code and names it, in hex, in its message.
 */
using OmniPageCSDK.ArgTypes;
using System;

namespace OmniPageCSDK.RecPDF
{
	class RecAPIError : Exception
	{
		public RECERR Code { get; }

		public RecAPIError(RECERR rc) : base($"The PDF engine returned {rc} (0x{(uint)rc:X8})")
		{
			Code = rc;
		}
	}
}
