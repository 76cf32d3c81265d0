using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    /// <summary>
    /// Login block; the status attribute is empty unless a response sets it.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Login
    {
        public Login()
        {
        }

        [XmlAttribute("status")]
        public virtual string Status { get; set; }

        [XmlElement("identifier")]
        public virtual string Identifier { get; set; }
    }
}
