using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class Ping
    {
        /// <summary>
        /// Ping uses one attribute, also named "ping"; an empty ping element is what SetPing sends.
        /// </summary>
        [XmlAttribute("ping")]
        public virtual String Received { get; set; }
    }
}
