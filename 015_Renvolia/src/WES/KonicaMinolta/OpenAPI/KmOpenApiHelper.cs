/*
 * StringBuilder extensions that append one element in the form <name>value</name>. Node names are
 * written raw; only the string overload XML-encodes its value.
 */
using System.Text;
using Renvolia.Monitoring;
using Renvolia.Serialization;
using Renvolia.Serialization.Xml;

// ReSharper disable once CheckNamespace
namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
    public static class KmOpenApiHelper
    {
        public static void AppendField(this StringBuilder sb, string nodeName, bool enabled)
        {
            //2 enabled
            //1 disabled
            sb.Append("<").Append(nodeName).Append(enabled ? ">2</" : ">1</").Append(nodeName).Append(">");
        }

        /// <summary>
        /// The integer is converted with StringConverters.ToString and is not XML-encoded.
        /// </summary>
        public static void AppendField(this StringBuilder sb, string nodeName, int value)
        {
            sb.Append("<").Append(nodeName).Append(">").Append(StringConverters.ToString(value)).Append("</").Append(nodeName).Append(">");
        }
        
        /// <summary>
        /// The value is XML-encoded, so characters that are special in XML cannot break out of the
        /// element.
        /// </summary>
        public static void AppendField(this StringBuilder sb, string nodeName, string value)
        {
            XmlEncoder.AppendXmlEncoded(sb.Append("<").Append(nodeName).Append(">"), value).Append("</").Append(nodeName).Append(">");
        }
    }
}
