/*
 * Reads forward until the reader sits on an element named name that is either its end element or
 * an empty element.
 */
using System.Diagnostics;
using System.Xml;

namespace DorteVel
{
    partial class UtilExtensions
    {
        [DebuggerStepThrough]
        public static void ReadToEndElement(this XmlReader reader, string name)
        {
            while ((!reader.IsEmptyElement && reader.NodeType != XmlNodeType.EndElement) || reader.Name != name)
            {
                reader.Read();
            }
        }
    }
}
