/*
 * Turns native RECERR return codes into exceptions: any code whose top bit is set counts as an
 * error and is thrown as RecAPIError, and every other code passes silently.
 */
using OmniPageCSDK.ArgTypes;

namespace OmniPageCSDK.RecPDF
{
    static class ErrorCheck
    {
        public static void RecAPI(RECERR rc)
        {
            if (IsRecAPIError(rc))
            {
                throw new RecAPIError(rc);
            }
        }

        public static bool IsRecAPIError(RECERR rc) => ((uint)rc) >= 0x8000_0000;
    }
}
