/*
 * Runs the queries by RPS and by number and the cancel through the plug-in against a local
 * service, then checks the branches of the cancel reply. xUnit builds a new instance for every
 * test, so before each test the constructor starts a fresh service and sends the sample lot to it.
 * That lot gives the queries and the cancel note 1 to find. Null is passed for the certificate
 * throughout.
 */
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace tests
{
	/// <summary>
	/// The queries by RPS and by number and the cancel against the stand-in service, after a lot was
	/// sent, and the cancel's branches.
	/// </summary>
	public class ConsultaCancelamentoTests
	{
		private readonly IPluginSolucao plugin = new plugins.plugin_supernova_novalima();
		private readonly string url = Apoio.Servico();

		public ConsultaCancelamentoTests()
		{
			string resposta = null;
			plugin.BeltaroEnviarLoteRps(Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, null, ref resposta);
		}

		/// <summary>
		/// Returns the plug-in's cancel reply; with no arguments it uses the CancelarNfse.xml
		/// sample and the service started in the constructor.
		/// </summary>
		private string Cancela(BeltaroCancelarNfseEnvio envio = null, string endereco = null)
		{
			string resposta = null;
			plugin.BeltaroCancelarNfse(envio ?? Apoio.Amostra<BeltaroCancelarNfseEnvio>("CancelarNfse.xml"), endereco ?? url, null, ref resposta);
			return resposta;
		}

		[Fact]
		public void ConsultarNfsePorRps()
		{
			string resposta = null;
			plugin.BeltaroConsultarNfseRps(Apoio.Amostra<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"), url, null, ref resposta);
			Assert.Contains("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse>", resposta);
			Assert.Contains("<InfNfse><Numero>00000001</Numero>", resposta);
			Assert.Contains("<IdentificacaoRps><Numero>00001</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
			Assert.Contains("<Status>1</Status>", resposta);
		}

		[Fact]
		public void ConsultarNfsePorNumero()
		{
			string resposta = null;
			plugin.BeltaroConsultarNfse(Apoio.Amostra<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml"), url, null, ref resposta);
			// Checks the exact leading text, the two spaces and the newline included, so any
			// change in how the reply is written fails here.
			Assert.StartsWith("<ConsultarNfseFaixaResposta  xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaNfse><CompNfse>", resposta);
			Assert.Contains("<InfNfse Id=\"T0000001\"><Numero>0000001</Numero>", resposta);
			Assert.Contains("<FraseSecreta>123456</FraseSecreta></IdentificacaoPrestador><RazaoSocial>", resposta);
			Assert.Contains("<Producao>2</Producao></InfDeclaracaoPrestacaoServico>", resposta);
		}

		[Fact]
		public void CancelarNfseDevolveConfirmacao()
		{
			string resposta = Cancela();
			Assert.Contains("<Numero>00000001</Numero>", resposta);
			Assert.Contains("</Pedido><DataHora>", resposta);
			string cancelamento = null;
			// NotaCancelada must accept this reply and fill cancelamento with a NfseCancelamento
			// element.
			Assert.True(plugin.NotaCancelada(resposta, ref cancelamento));
			Assert.Contains("<NfseCancelamento versao=\"2.00\">", cancelamento);
		}

		[Fact]
		public void CancelarDeNovoMontaConfirmacao()
		{
			// The first cancel's reply is ignored; the second, on a note already cancelled, is
			// expected to come back as a built confirmation with a 15-digit number and code 2
			// rather than a message list.
			Cancela();
			string resposta = Cancela();
			Assert.Contains("<Numero>000000000000001</Numero>", resposta);
			Assert.Contains("<CodigoCancelamento>2</CodigoCancelamento>", resposta);
			Assert.DoesNotContain("ListaMensagemRetorno", resposta);
			string cancelamento = null;
			Assert.True(plugin.NotaCancelada(resposta, ref cancelamento));
		}

		[Fact]
		public void CancelarNumeroDesconhecidoDevolveMensagens()
		{
			BeltaroCancelarNfseEnvio envio = Apoio.Amostra<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
			// A number other than the sample's is expected to get S04 from the service and to make
			// NotaCancelada return false.
			envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "000000000000009";
			string resposta = Cancela(envio);
			Assert.Contains("<Codigo>S04</Codigo>", resposta);
			string cancelamento = null;
			Assert.False(plugin.NotaCancelada(resposta, ref cancelamento));
		}

		[Fact]
		public void CancelarComL15DevolveSoLX1()
		{
			// The stand-in has no rule that gives L15, so this test answers the one request itself.
			string endereco = Apoio.PortaLivre();
			// The listener on the free port answers a single request with a SOAP envelope whose
			// escaped return holds E01 followed by L15.
			HttpListener ouvinte = new HttpListener();
			ouvinte.Prefixes.Add(endereco);
			ouvinte.Start();
			new Thread(() =>
			{
				HttpListenerContext contexto = ouvinte.GetContext();
				byte[] dados = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
						"<CancelarNfseResponse xmlns=\"urn:nfse_supernova\"><return>" + SecurityElement.Escape(
						"<CancelarNfseResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E01</Codigo><Mensagem>Antes</Mensagem></MensagemRetorno>" +
						"<MensagemRetorno><Codigo>L15</Codigo><Mensagem>Tomador deve assinar</Mensagem></MensagemRetorno>" +
						"</ListaMensagemRetorno></CancelarNfseResposta>") + "</return></CancelarNfseResponse></soap:Body></soap:Envelope>");
				contexto.Response.ContentType = "text/xml; charset=utf-8";
				contexto.Response.OutputStream.Write(dados, 0, dados.Length);
				contexto.Response.Close();
			}) { IsBackground = true }.Start();

			// The cancel goes to this listener instead of the service; stopping the listener
			// afterwards frees the port.
			string resposta = Cancela(null, endereco);
			ouvinte.Stop();
			// Of the two messages, only L15 is kept, rewritten as LX1 with the code put in front
			// of its text, and E01 is dropped.
			Assert.Contains("<Codigo>LX1</Codigo>\n<Mensagem>L15 - Tomador deve assinar</Mensagem>", resposta);
			Assert.DoesNotContain("E01", resposta);
		}
	}
}
