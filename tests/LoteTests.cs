/*
 * Sends lots and queries a lot through the plug-in. Each test runs against its own service from
 * Apoio.Servico, or against an unused port from Apoio.PortaLivre where nothing listens. Envia
 * sends the EnviarLoteRps.xml sample, or an altered request when one is given, with no
 * certificate, and returns the reply text. The tests cover the protocol, the lot query, the
 * synchronous send, a repeated RPS, credentials, an unreachable service, and schema validation
 * before any call.
 */
using System;
using System.Xml.Schema;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace tests
{
	/// <summary>
	/// The lot sends and the lot query against the stand-in service, and the checks they rest on.
	/// </summary>
	public class LoteTests
	{
		private readonly IPluginSolucao plugin = new plugins.plugin_supernova_novalima();

		private string Envia(string url, BeltaroEnviarLoteRpsEnvio envio = null)
		{
			string resposta = null;
			plugin.BeltaroEnviarLoteRps(envio ?? Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, null, ref resposta);
			return resposta;
		}

		[Fact]
		public void EnviarLoteDevolveProtocolo()
		{
			string resposta = Envia(Apoio.Servico());
			Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
			Assert.Contains("<Protocolo>0000000001</Protocolo>", resposta);
		}

		[Fact]
		public void ConsultarLotePeloProtocoloDevolveNfse()
		{
			string url = Apoio.Servico();
			Envia(url);
			string resposta = null;
			plugin.BeltaroConsultarLoteRps(Apoio.Amostra<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), url, null, ref resposta);
			Assert.Contains("<Situacao>4</Situacao>", resposta);
			Assert.Contains("<InfNfse><Numero>00000001</Numero><CodigoVerificacao>", resposta);
			Assert.Contains("<IdentificacaoRps><Numero>00001</Numero><Serie>A</Serie><Tipo>1</Tipo>", resposta);
			// The emission date is expected to be today at midnight, as formatted from the local
			// clock.
			Assert.Contains("<DataEmissao>" + DateTime.Now.ToString("yyyy-MM-dd") + "T00:00:00</DataEmissao>", resposta);
		}

		[Fact]
		public void EnviarLoteSincronoDevolveNfse()
		{
			BeltaroEnviarLoteRpsEnvio envio = Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRpsSincrono.xml");
			tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
			// Retention is switched on in the request so the reply can be checked for
			// ResponsavelRetencao 1.
			servico.IssRetido = 1;
			servico.ResponsavelRetencao = 1;
			string resposta = null;
			// The synchronous send is expected to answer with a lot-query reply, situation 4, that
			// carries the note.
			plugin.BeltaroEnviarLoteRpsSincrono(envio, Apoio.Servico(), null, 1, 0, ref resposta);
			Assert.Contains("<ConsultarLoteRpsResposta", resposta);
			Assert.Contains("<Situacao>4</Situacao>", resposta);
			Assert.Contains("<Numero>00000001</Numero>", resposta);
			Assert.Contains("<Numero>00002</Numero>", resposta);
			Assert.Contains("<Complemento>Sala 2</Complemento>", resposta);
			Assert.Contains("<ResponsavelRetencao>1</ResponsavelRetencao>", resposta);
		}

		[Fact]
		public void RpsRepetidoDevolveE10()
		{
			string url = Apoio.Servico();
			Envia(url);
			// The same RPS is sent twice to one service, and the second reply must be E10 with no
			// protocol.
			string resposta = Envia(url);
			Assert.Contains("<Codigo>E10</Codigo>", resposta);
			Assert.DoesNotContain("Protocolo", resposta);
		}

		[Fact]
		public void CredenciaisErradasSaoRecusadas()
		{
			BeltaroEnviarLoteRpsEnvio envio = Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
			envio.Credenciais.Usuario = "outro.usuario";
			string resposta = Envia(Apoio.Servico(), envio);
			Assert.Contains("<Codigo>S02</Codigo>", resposta);
			Assert.DoesNotContain("Protocolo", resposta);
		}

		[Fact]
		public void CredenciaisEmBrancoNaoChamamOServico()
		{
			BeltaroEnviarLoteRpsEnvio envio = Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
			// A blank password is expected to be stopped before any call: the reply is sent to an
			// unused port, so a network call would give the access error instead of this exact
			// text.
			envio.Credenciais.Senha = " ";
			Assert.Equal("<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
					"<Mensagem>Credenciais nao informadas</Mensagem><Correcao>Informe credenciais: usuario/senha</Correcao>" +
					"</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>", Envia(Apoio.PortaLivre(), envio));
		}

		[Fact]
		public void ServicoInacessivel()
		{
			// Nothing listens on this port, so the send is expected to return E99 with the access
			// message rather than throw.
			string url = Apoio.PortaLivre();
			string resposta = Envia(url);
			Assert.Contains("<Codigo>E99</Codigo>", resposta);
			Assert.Contains("<Mensagem>Erro acesso a prefeitura</Mensagem>", resposta);

			// An https address with no certificate is called without a client certificate.
			plugin.BeltaroConsultarLoteRps(Apoio.Amostra<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), "https" + url.Substring(4), null, ref resposta);
			Assert.Contains("<Mensagem>Erro acesso a prefeitura</Mensagem>", resposta);

			// The synchronous send to the same dead port is expected to throw instead of returning
			// a message.
			Assert.ThrowsAny<Exception>(() => plugin.BeltaroEnviarLoteRpsSincrono(
					Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRpsSincrono.xml"), url, null, 1, 0, ref resposta));
		}

		[Fact]
		public void PedidoQueOSchemaRecusaLancaAntesDaChamada()
		{
			BeltaroConsultarLoteRpsEnvio envio = Apoio.Amostra<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
			// Removing Protocolo makes the request fail schema validation, which throws before any
			// call and leaves resposta null.
			envio.ConsultarLoteRpsEnvio.Protocolo = null;
			string resposta = null;
			Assert.Throws<XmlSchemaValidationException>(() => plugin.BeltaroConsultarLoteRps(envio, Apoio.PortaLivre(), null, ref resposta));
			Assert.Null(resposta);
		}
	}
}
