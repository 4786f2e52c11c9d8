using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using nfsetipos;

namespace nfsecomum
{
	/// <summary>
	/// What the integrator calls on every plug-in.
	/// </summary>
	public interface IPluginSolucao
	{
		void RetornaURLs(ref string producao, ref string homologacao);
		void Versao(ref string versao);
		void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado,
				int tentativas, int intervalo, ref string resposta);
		bool NotaCancelada(string resposta, ref string RespostaCancelamento);
	}

	public static class Log
	{
		private static readonly object trava = new object();

		/// <summary>
		/// Appends the line, with date and time, to the log file in the program's folder.
		/// </summary>
		public static void WriteLine(string linha)
		{
			lock (trava)
				File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nfse.log"),
						DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + linha + Environment.NewLine);
		}
	}

	public static class ValidadorXml
	{
		/// <summary>
		/// Validates the document against the schema file in the program's folder; a document the
		/// schema refuses throws XmlSchemaValidationException.
		/// </summary>
		public static void ValidaXML(string ns, string arquivoXsd, XmlDocument documento)
		{
			documento.Schemas = new XmlSchemaSet();
			documento.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
			documento.Validate(null);
		}
	}

	public static class AssinadorXml
	{
		/// <summary>
		/// Finds the referenced element by the given id attribute, whatever its value: the default
		/// lookup refuses ids that are not XML names, such as the lot number.
		/// </summary>
		private class AssinaturaPorId : SignedXml
		{
			private readonly string atributoId;

			public AssinaturaPorId(XmlDocument documento, string atributoId) : base(documento)
			{
				this.atributoId = atributoId;
			}

			public override XmlElement GetIdElement(XmlDocument documento, string id)
			{
				return documento.SelectNodes("//*[@" + atributoId + "]").Cast<XmlElement>()
						.FirstOrDefault(elemento => elemento.GetAttribute(atributoId) == id);
			}
		}

		/// <summary>
		/// Enveloped XML-DSig (RSA-SHA1) of each element named tag. Without tagFilha the element is
		/// signed and the Signature goes after it, in its parent; with tagFilha, only tag elements
		/// that have such a child: the child is signed and the Signature goes into the tag element.
		/// </summary>
		public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagFilha,
				ref XmlDocument documento)
		{
			foreach (XmlElement elemento in documento.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
			{
				XmlElement assinado = elemento;
				XmlNode destino = elemento.ParentNode;
				if (tagFilha != null)
				{
					assinado = elemento[tagFilha, elemento.NamespaceURI];
					if (assinado == null)
						continue;
					destino = elemento;
				}
				string id = assinado.GetAttribute(atributoId);

				Reference referencia = new Reference(id == "" ? "" : "#" + id);
				referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
				referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
				referencia.AddTransform(new XmlDsigC14NTransform());

				SignedXml assinatura = new AssinaturaPorId(documento, atributoId);
				assinatura.SigningKey = certificado.PrivateKey;
				assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
				assinatura.AddReference(referencia);
				assinatura.KeyInfo = new KeyInfo();
				assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
				assinatura.ComputeSignature();
				destino.AppendChild(documento.ImportNode(assinatura.GetXml(), true));
			}
		}
	}
}
