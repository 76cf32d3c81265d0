using System;

namespace PelbeLia
{
    public class Request
    {
        private PipeCodes pipeCode = PipeCodes.message;

        private String message = "";

        public Request() { }

        public Request(PipeCodes pipeCode, String message)
        {
            this.pipeCode = pipeCode;
            this.message = message;
        }

        /// <summary>
        /// Message keeps its empty default here, so a request built from a code alone never carries
        /// null text.
        /// </summary>
        public Request(PipeCodes pipeCode)
        {
            this.pipeCode = pipeCode;
        }

        public PipeCodes PipeCode
        {
            get { return pipeCode; }
            set { pipeCode = value; }
        }

        public virtual String Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
