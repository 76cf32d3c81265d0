/*
 * Turns a reader status code into message text from the ErrorCodes resource table embedded in this
 * assembly, and returns an empty string rather than throwing when no text is found.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Resources;

namespace CardReaderLib.ReaderExceptions
{
    [ExcludeFromCodeCoverage]
    public class ReaderError
    {
        public ReaderError()
        {
        }

        public string GetErrorMessageByCode(string returnCode)
        {
            try
            {
                var errorText = "";
                var rm = new ResourceManager("CardReaderLib.ReaderExceptions.ErrorCodes", GetType().Assembly);
                // Spaces are stripped, so "6A 82" is looked up as key "sw6A82".
                returnCode = returnCode.Replace(" ", "");

                // Only codes starting with digits 6 to 9 are looked up; a leading letter makes
                // Convert throw, which the catch turns into "".
                if (Convert.ToInt32(returnCode[0].ToString()) >= 6 && Convert.ToInt32(returnCode[0].ToString()) < 10)
                {
                    errorText = rm.GetString("sw" + returnCode);
                }

                if (errorText != null && errorText != "")
                {
                    return errorText;
                }

                return "";
            }
            catch
            {
                return "";
            }
        }
    }
}
