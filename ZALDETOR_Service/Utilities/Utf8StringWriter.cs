/*
 * StringWriter reporting UTF-8 as Encoding, so XML written through it declares UTF-8.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace ZALDETOR_Service.Utilities
{
    [ExcludeFromCodeCoverage]
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
