/*
 * Exception type for card reader failures that also writes its message, plus any inner exception's
 * text, to the console when constructed.
 */
using System;

namespace CardReaderLib.ReaderExceptions
{
    [Serializable()]
    public class ReaderException : Exception
    {
        private Exception exception;
        private ReaderError readerError = new ReaderError();

        public ReaderException()
        {
        }

        public ReaderException(string message) : base(message)
        {
            Console.WriteLine(message ?? "");
        }

        public ReaderException(string message, Exception e) : base(message, e)
        {
            exception = e;
            // When e is null, e?.ToString() adds nothing after the " Exception: " label.
            Console.WriteLine(message + " Exception: " + e?.ToString());
        }
    }
}
