/*
 * An exception that writes its message to the console when built; the two-argument form also keeps
 * the inner exception and prints it after the message.
 */
using System;

namespace CardReaderLib.ReaderExceptions
{
    [Serializable()]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class ReaderRemovedException : Exception
    {
        private Exception exception;
        private ReaderError readerError = new ReaderError();

        public ReaderRemovedException(){ }

        public ReaderRemovedException(string message) : base(message)
        {
            Console.WriteLine(message);
        }

        public ReaderRemovedException(string message, Exception e) : base(message, e) 
        {
            this.exception = e;

            // A null inner exception joins as empty text, so this line still prints.
            Console.WriteLine(message + " Exception: " + e);
        }
    }
}
