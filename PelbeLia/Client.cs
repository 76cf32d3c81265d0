using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    /// <summary>
    /// Client identity sent in a connection test: name, version and installed modules.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Client
    {
        [XmlElement("name")]
        public virtual string Name { get; set; }

        [XmlElement("version")]
        public virtual string Version { get; set; }

        [XmlElement("modules")]
        public Modules Modules { get; set; }
    }
}
