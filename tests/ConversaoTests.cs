/*
 * Calls the local service directly through the proxy, using requests built by the plug-in's
 * Converte...Envio methods. The raw replies then go through the public Converte...Resposta
 * methods, and the tests check the typed results. Xml serializes a request object to text, and Le
 * reads a reply back after swapping its prefixed namespace declarations for a default one. A
 * second test builds replies in memory to check how message lists map: an empty list, a known
 * code, and a code with its text folded into it.
 */
using System.IO;
using System.Xml.Serialization;
using nfsetipos;
using Xunit;

namespace tests
{
	/// <summary>
	/// The public reply converters on the stand-in's replies, rewritten as the plug-in rewrites
	/// them, and the message-list rules.
	/// </summary>
	public class ConversaoTests
	{
		private readonly plugins.plugin_supernova_novalima plugin = new plugins.plugin_supernova_novalima();

		private static string Xml<T>(T objeto)
		{
			StringWriter texto = new StringWriter();
			new XmlSerializer(typeof(T)).Serialize(texto, objeto);
			return texto.ToString();
		}

		/// <summary>
		/// The reply declares its namespaces with ns2 and ns3 prefixes; only that exact attribute
		/// pair is replaced by a default namespace so the serializer can read it, and a reply
		/// written any other way passes through unchanged.
		/// </summary>
		private static T Le<T>(string resposta)
		{
			resposta = resposta.Replace("xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\"",
					"xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
			return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(resposta));
		}

		/// <summary>
		/// These fields reach into nested parts of a note, so a converter that drops a level fails
		/// on one of them.
		/// </summary>
		private static void ConfereNfse(tcCompNfse comp, string numero)
		{
			Assert.Equal("2.00", comp.Nfse.versao);
			Assert.Equal(numero, comp.Nfse.InfNfse.Numero);
			Assert.Equal(9, comp.Nfse.InfNfse.CodigoVerificacao.Length);
			Assert.Equal(20.00m, comp.Nfse.InfNfse.ValoresNfse.ValorIss);
			Assert.Equal("Sala 2", comp.Nfse.InfNfse.EnderecoPrestadorServico.Complemento);
			Assert.Equal("00001", comp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
			Assert.Equal(6201501, comp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae);
		}

		[Fact]
		public void ConverteRespostasDoServico()
		{
			string url = Apoio.Servico();
			string resposta = null;
			// The lot is sent first so the queries below have a note to return.
			plugin.BeltaroEnviarLoteRps(Apoio.Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, null, ref resposta);
			proxy.IssDigitalControllerService servico = new proxy.IssDigitalControllerService();
			servico.Url = url;

			ConsultarLoteRpsResposta lote = plugin.ConverteConsultarLoteRpsResposta(Le<nfse_supernova.ConsultarLoteRpsResposta>(
					servico.ConsultarLoteRps(Xml(plugin.ConverteConsultarLoteRpsEnvio(Apoio.Amostra<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"))))));
			Assert.Equal(4, lote.Situacao);
			ConfereNfse(((ConsultarLoteRpsRespostaListaNfse)lote.Item).CompNfse[0], "00000001");

			string porRps = servico.ConsultarNfsePorRps(Xml(plugin.ConverteConsultarNfseRpsEnvio(Apoio.Amostra<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"))));
			ConsultarNfseRpsResposta rps = plugin.ConverteConsultarNfseRpsResposta(Le<nfse_supernova.ConsultarNfseRpsResposta>(porRps));
			ConfereNfse((tcCompNfse)rps.Item, "00000001");
			// Removing Complemento from the raw reply checks that a missing optional element
			// converts to null.
			rps = plugin.ConverteConsultarNfseRpsResposta(Le<nfse_supernova.ConsultarNfseRpsResposta>(porRps.Replace("<Complemento>Sala 2</Complemento>", "")));
			Assert.Null(((tcCompNfse)rps.Item).Nfse.InfNfse.EnderecoPrestadorServico.Complemento);

			ConsultarNfseFaixaResposta faixa = plugin.ConverteConsultarNfseResposta(Le<nfse_supernova.ConsultarNfseFaixaResposta>(
					servico.ConsultarNfseFaixa(Xml(plugin.ConverteConsultarNfseEnvio(Apoio.Amostra<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml"))))));
			ConfereNfse(((ConsultarNfseFaixaRespostaListaNfse)faixa.Item).CompNfse[0], "00000001");

			CancelarNfseResposta cancelamento = plugin.ConverteCancelarNfseResposta(Le<nfse_supernova.CancelarNfseResposta>(
					servico.CancelarNfse(Xml(plugin.ConverteCancelarNfseEnvio(Apoio.Amostra<BeltaroCancelarNfseEnvio>("CancelarNfse.xml"))))
						.Replace("NumeroNfse", "Numero")));
			tcConfirmacaoCancelamento confirmacao = ((RetCancelamento)cancelamento.Item).NfseCancelamento[0].Confirmacao;
			Assert.Equal("0000001", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
			Assert.Equal("11222333000181", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
			Assert.Equal(2, confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento);
			Assert.NotEqual(default(System.DateTime), confirmacao.DataHora);
		}

		[Fact]
		public void RegrasDaListaDeMensagens()
		{
			nfse_supernova.ConsultarLoteRpsResposta resposta = new nfse_supernova.ConsultarLoteRpsResposta();
			resposta.Item = new nfse_supernova.ListaMensagemRetorno();
			// An empty message list does not come back empty: a single E98 message is expected
			// instead.
			tcMensagemRetorno[] vazia = ((ListaMensagemRetorno)plugin.ConverteConsultarLoteRpsResposta(resposta).Item).MensagemRetorno;
			Assert.Equal("E98", Assert.Single(vazia).Codigo);

			((nfse_supernova.ListaMensagemRetorno)resposta.Item).MensagemRetorno = new[]
			{
				new nfse_supernova.tcMensagemRetorno { Codigo = "L19", Mensagem = "RPS ja informado", Correcao = "Outro RPS" },
				new nfse_supernova.tcMensagemRetorno { Codigo = "X01 Lote fora do prazo", Mensagem = "" },
			};
			// Trace: L19 maps to E10 with its text and correction kept; "X01 Lote fora do prazo"
			// with an empty Mensagem maps to E99, and the text after the code becomes the message.
			tcMensagemRetorno[] mensagens = ((ListaMensagemRetorno)plugin.ConverteConsultarLoteRpsResposta(resposta).Item).MensagemRetorno;
			Assert.Equal("E10", mensagens[0].Codigo);
			Assert.Equal("RPS ja informado", mensagens[0].Mensagem);
			Assert.Equal("Outro RPS", mensagens[0].Correcao);
			Assert.Equal("E99", mensagens[1].Codigo);
			Assert.Equal("Lote fora do prazo", mensagens[1].Mensagem);
		}
	}
}
