using System.Collections.Generic;

namespace PelbeLia
{
    /// <summary>
    /// Container for requests, with no XML attributes, so default element names apply. Add appends
    /// to the list, which starts empty.
    /// </summary>
    public class PipeRequests
    {
        public PipeRequests()
        {
            
        }

        private List<Request> requests = new List<Request>();

        public List<Request> Requests
        {
            get { return requests; }
            set { requests = value; }
        }


        public void Add(Request r)
        {
            requests.Add(r);
        }
    }

    /// <summary>
    /// The same pattern as PipeRequests, for reader requests.
    /// </summary>
    public class ReaderPipeRequests
    {
        public List<ReaderRequest> Requests
        {
            get { return requests; }
            set { requests = value; }
        }


        public void Add(ReaderRequest r)
        {
            requests.Add(r);
        }

        private List<ReaderRequest> requests = new List<ReaderRequest>();
    }
}
