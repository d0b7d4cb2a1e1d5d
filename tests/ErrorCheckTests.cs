/*
 * Error codes with the top bit set must throw RecAPIError keeping their code, while codes below it
 * pass.
 */
using OmniPageCSDK.ArgTypes;
using OmniPageCSDK.RecPDF;
using Xunit;

public class ErrorCheckTests
{
	[Fact]
	public void ErrorCodesThrowWithTheirCode()
	{
		var e = Assert.Throws<RecAPIError>(() => ErrorCheck.RecAPI((RECERR)0x8000_0000));
		Assert.Equal((RECERR)0x8000_0000, e.Code);
	}

	[Theory]
	[InlineData(0u)]
	[InlineData(0x7FFF_FFFFu)]
	public void SuccessAndWarningsPass(uint code)
	{
		ErrorCheck.RecAPI((RECERR)code);
	}
}
