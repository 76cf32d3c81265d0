/*
 * Holds two version strings, which XmlSerializer writes and reads as the elements zaldetor and
 * driver.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    [Serializable]
    [ExcludeFromCodeCoverage]
    public class Versions
    {
        [XmlElement("zaldetor")]
        public virtual string Zaldetor { get; set; }

        [XmlElement("driver")]
        public virtual string Driver { get; set; }
    }
}
