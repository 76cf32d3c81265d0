using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace PelbeLia
{
    /// <summary>
    /// StringWriter reports UTF-16 by default; this override makes the serializer declare utf-8.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
