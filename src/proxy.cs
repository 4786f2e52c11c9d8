/*
 * SOAP client of the municipal web service, built on SoapHttpClientProtocol. Every public method
 * hands its XML string to Chama, which invokes the operation of the same name and returns the one
 * string the service sends back. Requests and replies use the namespace NS, the reply value is
 * read from an element named return, and the endpoint is the inherited Url property.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy
{
	/// <summary>
	/// SOAP client (document/literal) of the municipal web service: each operation sends the request
	/// XML as one string and returns the reply string.
	/// </summary>
	[WebServiceBinding(Name = "IssDigitalControllerServiceSoapBinding", Namespace = NS)]
	public class IssDigitalControllerService : SoapHttpClientProtocol
	{
		public const string NS = "urn:nfse_supernova";

		/// <summary>
		/// Invoke finds the SOAP metadata by method name, so operacao must equal the calling
		/// method's name; element [0] is the return value.
		/// </summary>
		private string Chama(string operacao, string xml)
		{
			return (string)Invoke(operacao, new object[] { xml })[0];
		}

		/// <summary>
		/// The empty first argument sends an empty SOAPAction header.
		/// </summary>
		[SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS)]
		[return: XmlElement("return")]
		public string RecepcionarLoteRps(string xml) { return Chama("RecepcionarLoteRps", xml); }

		[SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS)]
		[return: XmlElement("return")]
		public string RecepcionarLoteRpsSincrono(string xml) { return Chama("RecepcionarLoteRpsSincrono", xml); }

		[SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS)]
		[return: XmlElement("return")]
		public string ConsultarLoteRps(string xml) { return Chama("ConsultarLoteRps", xml); }

		[SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS)]
		[return: XmlElement("return")]
		public string ConsultarNfsePorRps(string xml) { return Chama("ConsultarNfsePorRps", xml); }

		[SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS)]
		[return: XmlElement("return")]
		public string ConsultarNfseFaixa(string xml) { return Chama("ConsultarNfseFaixa", xml); }

		[SoapDocumentMethod("", RequestNamespace = NS, ResponseNamespace = NS)]
		[return: XmlElement("return")]
		public string CancelarNfse(string xml) { return Chama("CancelarNfse", xml); }
	}
}
