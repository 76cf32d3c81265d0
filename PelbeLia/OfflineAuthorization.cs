using System;

namespace PelbeLia
{
    /// <summary>
    /// Offline authorization record with no XML attributes. Element names equal property names, and
    /// Authorize is nested as written.
    /// </summary>
    public class OfflineAuthorization
    {
        public int ID { get; set; }

        public string[] Packages { get; set; }

        public DateTime ExpireDate { get; set; }

        public string CheckedInStudio { get; set; }

        public DateTime LastCheckIn { get; set; }

        public DateTime LastCheckOut { get; set; }

        public Authorize Authorize { get; set; }
    }
}
