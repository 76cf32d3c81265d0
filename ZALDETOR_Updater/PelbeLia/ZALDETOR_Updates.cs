/*
 * Describes an XML list of updates: Updates holds one Update per "update" element, and each Update
 * takes its module from an attribute and its name, version and download from child elements.
 */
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
        public Updates()
        {
            // The list starts empty, so Update is not null right after construction.
            Update = new List<Update>();
        }
        
        [XmlElement("update")]
        public List<Update> Update { get; set; }
    }

    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Update
    {
        public Update()
        {

        }

        [XmlAttribute("module")]
        public virtual string Module { get; set; }

        [XmlElement("name")]
        public virtual string Name { get; set; }

        [XmlElement("version")]
        public virtual string NewestVersion { get; set; }

        [XmlElement("download")]
        public virtual string Download { get; set; }
    }
}
