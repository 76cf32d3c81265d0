using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class OperatingSystem
    {
        /// <summary>
        /// Operating system name, version and architecture, as plain strings.
        /// </summary>
        [XmlElement("name")]
        public virtual string Name { get; set; }

        [XmlElement("version")]
        public virtual string Version { get; set; }

        [XmlElement("arch")]
        public virtual string Arch { get; set; }
    }
}
