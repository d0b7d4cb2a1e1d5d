using System;

namespace OmniPageCSDK.ArgTypes
{
	/// <summary>
	/// Return codes of the engine; codes with the top bit set are errors, the rest success or warnings.
	/// </summary>
	enum RECERR : uint
	{
		REC_OK = 0,
		PDF_ALREADY_STARTED_WARN = 0x0001_0001,
		PDF_NOT_STARTED_ERR = 0x8001_0001,
		PDF_FILE_ERR = 0x8001_0002,
		PDF_PASSWORD_ERR = 0x8001_0003,
		PDF_INVALID_PARAMETER_ERR = 0x8001_0004,
		PDF_NO_MORE_FILES_ERR = 0x8001_0005,
		PDF_NOTHING_TO_UNDO_ERR = 0x8001_0006,
	}

	enum Encryption
	{
		None,
		RC4_40,
		RC4_128,
		AES_128,
		AES_256,
	}

	[Flags]
	enum Restrictions
	{
		None = 0,
		Printing = 1,
		Changing = 2,
		Copying = 4,
		Annotating = 8,
	}

	enum Rotation
	{
		None,
		Rotate90,
		Rotate180,
		Rotate270,
	}
}
