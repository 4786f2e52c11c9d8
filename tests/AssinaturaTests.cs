/*
 * Checks signing from two sides: lots sent through the plug-in with a certificate must come back
 * with a protocol from the local service, both for the sample lot and for a lot of two RPS. A lot
 * signed directly with AssinadorXml and changed after signing must be refused with S03 and no
 * protocol. Each send gets its own Apoio.Servico on a fresh port, which is why both sends expect
 * protocol 0000000001.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace tests
{
	/// <summary>
	/// Signed requests, checked by the stand-in service.
	/// </summary>
	public class AssinaturaTests
	{
		private readonly plugins.plugin_supernova_novalima plugin = new plugins.plugin_supernova_novalima();
		private readonly X509Certificate2 certificado = new X509Certificate2("certificado_teste.pfx", "1234");

		[Fact]
		public void LoteAssinadoDevolveProtocolo()
		{
			string resposta = null;
			((IPluginSolucao)plugin).BeltaroEnviarLoteRps(Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"),
					Apoio.Servico(), certificado, ref resposta);
			Assert.Contains("<Protocolo>0000000001</Protocolo>", resposta);

			// A lot of two RPS, 1 and 10: each RPS is signed by an Id of its own.
			BeltaroEnviarLoteRpsEnvio envio = Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
			// The second RPS comes from a separately read copy of the sample, so changing its Id
			// and number leaves the first RPS alone.
			BeltaroEnviarLoteRpsEnvio outro = Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
			tcInfRps rps = outro.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
			rps.Id = "rps:10";
			// The number is set in both the RPS and its ComplementoRps entry so the two stay
			// matched.
			rps.IdentificacaoRps.Numero = outro.ComplementoRps[0].IdentificacaoRps.Numero = "10";
			envio.EnviarLoteRpsEnvio.LoteRps.ListaRps = new[] { envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0], outro.EnviarLoteRpsEnvio.LoteRps.ListaRps[0] };
			envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 2;
			envio.ComplementoRps = new[] { envio.ComplementoRps[0], outro.ComplementoRps[0] };
			((IPluginSolucao)plugin).BeltaroEnviarLoteRps(envio, Apoio.Servico(), certificado, ref resposta);
			Assert.Contains("<Protocolo>0000000001</Protocolo>", resposta);
		}

		[Fact]
		public void PedidoAlteradoDepoisDeAssinadoERecusado()
		{
			StringWriter texto = new StringWriter();
			new XmlSerializer(typeof(nfse_supernova.EnviarLoteRpsEnvio)).Serialize(texto,
					plugin.ConverteEnviarLoteRpsEnvio(Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml")));
			XmlDocument documento = new XmlDocument();
			documento.LoadXml(texto.ToString());
			AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref documento);
			Assert.Single(documento.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#"));
			// Changing a value after signing must break the signature; the wildcard namespace
			// finds the element whatever its namespace.
			documento.GetElementsByTagName("ValorServicos", "*")[0].InnerText = "10.00";

			proxy.IssDigitalControllerService servico = new proxy.IssDigitalControllerService();
			servico.Url = Apoio.Servico();
			string resposta = servico.RecepcionarLoteRps(documento.OuterXml);
			Assert.Contains("<Codigo>S03</Codigo>", resposta);
			Assert.DoesNotContain("Protocolo", resposta);
		}
	}
}
