/*
 * Adds operation tests to EngineTests. Edits collected on an operation handle show up at once
 * through Text on the open document, while the file on disk stays unchanged until rPdfOpExecute
 * writes it. Disposing an operation handle cancels it, and CancelLeavesTheFile relies on that to
 * show the edits are dropped.
 */
using OmniPageCSDK.ArgTypes;
using OmniPageCSDK.RecPDF;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public partial class EngineTests
{
	static OperationHandle Operation(DocumentHandle doc)
	{
		ErrorCheck.RecAPI(PInvoke.rPdfGetOp(doc, out var op));
		return op;
	}

	static UIntPtr[] Positions(params int[] positions) => Array.ConvertAll(positions, p => (UIntPtr)p);

	[Fact]
	public void EditPagesAndExecute()
	{
		var path = Pdf("a.pdf", true, false, false);
		using var doc = Open(path);
		using var other = Open(Pdf("b.pdf", false, true));
		using (var op = Operation(doc))
		{
			ErrorCheck.RecAPI(PInvoke.rPdfOpRotatePage(op, doc, (UIntPtr)1, Rotation.Rotate90));
			// Starting from pages T,F,F, deleting page 2 leaves T,F, and copying the other file's
			// pages 1 then 0 at position 0 gives T,F,T,F.
			ErrorCheck.RecAPI(PInvoke.rPdfOpDeletePages(op, doc, Positions(2)));
			ErrorCheck.RecAPI(PInvoke.rPdfOpCopyPages(op, doc, (UIntPtr)0, other, Positions(1, 0)));
			// Page 0 lands ahead of the page now at position 3, giving F,T,T,F.
			ErrorCheck.RecAPI(PInvoke.rPdfOpMovePages(op, doc, (UIntPtr)3, Positions(0)));
			// Position 4 is out of range for four pages, so the call fails and the expected pages
			// are unchanged.
			Fails(RECERR.PDF_INVALID_PARAMETER_ERR, PInvoke.rPdfOpDeletePages(op, doc, Positions(0, 4)));
			Assert.Equal(new[] { false, true, true, false }, Text(doc));
			// A second open of the same path still reads the unedited file.
			using (var file = Open(path))
				Assert.Equal(new[] { true, false, false }, Text(file));
			ErrorCheck.RecAPI(PInvoke.rPdfOpExecute(op));
		}
		using (var file = Open(path))
			Assert.Equal(new[] { false, true, true, false }, Text(file));
		Assert.Contains("/Rotate 90", File.ReadAllText(path));
	}

	[Fact]
	public void InsertKernelPagesAndMergeText()
	{
		var path = Pdf("a.pdf", false, false);
		var hpage = new[] { (IntPtr)1 };
		using var doc = Open(path);
		using (var op = Operation(doc))
		{
			ErrorCheck.RecAPI(PInvoke.rPdfOpInsertHPAGEs(op, doc, (UIntPtr)0, new[] { (IntPtr)1, (IntPtr)2 }, false));
			// After two handles are inserted at the front, the file's two pages sit at 2 and 3, so
			// position 4 appends at the end.
			ErrorCheck.RecAPI(PInvoke.rPdfOpInsertHPAGEs(op, doc, (UIntPtr)4, hpage, true));
			ErrorCheck.RecAPI(PInvoke.rPdfOpMergeTextToPages(op, doc, (UIntPtr)3, hpage));
			Fails(RECERR.PDF_INVALID_PARAMETER_ERR, PInvoke.rPdfOpMergeTextToPages(op, doc, (UIntPtr)4, new[] { (IntPtr)1, (IntPtr)2 }));
			Fails(RECERR.PDF_INVALID_PARAMETER_ERR, PInvoke.rPdfOpInsertHPAGEs(op, doc, (UIntPtr)0, new[] { IntPtr.Zero }, false));
			ErrorCheck.RecAPI(PInvoke.rPdfOpExecute(op));
		}
		using var file = Open(path);
		Assert.Equal(new[] { true, true, false, true, false }, Text(file));
	}

	[Fact]
	public void EnumerateFiles()
	{
		var paths = new[] { Pdf("a.pdf", true), Pdf("b.pdf", false) };
		var read = new List<string>();
		ErrorCheck.RecAPI(PInvoke.rPdfOpStart(out var op));
		using (op)
		{
			// A freshly started operation has no files yet.
			Fails(RECERR.PDF_NO_MORE_FILES_ERR, PInvoke.rPdfOpGetFirstFile(op, out _, out _, out _));
			foreach (var path in paths)
				using (var doc = Open(path))
					ErrorCheck.RecAPI(PInvoke.rPdfOpAddFile(op, doc));
			ErrorCheck.RecAPI(PInvoke.rPdfOpGetFirstFile(op, out var doc1, out var count, out var files));
			using (files)
			{
				ErrorCheck.RecAPI(PInvoke.rPdfOpGetNextFile(files, out var doc2));
				Fails(RECERR.PDF_NO_MORE_FILES_ERR, PInvoke.rPdfOpGetNextFile(files, out _));
				// The documents returned by the enumeration are handles the test owns and must
				// dispose.
				foreach (var doc in new[] { doc1, doc2 })
					using (doc)
					{
						ErrorCheck.RecAPI(PInvoke.rPdfGetPath(doc, out var path));
						read.Add(path);
					}
			}
			Assert.Equal(2u, count.ToUInt32());
		}
		// Paths come back in the order the files were added.
		Assert.Equal(paths, read);
	}

	[Fact]
	public void CancelLeavesTheFile()
	{
		var path = Pdf("a.pdf", true, false);
		var original = File.ReadAllBytes(path);
		using var doc = Open(path);
		ErrorCheck.RecAPI(PInvoke.rPdfOpStartEx(7, out var op));
		using (op)
		{
			ErrorCheck.RecAPI(PInvoke.rPdfOpAddFile(op, doc));
			ErrorCheck.RecAPI(PInvoke.rPdfOpDeletePages(op, doc, Positions(0)));
			// The deletion is visible through the document before anything is executed.
			Assert.Equal(new[] { false }, Text(doc));
		}
		// Disposing the operation cancelled it, so both pages are back and the file bytes are
		// untouched.
		Assert.Equal(new[] { true, false }, Text(doc));
		Assert.Equal(original, File.ReadAllBytes(path));
	}
}
