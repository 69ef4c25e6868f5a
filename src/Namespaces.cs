/*
 * Holds the WSDL 1.1 and XML Schema namespaces that MainWindow uses to find definitions, types,
 * schema, import and include elements, plus two more namespace constants.
 */
using System.Xml.Linq;

namespace SoapClientGenerator.Tools.WsdlRetriever
{
    public class Namespaces
    {
        public static readonly XNamespace wsdlNS = XNamespace.Get("http://schemas.xmlsoap.org/wsdl/");
        public static readonly XNamespace xsdNS = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
        public static readonly XNamespace wsawNS = XNamespace.Get("http://www.w3.org/2006/05/addressing/wsdl");
        public static readonly XNamespace msNS = XNamespace.Get("http://schemas.microsoft.com/2003/10/Serialization/");
    }
}
