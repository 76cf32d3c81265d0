/*
 * Pairs a pipe code with a text message as one mutable request, defaulting to
 * CheckConnectedReaders and an empty message.
 */
using System;

namespace PelbeLia
{
    public class ReaderRequest
    {
        private ReaderPipeCodes pipeCode = ReaderPipeCodes.CheckConnectedReaders;
        private string message = "";

        public ReaderRequest() { }

        /// <summary>
        /// Stores the message as passed, so a null argument replaces the empty default.
        /// </summary>
        public ReaderRequest(ReaderPipeCodes pipeCode, String message)
        {
            this.pipeCode = pipeCode;
            this.message = message;
        }

        public ReaderRequest(ReaderPipeCodes pipeCode)
        {
            this.pipeCode = pipeCode;
        }

        public ReaderPipeCodes PipeCode
        {
            get { return pipeCode; }
            set { pipeCode = value; }
        }

        /// <summary>
        /// Virtual, so subclasses can override reading or storing the message.
        /// </summary>
        public virtual String Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
