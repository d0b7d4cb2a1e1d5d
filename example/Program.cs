/*
 * Command-line demo that starts the PDF engine and opens the file named by the first argument,
 * using the second argument as an optional password. It prints whether each page has text, then
 * the file's encryption and restriction details. Once the engine has started, it is stopped on
 * both the success and the error exit.
 */
using OmniPageCSDK.ArgTypes;
using OmniPageCSDK.RecPDF;
using System;

if (args.Length == 0)
{
	Console.WriteLine("usage: dotnet run --project example -- file.pdf [password]");
	return 1;
}
ErrorCheck.RecAPI(PInvoke.rPdfInit());
try
{
	// A missing second argument passes null, which means no password.
	ErrorCheck.RecAPI(PInvoke.rPdfOpen(args[0], args.Length > 1 ? args[1] : null, out var doc));
	using (doc)
	{
		ErrorCheck.RecAPI(PInvoke.rPdfGetPageCount(doc, out var count));
		Console.WriteLine($"pages: {count}");
		// The page count comes back as a UIntPtr, so it is converted before it is compared with
		// the loop index.
		for (uint i = 0; i < count.ToUInt32(); i++)
		{
			ErrorCheck.RecAPI(PInvoke.rPdfFileHasText(doc, (UIntPtr)i, out var text));
			Console.WriteLine($"page {i + 1}: {(text ? "text" : "no text")}");
		}
	}
	ErrorCheck.RecAPI(PInvoke.rPdfGetPDFSecurityInformation(args[0], out Encryption encryption, out UIntPtr keySize, out Restrictions restrictions, out bool master, out bool user));
	Console.WriteLine($"encryption: {encryption}, key size: {keySize} bits, restrictions: {restrictions}, master password: {master}, user password: {user}");
	return 0;
}
catch (RecAPIError e)
{
	Console.Error.WriteLine(e.Message);
	return 1;
}
finally
{
	ErrorCheck.RecAPI(PInvoke.rPdfQuit());
}
