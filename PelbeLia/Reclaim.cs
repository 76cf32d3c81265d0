using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PelbeLia
{
    /// <summary>
    /// Reclaim of a card. It mirrors Authorize's status, carduid, customer and message names, so
    /// the same XML element names apply.
    /// </summary>
    public class Reclaim
    {
        [XmlAttribute("status")]
        public virtual String State { get; set; }
        
        [XmlElement("carduid")]
        public virtual string CardId { get; set; }

        [XmlElement("customer")]
        public virtual User User { get; set; }

        [XmlElement("message")]
        public virtual string Message { get; set; }
    }
}
