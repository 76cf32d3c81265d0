using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Updates
    {

        /// <summary>
        /// "update" elements repeat directly inside "updates".
        /// </summary>
        [XmlElement("update")]
        public List<Update> Update { get; set; }

        /// <summary>
        /// Creates an empty list, so Update is non-null after construction.
        /// </summary>
        public Updates()
        {
            Update = new List<Update>();
        }
    }
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Update
    {
        public Update()
        {
        }

        [XmlAttribute("module")]
        public virtual String Module { get; set; }

        [XmlElement("name")]
        public virtual String Name { get; set;}

        [XmlElement("version")]
        public virtual String NewestVersion { get; set; }

        [XmlElement("download")]
        public virtual String Download { get; set; }
    }
}
