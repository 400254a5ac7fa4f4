using System.Text;

namespace RALBENOR.Utils;

/// <summary>A string writer that reports UTF-8, so an XML declaration written through it names UTF-8.</summary>
public sealed class Utf8StringWriter : StringWriter
{
    public override Encoding Encoding => Encoding.UTF8;
}
