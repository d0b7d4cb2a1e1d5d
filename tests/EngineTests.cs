/*
 * xUnit tests that call the PDF engine through PInvoke on small PDFs written into a temporary
 * directory that each test instance owns. Every test shares one process-wide engine, so parallel
 * runs are turned off. Pdf builds a minimal uncompressed PDF by hand, and Encrypted runs the
 * external qpdf tool on one. Open, Text and Fails wrap engine calls so that each check reads as a
 * single line.
 */
using OmniPageCSDK.ArgTypes;
using OmniPageCSDK.RecPDF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The engine is process-wide: a test that stops it must not run beside the others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public partial class EngineTests : IDisposable
{
	readonly string dir = Directory.CreateTempSubdirectory().FullName;

	/// <summary>
	/// This runs before every test, and its return code is not checked, so the warning for an
	/// engine that is already running passes silently.
	/// </summary>
	public EngineTests() => PInvoke.rPdfInit();

	public void Dispose() => Directory.Delete(dir, true);

	/// <summary>
	/// Writes a PDF with one page per flag: a page shows text where its flag is set, a filled square elsewhere.
	/// </summary>
	string Pdf(string name, params bool[] text)
	{
		// Object numbers are list index plus one: object 1 is the catalog and object 2 is the page
		// tree, which is filled in once the page references are known.
		var objects = new List<string> { "<</Type/Catalog/Pages 2 0 R>>", "" };
		var kids = new StringBuilder();
		foreach (var t in text)
		{
			var content = t ? "BT /F 12 Tf 72 700 Td (x) Tj ET" : "0 0 9 9 re f";
			// Each page takes the next two numbers, the page object at Count+1 and its content
			// stream at Count+2, so the first page is objects 3 and 4 and the second is 5 and 6.
			kids.Append($"{objects.Count + 1} 0 R ");
			objects.Add($"<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Contents {objects.Count + 2} 0 R/Resources<</Font<</F<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>");
			objects.Add($"<</Length {content.Length}>>stream\n{content}\nendstream");
		}
		objects[1] = $"<</Type/Pages/Kids[{kids}]/Count {text.Length}>>";
		var pdf = new StringBuilder("%PDF-1.4\n");
		// Entry 0 is the free-list head, so the table has one more entry than there are objects.
		var xref = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
		for (int i = 0; i < objects.Count; i++)
		{
			// The offset is read before the object is appended, and every character is ASCII, so
			// string length equals byte offset; the first object sits after the 9-character
			// header, at 0000000009.
			xref.Append($"{pdf.Length:D10} 00000 n \n");
			pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
		}
		var path = Path.Combine(dir, name);
		// startxref holds pdf.Length, the offset where the xref table begins.
		File.WriteAllText(path, $"{pdf}{xref}trailer\n<</Size {objects.Count + 1}/Root 1 0 R>>\nstartxref\n{pdf.Length}\n%%EOF");
		return path;
	}

	/// <summary>A one-page PDF encrypted with AES-128, user password "user", printing withheld.</summary>
	string Encrypted()
	{
		var path = Path.Combine(dir, "encrypted.pdf");
		// This sets user password "user", owner password "owner", a 128-bit AES key and no
		// printing; WaitForExit ensures the output exists before the path is returned.
		Process.Start("qpdf", $"--encrypt user owner 128 --use-aes=y --print=none -- {Pdf("plain.pdf", true)} {path}").WaitForExit();
		return path;
	}

	internal static DocumentHandle Open(string path, string password = null)
	{
		ErrorCheck.RecAPI(PInvoke.rPdfOpen(path, password, out var doc));
		return doc;
	}

	/// <summary>For each page of the document, whether it has text.</summary>
	internal static bool[] Text(DocumentHandle doc)
	{
		ErrorCheck.RecAPI(PInvoke.rPdfGetPageCount(doc, out var count));
		var text = new bool[(int)count];
		for (int i = 0; i < text.Length; i++)
			ErrorCheck.RecAPI(PInvoke.rPdfFileHasText(doc, (UIntPtr)i, out text[i]));
		return text;
	}

	/// <summary>
	/// Passes only if ErrorCheck.RecAPI throws for rc and the exception carries the expected code.
	/// </summary>
	internal static void Fails(RECERR expected, RECERR rc) => Assert.Equal(expected, Assert.Throws<RecAPIError>(() => ErrorCheck.RecAPI(rc)).Code);

	[Fact]
	public void StartAndStop()
	{
		// The constructor has already started the engine, so the first quit succeeds and a second
		// one reports that the engine is not started. The test ends with the engine running again
		// for the other tests.
		ErrorCheck.RecAPI(PInvoke.rPdfQuit());
		Fails(RECERR.PDF_NOT_STARTED_ERR, PInvoke.rPdfQuit());
		Fails(RECERR.PDF_NOT_STARTED_ERR, PInvoke.rPdfOpen(Pdf("a.pdf", true), null, out var doc));
		// A failed open leaves the out handle invalid, so disposing it does not reach rPdfClose.
		Assert.True(doc.IsInvalid);
		ErrorCheck.RecAPI(PInvoke.rPdfInit());
		var rc = PInvoke.rPdfInit();
		Assert.Equal(RECERR.PDF_ALREADY_STARTED_WARN, rc);
		// The already-started warning lacks the top bit, so RecAPI accepts it.
		ErrorCheck.RecAPI(rc);
	}

	[Fact]
	public void OpenReadAndClose()
	{
		var path = Pdf("a.pdf", true, false, true);
		var doc = Open(path);
		Assert.Equal(new[] { true, false, true }, Text(doc));
		// Page indexes are zero-based, so 3 is one past the last of three pages.
		Fails(RECERR.PDF_INVALID_PARAMETER_ERR, PInvoke.rPdfFileHasText(doc, (UIntPtr)3, out _));
		ErrorCheck.RecAPI(PInvoke.rPdfGetPath(doc, out var read));
		Assert.Equal(path, read);
		doc.Dispose();
		var encrypted = Encrypted();
		using (var file = Open(encrypted, "user"))
			Assert.Equal(new[] { true }, Text(file));
		Fails(RECERR.PDF_PASSWORD_ERR, PInvoke.rPdfOpen(encrypted, "wrong", out _));
	}

	[Fact]
	public void Compact()
	{
		var path = Path.Combine(dir, "compact.pdf");
		ErrorCheck.RecAPI(PInvoke.rPdfCompact(Pdf("a.pdf", true, false), path));
		// Pdf never writes object streams, so finding /ObjStm shows that the engine rewrote the
		// file.
		Assert.Contains("/ObjStm", File.ReadAllText(path));
		using var doc = Open(path);
		Assert.Equal(new[] { true, false }, Text(doc));
	}

	[Fact]
	public void UndoLastUpdate()
	{
		var path = Pdf("ünd.pdf", true);
		var original = File.ReadAllBytes(path);
		var text = File.ReadAllText(path);
		// This slices between "startxref\n" (10 characters) and "\n%%EOF" (6 characters), leaving
		// the offset of the original xref table.
		var previous = text[(text.LastIndexOf("startxref") + 10)..^6];
		// This appends an incremental update: an empty xref section whose trailer points back
		// through /Prev, with startxref one byte past the original end because of the leading
		// newline. Undoing it must restore the exact original bytes.
		File.AppendAllText(path, $"\nxref\n0 1\n0000000000 65535 f \ntrailer\n<</Size 5/Root 1 0 R/Prev {previous}>>\nstartxref\n{original.Length + 1}\n%%EOF\n");
		ErrorCheck.RecAPI(PInvoke.rPdfUndoLastUpdate(path, null));
		Assert.Equal(original, File.ReadAllBytes(path));
		Fails(RECERR.PDF_NOTHING_TO_UNDO_ERR, PInvoke.rPdfUndoLastUpdate(path, null));
		Assert.Equal(original, File.ReadAllBytes(path));
	}

	[Fact]
	public void SecurityInformation()
	{
		var path = Encrypted();
		ErrorCheck.RecAPI(PInvoke.rPdfGetPDFSecurityInformation(path, out Encryption encryption, out UIntPtr keySize, out Restrictions restrictions, out bool master, out bool user));
		// The expected values match the qpdf settings used in Encrypted.
		Assert.Equal((Encryption.AES_128, 128u, Restrictions.Printing, true, true), (encryption, keySize.ToUInt32(), restrictions, master, user));
		ErrorCheck.RecAPI(PInvoke.rPdfGetPDFSecurityInformation(path, out restrictions));
		Assert.Equal(Restrictions.Printing, restrictions);
		ErrorCheck.RecAPI(PInvoke.rPdfGetPDFSecurityInformation(Pdf("plain.pdf"), out encryption, out keySize, out master, out user));
		Assert.Equal((Encryption.None, 0u, false, false), (encryption, keySize.ToUInt32(), master, user));
	}

	[Fact]
	public void Optimize()
	{
		var path = Path.Combine(dir, "optimized.pdf");
		ErrorCheck.RecAPI(PInvoke.rPdfOptOpen(Pdf("a.pdf", true, false), null, out var doc));
		using (doc)
		{
			ErrorCheck.RecAPI(PInvoke.rPdfOptAddCommandStr(doc, "linearize"));
			Fails(RECERR.PDF_INVALID_PARAMETER_ERR, PInvoke.rPdfOptAddCommandStr(doc, "sharpen"));
			ErrorCheck.RecAPI(PInvoke.rPdfOptimize(doc, path));
		}
		Assert.Contains("/Linearized", File.ReadAllText(path));
	}

	[Fact]
	public void FreeKernelMemory() => ErrorCheck.RecAPI(PInvoke._kRecFree(IntPtr.Zero));
}
