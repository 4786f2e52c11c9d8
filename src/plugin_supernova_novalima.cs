/*
 * Converts NFS-e requests from the nfsetipos model into the nfse_supernova schema, sends them
 * through proxy.IssDigitalControllerService, and turns the municipal replies back into XML text in
 * the nfsetipos shape. Each operation follows the same path: VerificaCredenciais first, then a
 * Converte* method builds the request object, XmlSerializer turns it into UTF-8 text, string edits
 * and optional signing by AssinadorXml adjust it, ValidadorXml checks it against the schema, and
 * the proxy call returns a reply string. Replies are handled in one of two ways: they are
 * deserialized into nfse_supernova types and converted, or a few elements are read by name and new
 * XML is concatenated. LetraAmbiente, ConverteResposta, XMLErro and the message converters are
 * shared helpers, and the protocolo field is the only instance state, written while a lot reply is
 * converted.
 */
using nfsetipos;
using nfsecomum;
using System;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using nfse_supernova;

namespace plugins
{
	/// <summary>
	/// IPluginSolucao implementation whose operation methods write their result into the ref
	/// resposta string instead of returning it. A credential failure, a proxy failure caught as
	/// XMLErro, and a reading failure inside a catch block all still produce XML text, while
	/// exceptions raised outside those catch blocks reach the caller.
	/// </summary>
	public class plugin_supernova_novalima : IPluginSolucao
	{
		/// <summary>
		/// Reported by Versao; VERSAO is only appended to the first log line of each operation.
		/// </summary>
		private const string VERSAONOVA = "4";
		private const string VERSAO = "v4 12/08/2025";
		/// <summary>
		/// Target namespace handed to ValidadorXml together with the schema file name on every
		/// validation.
		/// </summary>
		private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

		/// <summary>
		/// Reset to empty and then set to the Protocolo value whenever
		/// ConverteEnviarLoteRpsResposta runs; while it is non-empty, later ListaMensagemRetorno
		/// items in the same reply are not converted. The value stays on the instance after the
		/// call.
		/// </summary>
		private string protocolo;

		/// <summary>
		/// Both environments get the same fixed text; the address actually used is the url argument
		/// passed to each operation.
		/// </summary>
		public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao = "LINK fornecido pela prefeitura municipal";
			homologacao = "LINK fornecido pela prefeitura municipal";
		}

		public void Versao(ref string versao)
		{
			versao = VERSAONOVA;
		}

		/// <summary>
		/// Asynchronous lot send. The RPS list is converted, serialized, given the Id values the
		/// service expects, signed per RPS and per lot when a certificate is present, validated,
		/// and sent. A reply carrying any Protocolo element is answered with hand-built XML; any
		/// other reply, including the XMLErro text produced on failure, is deserialized into
		/// nfse_supernova.EnviarLoteRpsResposta, converted and serialized again.
		/// </summary>
		public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado,
				ref string resposta)
		{
			Log.WriteLine("plugin_supernova_novalima BeltaroEnviarLoteRps " + VERSAO);

			// A non-null result is already the complete error reply, so the method stops before
			// converting anything.
			resposta = VerificaCredenciais("EnviarLoteRps", envio.Credenciais);
			if (resposta != null)
				return;

			// CONVERTE PARA O FORMATO DA PREFEITURA
			nfse_supernova.EnviarLoteRpsEnvio enviarPrefeitura;
			// The converted lot carries the user and password inside every Prestador, which is why
			// each log line below passes through OcultaCredenciais.
			enviarPrefeitura = ConverteEnviarLoteRpsEnvio(envio);

			// SERIALIZA O OBJETO
			Stream memoria = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer serializador;
			// Serialize on a Stream writes UTF-8 text, so the UTF8 decoding below matches it; the
			// 512000 given to the MemoryStream is only its starting capacity, and it grows for
			// larger lots.
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.EnviarLoteRpsEnvio));
			serializador.Serialize(memoria, enviarPrefeitura);

			// VOLTA PARA O INICIO DA MEMORIA
			memoria.Seek(0, SeekOrigin.Begin);

			// Coloca a memoria toda em uma variavel
			byte[] dados = new byte[memoria.Length];
			// After the Seek to the start, one Read of the full Length copies the whole serialized
			// document into dados.
			memoria.Read(dados, 0, (int)memoria.Length);

			// transforma em textvo
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(dados);
			// This log shows the serializer output before the Id adjustments; the next log shows
			// the text after them.
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(xmlEnvio));

			// AJUSTA XML
			xmlEnvio = xmlEnvio.Replace("<LoteRps Id=\"lote:", "<LoteRps Id=\"");
			// Loops QuantidadeRps times over ListaRps and reads envio.ComplementoRps[i] with the
			// same index, so the request must carry one complement entry per RPS. Because each
			// Regex.Replace uses a count of 1, pass i tags the first InfDeclaracaoPrestacaoServico
			// still lacking an Id, which is the i-th one in document order; lot 12 with three RPS
			// gets the Ids 12, 12-2 and 12-3.
			for (int i = 0; i < enviarPrefeitura.LoteRps.ListaRps.Length; i++)
			{
				// The serializer emits InfDeclaracaoPrestacaoServico with no Id attribute; the
				// signature call below references it by Id, so one is injected here for each RPS: the
				// lot number, followed from the second RPS on by "-" and the RPS's position in the lot.
				xmlEnvio = new Regex("<InfDeclaracaoPrestacaoServico>").Replace(xmlEnvio, "<InfDeclaracaoPrestacaoServico Id=\"" +
					enviarPrefeitura.LoteRps.NumeroLote + (i == 0 ? "" : "-" + (i + 1)) + "\">", 1);
				// The match requires a leading space. Each Rps element's "rps:" Id becomes the lot
				// number followed by the zero-padded RPS number, for example lot 12 and RPS 00345
				// give "1200345".
				xmlEnvio = xmlEnvio.Replace(" <Rps Id=\"rps:" + envio.ComplementoRps[i].IdentificacaoRps.Numero + "\"",
					"<Rps Id=\"" + enviarPrefeitura.LoteRps.NumeroLote +
						enviarPrefeitura.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "\"");
			}

			// Text as it will be parsed and signed, after both Id rewrites.
			Log.WriteLine("ENVIO alterado3\r\n" + OcultaCredenciais(xmlEnvio));
			// LE O OBJETO E PASSA PARA XML COM ASSINATURA
			XmlDocument xd = new XmlDocument();
			// Parsing throws an XmlException if the string edits above left malformed text; no
			// catch surrounds this step.
			xd.LoadXml(xmlEnvio);
			// Without a certificate nothing is signed, yet the document is still validated and
			// sent.
			if (certificado != null)
			{
				Log.WriteLine("certificado versao:" + certificado.Version);
				Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
				// AssinaXML is handed the Rps element, the Id attribute and
				// InfDeclaracaoPrestacaoServico, and then LoteRps with no inner element. The RPS
				// call runs first, so its output is already in the document when the lot call
				// runs.
				AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xd);
				AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xd);
			}
			// From here on, the signed document, not the earlier string, is what gets logged,
			// validated and sent.
			xmlEnvio = xd.OuterXml;
			Log.WriteLine("ENVIO assinado\r\n" + OcultaCredenciais(xmlEnvio));
			// Validation runs on the signed document, and a schema failure is reported by
			// ValidadorXml before any network call.
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova.xsd", xd);

			// CHAMA O SERVICO
			string ret = "";
			proxy.IssDigitalControllerService ws;
			// Unlike the other operations, this try also covers creating the proxy and setting its
			// URL, so a failure there or in the call becomes the XMLErro reply instead of an
			// exception.
			try
			{
				ws = new proxy.IssDigitalControllerService();
				ws.Url = url;
				// A client certificate is attached only for URLs that begin with lowercase https
				// and only when a certificate was given; plain http URLs are called without one.
				if (url.StartsWith("https") && certificado != null)
					ws.ClientCertificates.Add(certificado);
				// ServicePointManager settings are process-wide, so this turns off the Expect:
				// 100-continue handshake for every later HTTP request of the process, not only
				// this call.
				System.Net.ServicePointManager.Expect100Continue = false;
				ret = ws.RecepcionarLoteRps(xmlEnvio);
			}
			catch
			{
				// The XMLErro text has no Protocolo element, so it follows the deserialization
				// branch below and comes back as a converted message list.
				ret = XMLErro("EnviarLoteRps");
			}

			// Every double quote that directly follows a colon is removed before parsing; for
			// example x:"y becomes x:y.
			ret = ret.Replace(":\"", ":");
			// TRATA A RESPOSTA
			Log.WriteLine("RESPOSTA\r\n" + ret);

			// Retorno de sucesso deve possuir uma Tag<Protocolo>
			xd = new XmlDocument();
			// A reply that is not well-formed XML throws here, since no catch covers this parsing.
			xd.LoadXml(ret);
			// The wildcard namespace makes the lookup match Protocolo in any namespace or with any
			// prefix.
			XmlNodeList nlResposta = xd.GetElementsByTagName("Protocolo", "*");

			// The mere presence of a Protocolo element selects the hand-built reply; its absence
			// selects deserialization.
			if (nlResposta != null && nlResposta.Count > 0)
			{ // Retorno com sucesso
				XmlNodeList xmlNodeCodigo = xd.GetElementsByTagName("Codigo", "*");
				XmlNodeList xmlNodeDataRecebimento = xd.GetElementsByTagName("DataRecebimento", "*");
				XmlNodeList xmlNodeNumeroLote = xd.GetElementsByTagName("NumeroLote", "*");
				// Only the code 998 together with a Protocolo produces the success reply.
				// NumeroLote, DataRecebimento and Protocolo are each read at index 0, so such a
				// reply must contain all three elements.
				if (xmlNodeCodigo != null && xmlNodeCodigo.Count > 0 && xmlNodeCodigo[0].InnerText == "998")
				{
					resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
								"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
								"<NumeroLote>" + xmlNodeNumeroLote[0].InnerText + "</NumeroLote>" +
								"<DataRecebimento>" + xmlNodeDataRecebimento[0].InnerText + "</DataRecebimento>" +
								"<Protocolo>" + nlResposta[0].InnerText + "</Protocolo>" +
								"</EnviarLoteRpsResposta>";
				}
				else
				{
					// obtendo a lista de mensagens correcao
					string mensagem = "";
					// Reached when a Protocolo exists but the first Codigo is missing or differs
					// from 998; the messages are read from every ListaMensagemRetorno element.
					XmlNodeList lnMsgRetorno = xd.GetElementsByTagName("ListaMensagemRetorno", "*");
					if (lnMsgRetorno != null && lnMsgRetorno.Count > 0)
					{
						// Each ListaMensagemRetorno element yields exactly one MensagemRetorno,
						// built from its direct children named Codigo, Descricao and Correcao.
						// Other children, including Mensagem, are ignored, so the message text
						// stays empty unless a Descricao is present.
						for (int i = 0; i < lnMsgRetorno.Count; i++)
						{
							var node = lnMsgRetorno[i];
							string cod = "";
							string desc = "";
							// Default correction text, used when the list element has no Correcao
							// child.
							string cor = "Acertar Erro";

							foreach (XmlNode node2 in node.ChildNodes)
							{
								if (node2.LocalName.Equals("Codigo"))
									cod = node2.InnerText;
								else if (node2.LocalName.Equals("Descricao"))
								{
									// A trimmed Descricao longer than 200 characters is cut to its
									// first 200 trimmed characters; a shorter one is kept exactly
									// as received, surrounding spaces included.
									if (node2.InnerText.Trim().Length > 200)
										desc = node2.InnerText.Trim().Substring(0, 200);
									else
										desc = node2.InnerText;
								}
								else if (node2.LocalName.Equals("Correcao"))
								{
									cor = node2.InnerText;
								}
							}

							// Escape replaces <, >, &, quotes and apostrophes, so the service's
							// text cannot break the XML being concatenated.
							mensagem += "<MensagemRetorno><Codigo>" + SecurityElement.Escape(cod) + "</Codigo><Mensagem>" + SecurityElement.Escape(desc) +
								"</Mensagem><Correcao>" + SecurityElement.Escape(cor) + "</Correcao></MensagemRetorno>";
						}
					}
					// If no ListaMensagemRetorno exists, the reply still carries an empty
					// ListaMensagemRetorno element.
					resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
									"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
									"<ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno>" +
									"</EnviarLoteRpsResposta>";
				}
			}
			else
			{   // Erro no acesso a prefeitura
				// DESERIALIZA O XML DA PREFEITURA
				memoria = new MemoryStream(512000);
				// The reply is turned back into bytes with the same UTF-8 encoding and is read
				// from the start of a fresh stream.
				dados = System.Text.Encoding.UTF8.GetBytes(ret);
				memoria.Write(dados, 0, dados.Length);
				memoria.Seek(0, SeekOrigin.Begin);
				serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.EnviarLoteRpsResposta));
				// Deserialize throws InvalidOperationException when the reply's root or namespace
				// does not match nfse_supernova.EnviarLoteRpsResposta, and nothing catches it
				// here.
				nfse_supernova.EnviarLoteRpsResposta respPrefeitura = (nfse_supernova.EnviarLoteRpsResposta)serializador.Deserialize(memoria);

				// CONVERTE PARA O FORMATO DA BELTARO
				nfsetipos.EnviarLoteRpsResposta respBeltaro = ConverteEnviarLoteRpsResposta(respPrefeitura);

				// SERIALIZA O OBJETO
				memoria = new MemoryStream(512000);
				// Serializing the converted nfsetipos object gives the reply text in the caller's
				// model rather than the municipal one.
				serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
				serializador.Serialize(memoria, respBeltaro);

				// VOLTA PARA O INICIO DA MEMORIA
				memoria.Seek(0, SeekOrigin.Begin);

				// Coloca a memoria toda em uma variavel
				dados = new byte[memoria.Length];
				// The same read-everything step as for the request, done after rewinding the new
				// stream.
				memoria.Read(dados, 0, (int)memoria.Length);

				// transforma em texto
				resposta = System.Text.Encoding.UTF8.GetString(dados);
			}
		}

		/// <summary>
		/// Lot query. The request is not signed. The reply is patched as text, and then only a few
		/// elements are read by name to build either a one-note ConsultarLoteRpsResposta with
		/// Situacao 4 or a single-message error reply.
		/// </summary>
		public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado,
				ref string resposta)
		{
			Log.WriteLine("plugin_supernova_novalima BeltaroConsultarLoteRps " + VERSAO);

			resposta = VerificaCredenciais("ConsultarLoteRps", envio.Credenciais);
			if (resposta != null)
				return;

			// CONVERTE PARA O FORMATO DA PREFEITURA
			nfse_supernova.ConsultarLoteRpsEnvio consultarPrefeitura;
			// The converter copies the prestador identity and protocol and places the credentials
			// inside Prestador.
			consultarPrefeitura = ConverteConsultarLoteRpsEnvio(envio);

			// SERIALIZA O OBJETO
			Stream memoria = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer serializador;
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.ConsultarLoteRpsEnvio));
			serializador.Serialize(memoria, consultarPrefeitura);

			// VOLTA PARA O INICIO DA MEMORIA
			memoria.Seek(0, SeekOrigin.Begin);

			// Coloca a memoria toda em uma variavel
			byte[] dados = new byte[memoria.Length];
			memoria.Read(dados, 0, (int)memoria.Length);

			// transforma em texto
			string xmlConsulta = System.Text.Encoding.UTF8.GetString(dados);
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(xmlConsulta));

			// LE O OBJETO E PASSA PARA XML
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xmlConsulta);

			// Unlike the send operations, this query is validated and sent unsigned, even when a
			// certificate is given.
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova.xsd", xd);

			// CHAMA O SERVICO
			proxy.IssDigitalControllerService ws = new proxy.IssDigitalControllerService();
			ws.Url = url;
			if (url.StartsWith("https") && certificado != null)
				ws.ClientCertificates.Add(certificado);
			System.Net.ServicePointManager.Expect100Continue = false;
			string ret = "";
			try
			{
				// The reply is logged only on success; the XMLErro text used on failure is not
				// written to the log.
				ret = ws.ConsultarLoteRps(xmlConsulta);
				Log.WriteLine("RESPOSTA\r\n" + ret);
			}
			catch
			{
				ret = XMLErro("ConsultarLoteRps");
			}
			// Four text edits run in this order. Empty MensagemRetorno elements are removed, a
			// fixed Correcao is inserted after every closing Mensagem tag, and the ns2/ns3 prefix
			// declarations become a default namespace declaration. Finally, a Numero that starts
			// with the environment letter and a zero loses the letter: with Ambiente "h",
			// <Numero>T0045 becomes <Numero>00045.
			ret = ret.Replace("<MensagemRetorno/>", "").Replace("</Mensagem>", "</Mensagem>\n<Correcao>Acertar Erro</Correcao>")
						.Replace("xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\"",
								"xmlns=\"http://www.abrasf.org.br/nfse.xsd\"")
						.Replace("<Numero>" + LetraAmbiente(envio.Ambiente) + "0", "<Numero>00");
			// TRATA A RESPOSTA
			XmlDocument xdResposta = new XmlDocument();
			// Parsing sits outside the try, so malformed reply text throws to the caller instead
			// of producing the E99 reply.
			xdResposta.LoadXml(ret);
			try
			{
				// Wildcard searches collect matches from the whole reply in document order. Numero
				// therefore includes the note number and any nested RPS or address numbers, and
				// Codigo includes every code in the reply.
				XmlNodeList xmlNumero = xdResposta.GetElementsByTagName("Numero", "*");
				XmlNodeList xmlCodigoVerificacao = xdResposta.GetElementsByTagName("CodigoVerificacao", "*");
				XmlNodeList xmlSerie = xdResposta.GetElementsByTagName("Serie", "*");
				XmlNodeList xmlDataEmissao = xdResposta.GetElementsByTagName("DataEmissao", "*");
				XmlNodeList xmlCodigoEmissao = xdResposta.GetElementsByTagName("Codigo", "*");
				XmlNodeList xmlMensagemRetorno = xdResposta.GetElementsByTagName("Mensagem", "*");

				// Any Numero at all is taken as a successful note; only a reply without one is
				// treated as an error.
				if (xmlNumero != null && xmlNumero.Count > 0)
				{
					// FormatDateTime needs the first DataEmissao in exactly this pattern, with
					// milliseconds and an offset. Any other shape throws FormatException and ends
					// in the E99 reply below.
					var resultDataEmissao = FormatDateTime(xmlDataEmissao[0].InnerText, "yyyy-MM-dd'T'HH:mm:ss.fffzzz");

					// The note's DataEmissao keeps only the date part from Convert.ToDateTime,
					// which parses with the current culture, followed by T00:00:00; the RPS
					// DataEmissao and Competencia use the reformatted value instead. The RPS
					// number is the third Numero when more than two exist and otherwise the first,
					// and Tipo 1 and Status 0 are fixed.
					resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<Situacao>4</Situacao>" +
						"<ListaNfse>\n" +
						"<CompNfse>" +
							"<Nfse>" +
								"<InfNfse>" +
									"<Numero>" + xmlNumero[0].InnerText + "</Numero>" +
									"<CodigoVerificacao>" + xmlCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
									"<DataEmissao>" + Convert.ToDateTime(xmlDataEmissao[0].InnerText).ToString("yyyy-MM-dd") + "T00:00:00" + "</DataEmissao>" +
									"<DeclaracaoPrestacaoServico>" +
										"<InfDeclaracaoPrestacaoServico>" +
											"<Rps>" +
												"<IdentificacaoRps>" +
													"<Numero>" + (xmlNumero.Count > 2 ? xmlNumero[2].InnerText : xmlNumero[0].InnerText) + "</Numero>" +
													"<Serie>" + xmlSerie[0].InnerText + "</Serie>" +
													"<Tipo>1</Tipo>" +
												"</IdentificacaoRps>" +
												"<DataEmissao>" + resultDataEmissao + "</DataEmissao>" +
												" <Status>0</Status>" +
											"</Rps>" +
											"<Competencia>" + resultDataEmissao + "</Competencia>" +
										"</InfDeclaracaoPrestacaoServico>" +
									"</DeclaracaoPrestacaoServico>" +
								"</InfNfse>" +
							"</Nfse>" +
					 "</CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
				}
				else
				{
					// Builds the error reply from the first Codigo and the first Mensagem, reusing
					// the message text as Correcao. If the reply has no Codigo, index 0 yields
					// null, and the resulting exception lands in the E99 branch.
					resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<ListaMensagemRetorno><MensagemRetorno>" +
						"<Codigo>" + SecurityElement.Escape(xmlCodigoEmissao[0].InnerText) + "</Codigo>" +
						"<Mensagem>" + SecurityElement.Escape(xmlMensagemRetorno[0].InnerText) + "</Mensagem>" +
						"<Correcao>" + SecurityElement.Escape(xmlMensagemRetorno[0].InnerText) + "</Correcao>" +
					"</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
				}
			} catch (Exception ex)
			{
				// Any exception while reading the reply becomes an E99 message whose Mensagem is
				// the exception text.
				resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
								"<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
								"<Mensagem>" + SecurityElement.Escape(ex.Message) + "</Mensagem>" +
								"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
								"</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
			}
		

		}

		/// <summary>
		/// RPS query, following the same pattern as the lot query with four differences: the reply
		/// is always logged, no Correcao is inserted, only the namespace and Numero edits are
		/// applied, and Tipo and Status are copied from the reply instead of being fixed.
		/// </summary>
		public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado,
				ref string resposta)
		{
			Log.WriteLine("plugin_supernova_novalima BeltaroConsultarNfseRps " + VERSAO);

			resposta = VerificaCredenciais("ConsultarNfseRps", envio.Credenciais);
			if (resposta != null)
				return;

			// CONVERTE PARA O FORMATO DA PREFEITURA
			nfse_supernova.ConsultarNfseRpsEnvio consultarPrefeitura;
			// The converter left-pads the RPS number to five digits before serialization.
			consultarPrefeitura = ConverteConsultarNfseRpsEnvio(envio);

			// SERIALIZA O OBJETO
			Stream memoria = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer serializador;
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.ConsultarNfseRpsEnvio));
			serializador.Serialize(memoria, consultarPrefeitura);

			// VOLTA PARA O INICIO DA MEMORIA
			memoria.Seek(0, SeekOrigin.Begin);

			// Coloca a memoria toda em uma variavel
			byte[] dados = new byte[memoria.Length];
			memoria.Read(dados, 0, (int)memoria.Length);

			// transforma em texto
			string xmlConsulta = System.Text.Encoding.UTF8.GetString(dados);
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(xmlConsulta));

			// LE O OBJETO E PASSA PARA XML
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xmlConsulta);

			// Validated unsigned, as in the lot query.
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova.xsd", xd);

			// CHAMA O SERVICO
			proxy.IssDigitalControllerService ws = new proxy.IssDigitalControllerService();
			ws.Url = url;
			if (url.StartsWith("https") && certificado != null)
				ws.ClientCertificates.Add(certificado);
			System.Net.ServicePointManager.Expect100Continue = false;
			string ret = "";
			try
			{
				ret = ws.ConsultarNfsePorRps(xmlConsulta);
			}
			catch
			{
				ret = XMLErro("ConsultarNfseRps");
			}
			// Logged after the catch, so the XMLErro text also reaches the log on failure.
			Log.WriteLine("RESPOSTA\r\n" + ret);

			// With any Ambiente other than "h" the letter is P, so <Numero>P0012 becomes
			// <Numero>00012; a Numero that starts with the letter but not with the letter and a 0
			// is left alone.
			ret = ret.Replace("xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\"",
					"xmlns=\"http://www.abrasf.org.br/nfse.xsd\"").Replace("<Numero>" + LetraAmbiente(envio.Ambiente) + "0", "<Numero>00");
			// TRATA A RESPOSTA
			XmlDocument xdResposta = new XmlDocument();
			// Parsing is outside the try, so malformed text throws to the caller.
			xdResposta.LoadXml(ret);

			try
			{
				XmlNodeList xmlNumero = xdResposta.GetElementsByTagName("Numero", "*");
				XmlNodeList xmlCodigoVerificacao = xdResposta.GetElementsByTagName("CodigoVerificacao", "*");
				XmlNodeList xmlSerie = xdResposta.GetElementsByTagName("Serie", "*");
				XmlNodeList xmlTipo = xdResposta.GetElementsByTagName("Tipo", "*");
				XmlNodeList xmlStatus = xdResposta.GetElementsByTagName("Status", "*");
				XmlNodeList xmlDataEmissao = xdResposta.GetElementsByTagName("DataEmissao", "*");
				XmlNodeList xmlCodigoEmissao = xdResposta.GetElementsByTagName("Codigo", "*");
				XmlNodeList xmlMensagemRetorno = xdResposta.GetElementsByTagName("Mensagem", "*");

				// As in the lot query, the first Numero decides between the note reply and the
				// error reply.
				if (xmlNumero != null && xmlNumero.Count > 0)
				{
					// The same exact pattern is required here; a mismatch throws and ends in the
					// E99 reply.
					var resultDataEmissao = FormatDateTime(xmlDataEmissao[0].InnerText, "yyyy-MM-dd'T'HH:mm:ss.fffzzz");

					// Here the note's DataEmissao also uses the reformatted value. Tipo and Status
					// come from the first Tipo and Status elements of the reply, so a reply
					// without them ends in the catch.
					resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<CompNfse>" +
							"<Nfse>" +
								"<InfNfse>" +
									"<Numero>" + xmlNumero[0].InnerText + "</Numero>" +
									"<CodigoVerificacao>" + xmlCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
									"<DataEmissao>" + resultDataEmissao + "</DataEmissao>" +
									"<DeclaracaoPrestacaoServico>" +
										"<InfDeclaracaoPrestacaoServico>" +
											"<Rps>" +
												"<IdentificacaoRps>" +
													"<Numero>" + (xmlNumero.Count > 2 ? xmlNumero[2].InnerText : xmlNumero[0].InnerText) + "</Numero>" +
													"<Serie>" + xmlSerie[0].InnerText + "</Serie>" +
													"<Tipo>" + xmlTipo[0].InnerText + "</Tipo>" +
												"</IdentificacaoRps>" +
												"<DataEmissao>" + resultDataEmissao + "</DataEmissao>" +
												"<Status>" + xmlStatus[0].InnerText + "</Status>" +
											"</Rps>" +
											"<Competencia>" + resultDataEmissao +  "</Competencia>" +
										"</InfDeclaracaoPrestacaoServico>" +
									"</DeclaracaoPrestacaoServico>" +
								"</InfNfse>" +
							"</Nfse>" +
					 "</CompNfse></ConsultarNfseRpsResposta>";
				}
				else
				{
					// Again the first Codigo and the first Mensagem, with the message also used as
					// Correcao.
					resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<ListaMensagemRetorno><MensagemRetorno>" +
						"<Codigo>" + SecurityElement.Escape(xmlCodigoEmissao[0].InnerText) + "</Codigo>" +
						"<Mensagem>" + SecurityElement.Escape(xmlMensagemRetorno[0].InnerText) + "</Mensagem>" +
						"<Correcao>" + SecurityElement.Escape(xmlMensagemRetorno[0].InnerText) + "</Correcao>" +
					"</MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
				}
			}
			catch (Exception ex)
			{
				// Same E99 shape as in the lot query, with the root named after this operation.
				resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
								"<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
								"<Mensagem>" + SecurityElement.Escape(ex.Message) + "</Mensagem>" +
								"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
								"</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
			}

			
		}

		/// <summary>
		/// Maps "h" to T and every other value, null included, to P. Reply handling looks for this
		/// letter at the start of note numbers so that it can be removed.
		/// </summary>
		private string LetraAmbiente(string psAmbiente)
		{
			return psAmbiente == "h" ? "T" : "P";
		}

		/// <summary>
		/// Note query by number range. After schema validation, the initial number loses its first
		/// character and the final number is set to the same value, so a single note is queried. In
		/// the reply, the first Numero loses its first character, ConverteResposta reshapes the
		/// text, and the namespace prefixes are rewritten.
		/// </summary>
		public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_novalima BeltaroConsultarNfse " + VERSAO);

			resposta = VerificaCredenciais("ConsultarNfse", envio.Credenciais);
			if (resposta != null)
				return;

			// CONVERTE PARA O FORMATO DA PREFEITURA
			nfse_supernova.ConsultarNfseFaixaEnvio consultarPrefeitura;
			// The converter has already cut the first seven characters from both range numbers.
			consultarPrefeitura = ConverteConsultarNfseEnvio(envio);

			// SERIALIZA O OBJETO
			Stream memoria = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer serializador;
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.ConsultarNfseFaixaEnvio));
			serializador.Serialize(memoria, consultarPrefeitura);

			// VOLTA PARA O INICIO DA MEMORIA
			memoria.Seek(0, SeekOrigin.Begin);

			// Coloca a memoria toda em uma variavel
			byte[] dados = new byte[memoria.Length];
			memoria.Read(dados, 0, (int)memoria.Length);

			// transforma em texto
			string xmlConsulta = System.Text.Encoding.UTF8.GetString(dados);
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(xmlConsulta));

			// LE O OBJETO E PASSA PARA XML
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xmlConsulta);
			// Validation sees the numbers as converted; the edits below come after it.
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova.xsd", xd);

			// Tag-name lookups without a namespace argument match on the qualified name, so the
			// unprefixed serializer output is found. Item(0) must exist in both lists.
			XmlNodeList xmlNumeroNfseInicial = xd.GetElementsByTagName("NumeroNfseInicial");
			XmlNodeList xmlNumeroNfseFinal = xd.GetElementsByTagName("NumeroNfseFinal");
			// Substring(1) drops the first character: an initial number 5123 becomes 123, and both
			// the initial and the final element receive 123.
			string numeroNota = xmlNumeroNfseInicial.Item(0).InnerText.Substring(1);
			xmlNumeroNfseInicial.Item(0).InnerText = numeroNota;
			xmlNumeroNfseFinal.Item(0).InnerText = numeroNota;

			xmlConsulta = xd.OuterXml;
			Log.WriteLine("ENVIO convertido2 com Tipo Ambiente no número da nota:\r\n" + OcultaCredenciais(xmlConsulta));

			// CHAMA O SERVICO
			proxy.IssDigitalControllerService ws = new proxy.IssDigitalControllerService();
			ws.Url = url;
			if (url.StartsWith("https") && certificado != null)
				ws.ClientCertificates.Add(certificado);
			System.Net.ServicePointManager.Expect100Continue = false;
			string ret = "";
			try
			{
				ret = ws.ConsultarNfseFaixa(xmlConsulta);
			}
			catch
			{
				ret = XMLErro("ConsultarNfse");
			}
			// Logged after the catch, so the XMLErro text is logged too.
			Log.WriteLine("RESPOSTA\r\n" + ret);

			// The request document is reused to parse the reply; a malformed reply throws here.
			xd.LoadXml(ret);
			// Only an element whose qualified name is exactly Numero matches, so a prefixed name
			// such as ns3:Numero is not found and nothing is cut. Otherwise the first match loses
			// its first character: T0045 becomes 0045.
			XmlNodeList xmlNumero = xd.GetElementsByTagName("Numero");
			if (xmlNumero != null && xmlNumero.Count > 0)
				xmlNumero.Item(0).InnerText = xmlNumero.Item(0).InnerText.Substring(1);

			ret = xd.OuterXml;
			Log.WriteLine("RESPOSTA sem T\r\n" + ret);

			// Converte a resposta para o padrao esperado
			resposta = ConverteResposta(ret, LetraAmbiente(envio.Ambiente), "ConsultarNfseResposta");
			// The xmldsig ns2 declaration is dropped and the ns3 declaration becomes the default
			// namespace; the second Replace matches only when that declaration is directly
			// followed by >.
			resposta = resposta.Replace("xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\"", "")
						.Replace("xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\">", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n");

			Log.WriteLine("RESPOSTA com T\r\n" + resposta);
		}

		/// <summary>
		/// Cancellation. When a certificate is present, the request is signed on
		/// InfPedidoCancelamento. The reply text is normalised, a DataHora is added when missing,
		/// and the messages are rebuilt. An L15 code returns a single rewritten message at once,
		/// and an E79 code replaces the whole reply with a confirmation built from the request by
		/// MontaRetCancelamento.
		/// </summary>
		public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_novalima BeltaroCancelarNfse " + VERSAO);

			resposta = VerificaCredenciais("CancelarNfse", envio.Credenciais);
			if (resposta != null)
				return;

			// CONVERTE PARA O FORMATO DA PREFEITURA
			nfse_supernova.CancelarNfseEnvio cancelarPrefeitura;
			// The converter keeps the note number from its eighth character on.
			cancelarPrefeitura = ConverteCancelarNfseEnvio(envio);

			// SERIALIZA O OBJETO
			Stream memoria = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer serializador;
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.CancelarNfseEnvio));
			serializador.Serialize(memoria, cancelarPrefeitura);

			// VOLTA PARA O INICIO DA MEMORIA
			memoria.Seek(0, SeekOrigin.Begin);

			// Coloca a memoria toda em uma variavel
			byte[] dados = new byte[memoria.Length];
			memoria.Read(dados, 0, (int)memoria.Length);

			// transforma em texto
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(dados);
			// This log and the signed one below are written without OcultaCredenciais; the
			// cancellation converter places no Senha or FraseSecreta in the request.
			Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

			// LE O OBJETO E PASSA PARA XML COM ASSINATURA
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xmlEnvio);
			if (certificado != null)
			{
				// xmlEnvio is replaced only when signing happened; otherwise the serialized text
				// is sent as it is.
				AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xd);
				xmlEnvio = xd.OuterXml;
			}
			Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova.xsd", xd);

			// CHAMA O SERVICO
			proxy.IssDigitalControllerService ws = new proxy.IssDigitalControllerService();
			ws.Url = url;
			if (url.StartsWith("https") && certificado != null)
				ws.ClientCertificates.Add(certificado);
			System.Net.ServicePointManager.Expect100Continue = false;
			string ret = "";
			try
			{
				ret = ws.CancelarNfse(xmlEnvio);
			}
			catch
			{
				ret = XMLErro("CancelarNfse");
			}

			// These edits must run in this order. First, the letter after <NumeroNfse> becomes 0,
			// before NumeroNfse is renamed to Numero in every tag; then the empty ns2 Signature is
			// removed and the prefix declarations are rewritten. With Ambiente "p",
			// <NumeroNfse>P77</NumeroNfse> ends as <Numero>077</Numero>.
			ret = ret.Replace("<NumeroNfse>" + LetraAmbiente(envio.Ambiente), "<NumeroNfse>0");
			ret = ret.Replace("NumeroNfse", "Numero").Replace("<ns2:Signature/>", "");
			ret = ret.Replace("xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns3=\"http://www.abrasf.org.br/nfse.xsd\"",
								"xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");

			// TRATA A RESPOSTA
			xd.LoadXml(ret);
			// The request document is reused for the reply, and both lookups below match
			// unprefixed element names only.
			XmlNodeList xmlDataHora = xd.GetElementsByTagName("DataHora");
			XmlNodeList xmlListaMensagemRetorno = xd.GetElementsByTagName("ListaMensagemRetorno");
			// When the reply has no DataHora, the current local time without offset is inserted
			// after </Pedido>, in the logged string and in the answer; the message handling below
			// reads the document loaded before the insertion.
			if (xmlDataHora == null || xmlDataHora.Count == 0)
			{
				var formatDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
				ret = ret.Replace("</Pedido>", "</Pedido>\n                <DataHora>" + formatDate + "</DataHora>");
			}
			Log.WriteLine("RESPOSTA\r\n" + ret);
			// The adjusted reply text is the answer unless a message list or an E79 code replaces
			// it below.
			resposta = ret;
			bool erroSolicNaoRecebida = false;

			if (xmlListaMensagemRetorno != null && xmlListaMensagemRetorno.Count > 0)
			{
				string mens = "";
				// For each ListaMensagemRetorno, one MensagemRetorno is appended per child node.
				// cod and men keep their values from one child to the next within the same list,
				// and blank values are replaced by fixed defaults.
				for (int i = 0; i < xmlListaMensagemRetorno.Count; i++)
				{
					var node = xmlListaMensagemRetorno[i];
					string cod = "";
					string men = "";
					string acao = "";

					foreach (XmlNode node2 in node.ChildNodes)
					{
						if (node2.LocalName.Equals("MensagemRetorno"))
						{
							if (node2.ChildNodes != null && node2.ChildNodes.Count > 0)
							{
								// Children are read by position: the first is taken as the code
								// and the second as the message. Except for L15, the correction
								// always gets the fixed default text.
								cod = node2.ChildNodes[0].InnerText;
								men = node2.ChildNodes[1].InnerText;
							}
						}

						// garante que nenhum campo seja retornado vazio
						if (cod.Trim().Equals(""))
							cod = "99";
						if (men.Trim().Equals(""))
							men = "Não foi retornada mensagem de retorno!";
						if (acao.Trim().Equals(""))
							acao = "Verficar erro encontrado!";

						// SO CONSIDERA SOLICITACAO NAO RECEBIDA: E79 - para executar a rotina paralela de cancelamento
						if (cod.Equals("E79"))
							erroSolicNaoRecebida = true;

						// L15 ends the method at once with a single message coded LX1, whose text
						// is the original code followed by " - " and the service message. Messages
						// gathered earlier and any E79 seen before are discarded.
						if (cod.Equals("L15"))
						{
							men = cod + " - " + men;
							cod = "LX1";
							acao = "Encaminhar para a prefeitura a nota a ser cancelada devidamente assinada pelo respectivo Tomador da nota.";
							mens = "<MensagemRetorno>\n<Codigo>" + SecurityElement.Escape(cod) + "</Codigo>\n<Mensagem>" + SecurityElement.Escape(men) + "</Mensagem>\n<Correcao>" + acao + "</Correcao>\n</MensagemRetorno>\n";
							resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n" +
							mens + "</ListaMensagemRetorno>\n</CancelarNfseResposta>";
							return;
						}

						mens = mens + "<MensagemRetorno>\n<Codigo>" + SecurityElement.Escape(cod) + "</Codigo>\n<Mensagem>" + SecurityElement.Escape(men) + "</Mensagem>\n<Correcao>" + acao + "</Correcao>\n</MensagemRetorno>\n";

					}
				}
				// All lists end up in one CancelarNfseResposta with a single ListaMensagemRetorno.
				resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n" +
					mens + "</ListaMensagemRetorno>\n</CancelarNfseResposta>";
			}

			// An E79 anywhere in the messages overrides both the raw reply and the message list
			// with a confirmation built only from request data and the current time.
			if (erroSolicNaoRecebida)
			{
				Log.WriteLine("Montando cancelamento");
				resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
				"<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
				MontaRetCancelamento(envio) +
				"</CancelarNfseResposta>";
			}
		}

		/// <summary>
		/// Synchronous lot send. The serialized root element is renamed by a plain text
		/// replacement, and the lot is signed as in the asynchronous send. The reply is
		/// deserialized as EnviarLoteRpsSincronoResposta and converted into a
		/// ConsultarLoteRpsResposta. The proxy call has no try, so network errors and
		/// deserialization errors reach the caller.
		/// </summary>
		public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado,
				int tentativas, int intervalo, ref string resposta)
		{
			Log.WriteLine("plugin_supernova_novalima BeltaroEnviarLoteRpsSincrono " + VERSAO);

			// The error reply for missing credentials uses the ConsultarLoteRps root name.
			resposta = VerificaCredenciais("ConsultarLoteRps", envio.Credenciais);
			if (resposta != null)
				return;

			// CONVERTE PARA O FORMATO DA PREFEITURA
			nfse_supernova.EnviarLoteRpsEnvio enviarPrefeitura;
			enviarPrefeitura = ConverteEnviarLoteRpsEnvio(envio);

			// SERIALIZA O OBJETO
			Stream memoria = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer serializador;
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.EnviarLoteRpsEnvio));
			serializador.Serialize(memoria, enviarPrefeitura);

			// VOLTA PARA O INICIO DA MEMORIA
			memoria.Seek(0, SeekOrigin.Begin);

			// Coloca a memoria toda em uma variavel
			byte[] dados = new byte[memoria.Length];
			memoria.Read(dados, 0, (int)memoria.Length);
			
			// transforma em texto
			string xmlEnvio = System.Text.Encoding.UTF8.GetString(dados).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
			// The logged text already carries the EnviarLoteRpsSincronoEnvio root, since the
			// Replace above renames both the opening and the closing root tag.
			Log.WriteLine("ENVIO convertido\r\n" + OcultaCredenciais(xmlEnvio));

			// LE O OBJETO E PASSA PARA XML COM ASSINATURA
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xmlEnvio);
			if (certificado != null)
			{
				// Same two calls in the same order as in the asynchronous send; here the Id values
				// are those written by the serializer, because this method rewrites none.
				AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xd);
				AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xd);
			}
			xmlEnvio = xd.OuterXml;
			Log.WriteLine("ENVIO assinado\r\n" + OcultaCredenciais(xmlEnvio));
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_supernova.xsd", xd);

			// CHAMA O SERVICO
			proxy.IssDigitalControllerService ws = new proxy.IssDigitalControllerService();
			ws.Url = url;
			if (url.StartsWith("https") && certificado != null)
				ws.ClientCertificates.Add(certificado);
			System.Net.ServicePointManager.Expect100Continue = false;
			// This call is outside any try, so a failing call throws to the caller instead of
			// producing XMLErro.
			string ret = ws.RecepcionarLoteRpsSincrono(xmlEnvio);
			Log.WriteLine("RESPOSTA\r\n" + ret);

			// When Rps sits directly inside DeclaracaoPrestacaoServico, two text replacements wrap
			// its content in an InfDeclaracaoPrestacaoServico element before deserializing.
			if (ret.Contains("<DeclaracaoPrestacaoServico><Rps"))
			{	// AJUSTE NO RETORNO
				ret = ret.Replace("<DeclaracaoPrestacaoServico>", "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>");
				ret = ret.Replace("</DeclaracaoPrestacaoServico>", "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>");
			}

			memoria = new MemoryStream(512000);
			dados = System.Text.Encoding.UTF8.GetBytes(ret);
			memoria.Write(dados, 0, dados.Length);
			memoria.Seek(0, SeekOrigin.Begin);
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_supernova.EnviarLoteRpsSincronoResposta));
			// A reply whose root does not match the nfse_supernova type throws here.
			nfse_supernova.EnviarLoteRpsSincronoResposta respPrefeitura = (nfse_supernova.EnviarLoteRpsSincronoResposta)serializador.Deserialize(memoria);

			// CONVERTE PARA O FORMATO DA BELTARO
			nfsetipos.ConsultarLoteRpsResposta respBeltaro = ConverteEnviarLoteRpsSincronoResposta(respPrefeitura);

			// SERIALIZA O OBJETO
			memoria = new MemoryStream(512000);
			// The converted object is serialized as an nfsetipos ConsultarLoteRpsResposta, so the
			// synchronous send answers in the lot-query shape.
			serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
			serializador.Serialize(memoria, respBeltaro);

			// VOLTA PARA O INICIO DA MEMORIA
			memoria.Seek(0, SeekOrigin.Begin);

			// Coloca a memoria toda em uma variavel
			dados = new byte[memoria.Length];
			memoria.Read(dados, 0, (int)memoria.Length);

			// transforma em texto
			resposta = System.Text.Encoding.UTF8.GetString(dados);
		}

		/// <summary>
		/// Returns null when both the user and the password are present and not just whitespace.
		/// Otherwise it returns an E99 reply whose root is the operation name plus Resposta, with
		/// no namespace declaration.
		/// </summary>
		private string VerificaCredenciais(string operacao, tcCredenciais credenciais)
		{
			if (credenciais == null || credenciais.Usuario == null || credenciais.Usuario.Trim().Length == 0
					|| credenciais.Senha == null || credenciais.Senha.Trim().Length == 0)
			{
				return "<" + operacao + "Resposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
						"<Mensagem>Credenciais nao informadas</Mensagem>" +
						"<Correcao>Informe credenciais: usuario/senha</Correcao>" +
						"</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
			}
			else
				return null;
		}

		/// <summary>
		/// The regex replaces the text of every unprefixed, attribute-free Senha or FraseSecreta
		/// element with three asterisks, so &lt;Senha&gt;abc&lt;/Senha&gt; is logged as
		/// &lt;Senha&gt;***&lt;/Senha&gt;. Null passes through as null.
		/// </summary>
		private static string OcultaCredenciais(string xml)
		{
			if (xml == null)
				return null;
			return Regex.Replace(xml, "<(Senha|FraseSecreta)>[^<]*</", "<$1>***</");
		}

		/**********************************************************************************************/
		//
		// CONVERSAO DE OBJETOS DA PREFEITURA PARA BELTARO E VICE-VERSA
		//
		/**********************************************************************************************/
		public nfse_supernova.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{
			// Builds the municipal lot from the request: the lot header, and for each RPS its
			// identification, values, service, prestador, tomador and credentials. The loop runs
			// QuantidadeRps times and indexes ListaRps with the same counter, so the list must
			// hold at least that many entries; versao is fixed at 2.01.
			nfse_supernova.EnviarLoteRpsEnvio dest = new nfse_supernova.EnviarLoteRpsEnvio();

			dest.LoteRps = new nfse_supernova.tcLoteRps();
			dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
			dest.LoteRps.versao = "2.01";
			dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
			dest.LoteRps.CpfCnpj = new nfse_supernova.tcCpfCnpj();
			// Cnpj stays Cnpj and any other choice becomes Cpf; the document text in Item is
			// copied unchanged.
			dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ?
				nfse_supernova.ItemChoiceType.Cnpj : nfse_supernova.ItemChoiceType.Cpf;
			dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
			dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
			// The destination array size follows QuantidadeRps, which the send method's Id loop
			// also iterates.
			dest.LoteRps.ListaRps = new nfse_supernova.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
			for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
			{
				dest.LoteRps.ListaRps[i] = new nfse_supernova.tcDeclaracaoPrestacaoServico();
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_supernova.tcInfDeclaracaoPrestacaoServico();

				var d = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				var o = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				d.Rps = new nfse_supernova.tcInfRps();
				var dr = d.Rps;
				var or = o.Rps;
				d.Competencia = o.Competencia;
				d.Servico = new nfse_supernova.tcDadosServico();
				var ds = d.Servico;
				var os = o.Servico;

				// d.Rps
				dr.Id = or.Id;
				dr.IdentificacaoRps = new nfse_supernova.tcIdentificacaoRps();

				/**********************************************************************************************/
				// ALTERAÇÃO IMPLANTADA EM 16/04/2018
				var intNum = int.Parse(or.IdentificacaoRps.Numero);
				// Parsing as int and printing again strips leading zeros, and the loop then pads
				// to five digits: "0007" becomes "7" and then "00007", while "123456" stays as it
				// is. Non-numeric text throws FormatException. The send method builds each Rps Id
				// from this padded number.
				dr.IdentificacaoRps.Numero = intNum.ToString();
				while (dr.IdentificacaoRps.Numero.Length < 5)
				{
					dr.IdentificacaoRps.Numero = "0" + dr.IdentificacaoRps.Numero;
				}
				/**********************************************************************************************/

				dr.IdentificacaoRps.Serie = or.IdentificacaoRps.Serie;
				dr.IdentificacaoRps.Tipo = or.IdentificacaoRps.Tipo;
				dr.DataEmissao = or.DataEmissao;
				dr.Status = or.Status;
				// The substituted RPS is never sent.
				dr.RpsSubstituido = null;
				d.RegimeEspecialTributacaoSpecified = o.RegimeEspecialTributacaoSpecified;
				d.RegimeEspecialTributacao = o.RegimeEspecialTributacao;
				d.OptanteSimplesNacional = o.OptanteSimplesNacional;
				d.IncentivoFiscal = o.IncentivoFiscal;

				// d.Servico
				ds.Valores = new nfse_supernova.tcValoresDeclaracaoServico();
				var dsv = ds.Valores;
				var osv = os.Valores;
				dsv.ValorServicos = osv.ValorServicos;
				dsv.ValorDeducoes = osv.ValorDeducoes;
				dsv.ValorDeducoesSpecified = osv.ValorDeducoesSpecified;
				dsv.ValorPis = osv.ValorPis;
				dsv.ValorPisSpecified = osv.ValorPisSpecified;
				dsv.ValorCofins = osv.ValorCofins;
				dsv.ValorCofinsSpecified = osv.ValorCofinsSpecified;
				dsv.ValorInss = osv.ValorInss;
				dsv.ValorInssSpecified = osv.ValorInssSpecified;
				dsv.ValorIr = osv.ValorIr;
				dsv.ValorIrSpecified = osv.ValorIrSpecified;
				dsv.ValorCsll = osv.ValorCsll;
				dsv.ValorCsllSpecified = osv.ValorCsllSpecified;
				dsv.OutrasRetencoes = osv.OutrasRetencoes;
				dsv.OutrasRetencoesSpecified = osv.OutrasRetencoesSpecified;
				dsv.ValorIss = osv.ValorIss;
				dsv.ValorIssSpecified = osv.ValorIssSpecified;
				dsv.Aliquota = osv.Aliquota;
				dsv.AliquotaSpecified = osv.AliquotaSpecified;
				dsv.DescontoIncondicionado = osv.DescontoIncondicionado;
				dsv.DescontoIncondicionadoSpecified = osv.DescontoIncondicionadoSpecified;
				dsv.DescontoCondicionado = osv.DescontoCondicionado;
				dsv.DescontoCondicionadoSpecified = osv.DescontoCondicionadoSpecified;

				ds.IssRetido = os.IssRetido;
				ds.ResponsavelRetencao = os.ResponsavelRetencao;
				ds.ItemListaServico = os.ItemListaServico;
				ds.CodigoCnaeSpecified = os.CodigoCnaeSpecified;
				// CodigoCnae is printed and left-padded with zeros to seven characters, so 123456
				// becomes "0123456"; ConverteNfse reverses this with Convert.ToInt32.
				ds.CodigoCnae = os.CodigoCnae.ToString();
				while (ds.CodigoCnae.Length < 7)
				{
					ds.CodigoCnae = '0' + ds.CodigoCnae;
				}

				ds.CodigoTributacaoMunicipio = os.CodigoTributacaoMunicipio;
				ds.Discriminacao = os.Discriminacao;
				ds.CodigoMunicipio = os.CodigoMunicipio;
				ds.CodigoPais = os.CodigoPais;
				ds.ExigibilidadeISS = os.ExigibilidadeISS;
				ds.MunicipioIncidencia = os.MunicipioIncidencia;
				ds.MunicipioIncidenciaSpecified = os.MunicipioIncidenciaSpecified;
				ds.NumeroProcesso = os.NumeroProcesso;

				// d.Prestador
				d.Prestador = new nfse_supernova.tcIdentificacaoPrestador();
				d.Prestador.CpfCnpj = new nfse_supernova.tcCpfCnpj();
				d.Prestador.CpfCnpj.ItemElementName =
						(o.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
						? nfse_supernova.ItemChoiceType.Cnpj : nfse_supernova.ItemChoiceType.Cpf;
				d.Prestador.CpfCnpj.Item = o.Prestador.CpfCnpj.Item;
				d.Prestador.InscricaoMunicipal = o.Prestador.InscricaoMunicipal;

				// d.Tomador
				if (o.Tomador != null)
				{
					// The tomador's identification, CpfCnpj, address and contact are each created
					// only when present in the source, so absent parts stay null in the
					// destination.
					d.Tomador = new nfse_supernova.tcDadosTomador();
					var dt = d.Tomador;
					var ot = o.Tomador;
					if (ot.IdentificacaoTomador != null)
					{
						dt.IdentificacaoTomador = new nfse_supernova.tcIdentificacaoTomador();
						if (ot.IdentificacaoTomador.CpfCnpj != null)
						{
							dt.IdentificacaoTomador.CpfCnpj = new nfse_supernova.tcCpfCnpj();
							dt.IdentificacaoTomador.CpfCnpj.ItemElementName =
								(ot.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
									? nfse_supernova.ItemChoiceType.Cnpj : nfse_supernova.ItemChoiceType.Cpf;
							dt.IdentificacaoTomador.CpfCnpj.Item = ot.IdentificacaoTomador.CpfCnpj.Item;
						}
						dt.IdentificacaoTomador.InscricaoMunicipal = ot.IdentificacaoTomador.InscricaoMunicipal;
					}
					dt.RazaoSocial = ot.RazaoSocial;
					if (ot.Endereco != null)
					{
						dt.Endereco = new nfse_supernova.tcEndereco();
						dt.Endereco.Endereco = ot.Endereco.Endereco;
						dt.Endereco.Numero = ot.Endereco.Numero;
						dt.Endereco.Complemento = ot.Endereco.Complemento;
						dt.Endereco.Bairro = ot.Endereco.Bairro;
						dt.Endereco.CodigoMunicipioSpecified = ot.Endereco.CodigoMunicipioSpecified;
						dt.Endereco.CodigoMunicipio = ot.Endereco.CodigoMunicipio;
						dt.Endereco.Uf = ot.Endereco.Uf;
						// Whenever an address is present, the country code is marked as specified,
						// so it is always serialized.
						dt.Endereco.CodigoPaisSpecified = true;

						// TRATAMENTO DE CODIGO DE PAIS - PEGANDO DO XML, CAO NULO PASSO 1058
						int codPais = 1058;
						// The country code comes from the first ComplementoServicos entry for
						// every RPS, not from the tomador address. A null or non-numeric value
						// leaves 1058 in place, because a failed TryParse is followed by restoring
						// that value.
						if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
						{
							if (int.TryParse(orig.ComplementoServicos[0].Servico.CodigoPais, out codPais))
							{
								dt.Endereco.CodigoPais = codPais;
							}
							else
								codPais = 1058;
						}
						////////////////////////////////////////////////////////////////////////
						dt.Endereco.CodigoPais = codPais;
						dt.Endereco.Cep = ot.Endereco.Cep;
					}
					if (ot.Contato != null)
					{
						dt.Contato = new nfse_supernova.tcContato();
						dt.Contato.Telefone = ot.Contato.Telefone;
						dt.Contato.Email = ot.Contato.Email;
					}
				}

				// Intermediario is never sent.
				d.Intermediario = null;

				// Credentials are copied into every RPS prestador: Usuario goes into FraseSecreta
				// and Senha into Senha.
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.FraseSecreta = orig.Credenciais.Usuario;
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.Senha = orig.Credenciais.Senha;
				// Ambiente "p" gives 1, and every other value gives 2.
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Producao = (orig.Ambiente.Equals("p")) ? (sbyte)1 : (sbyte)2;
			}

			return dest;
		}

		/// <summary>
		/// Copies the choice items position by position. NumeroLote, DataRecebimento and Protocolo
		/// are copied unchanged, and Protocolo is also stored in the protocolo field. A
		/// ListaMensagemRetorno is converted only while no Protocolo has appeared earlier in the
		/// items; a skipped one leaves a null item at that position.
		/// </summary>
		private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_supernova.EnviarLoteRpsResposta orig)
		{
			nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
			protocolo = "";

			dest.Items = new object[orig.Items.Length];
			dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
			for (int i = 0; i < orig.Items.Length; i++)
			{
				if (orig.ItemsElementName[i] == nfse_supernova.ItemsChoiceType3.NumeroLote)
				{
					dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
					dest.Items[i] = orig.Items[i];
				}
				else if (orig.ItemsElementName[i] == nfse_supernova.ItemsChoiceType3.DataRecebimento)
				{
					dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
					dest.Items[i] = orig.Items[i];
				}
				else if (orig.ItemsElementName[i] == nfse_supernova.ItemsChoiceType3.Protocolo)
				{
					dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
					dest.Items[i] = orig.Items[i];
					// Cast to string, so the service's Protocolo item must be text.
					protocolo = (string)orig.Items[i];
				}
				else if (orig.ItemsElementName[i] == nfse_supernova.ItemsChoiceType3.ListaMensagemRetorno)
				{
					if (protocolo == "")
					{
						nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
						// ConverteListaMensagemRetorno fills the destination even for an empty
						// source, adding a single E98 message.
						ConverteListaMensagemRetorno((nfse_supernova.ListaMensagemRetorno)orig.Items[i], lista);
						if (lista.MensagemRetorno != null)
						{
							dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
							dest.Items[i] = lista;
						}
					}
				}
			}

			return dest;
		}

		/// <summary>
		/// Picks the conversion by the runtime type of Item. Both kinds of message list give
		/// Situacao 3, and a note list gives Situacao 4 with one CompNfse converted by
		/// ConverteNfse. Any other type leaves Item null and Situacao at its default.
		/// </summary>
		private nfsetipos.ConsultarLoteRpsResposta ConverteEnviarLoteRpsSincronoResposta(nfse_supernova.EnviarLoteRpsSincronoResposta orig)
		{
			nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

			if (orig.Item.GetType() == typeof(nfse_supernova.ListaMensagemRetorno))
			{
				dest.Situacao = 3;
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_supernova.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}
			else if (orig.Item.GetType() == typeof(nfse_supernova.ListaMensagemRetornoLote))
			{
				dest.Situacao = 3;
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetornoLote((nfse_supernova.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}
			else if (orig.Item.GetType() == typeof(nfse_supernova.EnviarLoteRpsSincronoRespostaListaNfse))
			{
				dest.Situacao = 4;
				dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
				nfsetipos.tcCompNfse[] listaNfse = new nfsetipos.tcCompNfse[1];
				listaNfse[0] = new nfsetipos.tcCompNfse();
				nfse_supernova.EnviarLoteRpsSincronoRespostaListaNfse c = (nfse_supernova.EnviarLoteRpsSincronoRespostaListaNfse)orig.Item;
				listaNfse[0].Nfse = new nfsetipos.tcNfse();
				// The converted note's version text is fixed at 2.00.
				listaNfse[0].Nfse.versao = "2.00";
				listaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
				nfse_supernova.tcInfNfse nfseOrig = c.CompNfse.Nfse.InfNfse;
				nfsetipos.tcInfNfse nfseDest = listaNfse[0].Nfse.InfNfse;
				ConverteNfse(nfseOrig, nfseDest);
				((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listaNfse;
			}

			return dest;
		}

		/// <summary>
		/// Copies the prestador identity and the protocol, choosing Cnpj or Cpf as the send
		/// converter does, and puts Usuario into FraseSecreta and Senha into Senha.
		/// </summary>
		public nfse_supernova.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
		{
			nfse_supernova.ConsultarLoteRpsEnvio dest = new nfse_supernova.ConsultarLoteRpsEnvio();
			dest.Prestador = new nfse_supernova.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new nfse_supernova.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ?
				nfse_supernova.ItemChoiceType.Cnpj : nfse_supernova.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
			dest.Prestador.FraseSecreta = orig.Credenciais.Usuario;
			dest.Prestador.Senha = orig.Credenciais.Senha;
			return dest;
		}

		/// <summary>
		/// Copies Situacao and converts Item by its runtime type; for a note list only the first
		/// CompNfse is converted, so further notes are dropped.
		/// </summary>
		public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_supernova.ConsultarLoteRpsResposta orig)
		{
			nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

			dest.Situacao = orig.Situacao;

			// Logs the runtime type name of Item.
			Log.WriteLine(orig.Item.GetType().Name);
			if (orig.Item.GetType() == typeof(nfse_supernova.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_supernova.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}

			if (orig.Item.GetType() == typeof(nfse_supernova.ListaMensagemRetornoLote))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetornoLote((nfse_supernova.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}
			else if (orig.Item.GetType() == typeof(nfse_supernova.ConsultarLoteRpsRespostaListaNfse))
			{
				dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
				nfsetipos.tcCompNfse[] listaNfse = new nfsetipos.tcCompNfse[1];
				listaNfse[0] = new nfsetipos.tcCompNfse();
				nfse_supernova.ConsultarLoteRpsRespostaListaNfse c = (nfse_supernova.ConsultarLoteRpsRespostaListaNfse)orig.Item;
				listaNfse[0].Nfse = new nfsetipos.tcNfse();
				listaNfse[0].Nfse.versao = "2.00";
				listaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
				nfse_supernova.tcInfNfse nfseOrig = c.CompNfse[0].Nfse.InfNfse;
				nfsetipos.tcInfNfse nfseDest = listaNfse[0].Nfse.InfNfse;
				ConverteNfse(nfseOrig, nfseDest);
				((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listaNfse;
			}
			return dest;
		}

		/// <summary>
		/// Builds the RPS query from the prestador identity, the RPS identification and the
		/// credentials.
		/// </summary>
		public nfse_supernova.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
		{
			nfse_supernova.ConsultarNfseRpsEnvio dest = new nfse_supernova.ConsultarNfseRpsEnvio();
			dest.Prestador = new nfse_supernova.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new nfse_supernova.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ?
					nfse_supernova.ItemChoiceType.Cnpj : nfse_supernova.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
			dest.IdentificacaoRps = new nfse_supernova.tcIdentificacaoRps();
			// PadLeft only adds zeros: "42" becomes "00042", "0042" also becomes "00042", and
			// numbers of five or more characters are kept. Unlike in the lot converter, the text
			// is not parsed.
			dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.PadLeft(5, '0');
			dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
			dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
			dest.Prestador.FraseSecreta = orig.Credenciais.Usuario;
			dest.Prestador.Senha = orig.Credenciais.Senha;
			return dest;
		}

		/// <summary>
		/// Converts a message list or a single CompNfse; a CompNfse goes through ConverteNfse and
		/// gets versao 2.00.
		/// </summary>
		public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_supernova.ConsultarNfseRpsResposta orig)
		{
			nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

			// Logs the runtime type of Item behind a fixed prefix.
			Log.WriteLine("Beto " + orig.Item.GetType().ToString());
			if (orig.Item.GetType() == typeof(nfse_supernova.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_supernova.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}

			if (orig.Item.GetType() == typeof(nfse_supernova.tcCompNfse))
			{
				nfsetipos.tcCompNfse retorno = new nfsetipos.tcCompNfse();
				retorno.Nfse = new nfsetipos.tcNfse();
				retorno.Nfse.InfNfse = new nfsetipos.tcInfNfse();
				nfse_supernova.tcInfNfse NfseOrig = ((nfse_supernova.tcCompNfse)orig.Item).Nfse.InfNfse;
				nfsetipos.tcInfNfse NfseDest = retorno.Nfse.InfNfse;
				ConverteNfse(NfseOrig, NfseDest);
				retorno.Nfse.versao = "2.00";
				dest.Item = retorno;
			}


			return dest;
		}

		/// <summary>
		/// Builds the range query from the prestador identity, the range, the page and the
		/// credentials.
		/// </summary>
		public nfse_supernova.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
		{
			nfse_supernova.ConsultarNfseFaixaEnvio dest = new nfse_supernova.ConsultarNfseFaixaEnvio();
			dest.Prestador = new nfse_supernova.tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new nfse_supernova.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ?
					nfse_supernova.ItemChoiceType.Cnpj : nfse_supernova.ItemChoiceType.Cpf;
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
			dest.Faixa = new nfse_supernova.ConsultarNfseFaixaEnvioFaixa();

			if(!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item))
			{
				dest.Faixa.NumeroNfseInicial = Funcoes.FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
			}
            else dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
			dest.Faixa.NumeroNfseFinal = dest.Faixa.NumeroNfseInicial;
			// Both range numbers are taken from their eighth character on, so "1234567890" becomes
			// "890". A number of exactly seven characters becomes empty, and a shorter one throws
			// ArgumentOutOfRangeException.
			dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(7);
			dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Substring(7);
			// The page number is passed through unchanged.
			dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
			dest.Prestador.FraseSecreta = orig.Credenciais.Usuario;
			dest.Prestador.Senha = orig.Credenciais.Senha;
			return dest;
		}

		/// <summary>
		/// Converts a message list, or the first note of the range list, in the same way as the lot
		/// query reply.
		/// </summary>
		public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_supernova.ConsultarNfseFaixaResposta orig)
		{
			nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

			if (orig.Item.GetType() == typeof(nfse_supernova.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_supernova.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}

            if (orig.Item.GetType() == typeof(nfse_supernova.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] listaNfse = new nfsetipos.tcCompNfse[1];
                listaNfse[0] = new nfsetipos.tcCompNfse();
                nfse_supernova.ConsultarNfseFaixaRespostaListaNfse c = (nfse_supernova.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                listaNfse[0].Nfse = new nfsetipos.tcNfse();
                listaNfse[0].Nfse.versao = "2.00";
                listaNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_supernova.tcInfNfse nfseOrig = c.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = listaNfse[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }

            return dest;
		}

		/// <summary>
		/// Builds the cancellation request with Id, note identification and cancellation code;
		/// CodigoCancelamentoSpecified is set, so the code is always serialized.
		/// </summary>
		public nfse_supernova.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
		{
			nfse_supernova.CancelarNfseEnvio dest = new nfse_supernova.CancelarNfseEnvio();
			dest.Pedido = new nfse_supernova.tcPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento = new nfse_supernova.tcInfPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_supernova.tcIdentificacaoNfse();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_supernova.tcCpfCnpj();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName =
					(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ?
					nfse_supernova.ItemChoiceType.Cnpj : nfse_supernova.ItemChoiceType.Cpf;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
							orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
							orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
			// The number is cut from its eighth character on, as in the range query.
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero =
							orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(7);
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
							orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamento =
						orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

			return dest;
		}

		/// <summary>
		/// Converts a message list, or the first NfseCancelamento of a cancellation return. CpfCnpj
		/// is always labelled Cnpj, every T is removed from the note number, and DataHora is
		/// copied.
		/// </summary>
		public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_supernova.CancelarNfseResposta orig)
		{
			nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

			if (orig.Item.GetType() == typeof(nfse_supernova.ListaMensagemRetorno))
			{
				dest.Item = new nfsetipos.ListaMensagemRetorno();
				ConverteListaMensagemRetorno((nfse_supernova.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
			}

			if (orig.Item.GetType() == typeof(nfse_supernova.tcRetCancelamento))
			{
				nfse_supernova.tcRetCancelamento orig2 = (nfse_supernova.tcRetCancelamento)orig.Item;
				nfsetipos.RetCancelamento dest2 = new nfsetipos.RetCancelamento();
				dest2.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
				dest2.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
				dest2.NfseCancelamento[0].versao = orig2.NfseCancelamento[0].versao;
				nfsetipos.tcConfirmacaoCancelamento dest2Conf = new nfsetipos.tcConfirmacaoCancelamento();
				nfse_supernova.tcCancelamentoNfse orig2Can = orig2.NfseCancelamento[0];
				nfse_supernova.tcConfirmacaoCancelamento orig2Conf = orig2Can.Confirmacao;
				dest2Conf.Pedido = new nfsetipos.tcPedidoCancelamento();
				dest2Conf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
				dest2Conf.Pedido.InfPedidoCancelamento.Id = orig2Conf.Pedido.InfPedidoCancelamento.Id;
				dest2Conf.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig2Conf.Pedido.InfPedidoCancelamento.CodigoCancelamento;
				dest2Conf.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
				dest2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
				dest2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
				dest2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
				dest2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
							orig2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
				dest2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
							orig2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
				dest2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
							orig2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
				dest2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero =
							orig2Conf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Replace("T", "");
				dest2Conf.DataHora = orig2Conf.DataHora;
				///////////////////////////////////////////////////////////////
				dest2.NfseCancelamento[0].Confirmacao = dest2Conf;
				dest.Item = dest2;
			}

			return dest;
		}

		/**********************************************************************************************/
		//
		// CONVERTE OBJETOS COMUNS
		//
		/**********************************************************************************************/
		private void ConverteListaMensagemRetorno(nfse_supernova.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
		{
			// A missing or empty source list still yields one E98 message, so the destination
			// always ends with at least one message.
			if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
			{
				dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
				dest.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
				dest.MensagemRetorno[0].Codigo = "E98";
				dest.MensagemRetorno[0].Mensagem = "Verificar log do integrador: erro no retorno da prefeitura";
			}
			else
			{
				dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
				for (int i = 0; i < orig.MensagemRetorno.Length; i++)
				{
					dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
					// Code L19 is passed on as E10; other codes are copied.
					if (orig.MensagemRetorno[i].Codigo == "L19")
						dest.MensagemRetorno[i].Codigo = "E10";
					else
						dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;

					// A non-empty code with an empty message becomes an E99 message whose text is
					// the code from its fifth character on: code "A12-Falha" gives the message
					// "Falha". The check reads the original code, so it also overrides the L19
					// mapping; codes shorter than four characters throw, and a null message does
					// not enter this branch.
					if (orig.MensagemRetorno[i].Codigo != "" && orig.MensagemRetorno[i].Mensagem == "")
					{
						dest.MensagemRetorno[i].Codigo = "E99";
						dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Codigo.Substring(4);
					}
					else
					{
						dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
					}
					// Correcao is copied in both branches.
					dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
				}
			}
		}

		/// <summary>
		/// Unlike the plain list converter, an empty source leaves dest.MensagemRetorno untouched,
		/// and Correcao is not copied.
		/// </summary>
		private void ConverteListaMensagemRetornoLote(nfse_supernova.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetorno dest)
		{
			if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
				return;

			dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
			for (int i = 0; i < orig.MensagemRetorno.Length; i++)
			{
				dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
				dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
				dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
			}
		}

		/// <summary>
		/// Copies a municipal note into the nfsetipos model. Every T and every P in Id and Numero
		/// becomes 0, not only a leading one, so T0045 becomes 00045. PrestadorServico must be
		/// present. The declaration part is filled only when DeclaracaoPrestacaoServico exists, and
		/// some values are fixed: RPS Status 1, a prestador CpfCnpj labelled Cnpj, and null for the
		/// substituted note, other information, intermediary and construction data.
		/// </summary>
		private void ConverteNfse(nfse_supernova.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
		{
			nfseDest.Id = nfseOrig.Id.Replace("T", "0");
			nfseDest.Id = nfseDest.Id.Replace("P", "0");
			nfseDest.Numero = nfseOrig.Numero.Replace("T", "0");
			nfseDest.Numero = nfseDest.Numero.Replace("P", "0");
			nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
			nfseDest.DataEmissao = nfseOrig.DataEmissao;
			nfseDest.NfseSubstituida = null;
			nfseDest.OutrasInformacoes = null;
			if (nfseOrig.ValoresNfse != null)
			{
				nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
				nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
				nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
				nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
				nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
				nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
				nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
				nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
			}
			nfseDest.ValorCredito = nfseOrig.ValorCredito;
			nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
			////////////////////////////////////////////////////////////////////////

			if (nfseOrig.PrestadorServico.Endereco != null)
			{
				nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
				nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
				nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
				// Complemento is copied only when it is present and not empty.
				if (!string.IsNullOrEmpty(nfseOrig.PrestadorServico.Endereco.Complemento))
				{
					nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
				}
				nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
				nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
				nfseDest.EnderecoPrestadorServico.CodigoPais = nfseOrig.PrestadorServico.Endereco.CodigoPais;
				nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.PrestadorServico.Endereco.CodigoPaisSpecified;
				nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
			}
			if (nfseOrig.OrgaoGerador != null)
			{
				nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
				nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
				nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
			}

			// A note without a declaration returns here, after the header, values, address and
			// generating-body fields.
			if (nfseOrig.DeclaracaoPrestacaoServico == null)
				return;
			nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
			nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
			nfsetipos.tcInfDeclaracaoPrestacaoServico infDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
			nfse_supernova.tcInfDeclaracaoPrestacaoServico infOrig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
			infDest.Rps = new nfsetipos.tcInfRps();
			infDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
			infDest.Rps.IdentificacaoRps.Numero = infOrig.Rps.IdentificacaoRps.Numero;
			infDest.Rps.IdentificacaoRps.Serie = infOrig.Rps.IdentificacaoRps.Serie;
			infDest.Rps.IdentificacaoRps.Tipo = infOrig.Rps.IdentificacaoRps.Tipo;
			infDest.Rps.DataEmissao = infOrig.Rps.DataEmissao;
			infDest.Rps.Status = 1;
			infDest.Rps.RpsSubstituido = null;

			infDest.Competencia = infOrig.Competencia;

			if (infOrig.Servico != null)
			{
				infDest.Servico = new nfsetipos.tcDadosServico();

				var sO = infOrig.Servico;
				var sD = infDest.Servico;

				if (sO.Valores != null)
				{
					infDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();

					var vO = sO.Valores;
					var vD = sD.Valores;

					vD.ValorServicos = vO.ValorServicos;
					vD.ValorDeducoesSpecified = vO.ValorDeducoesSpecified;
					vD.ValorDeducoes = vO.ValorDeducoes;
					vD.ValorPisSpecified = vO.ValorPisSpecified;
					vD.ValorPis = vO.ValorPis;
					vD.ValorCofinsSpecified = vO.ValorCofinsSpecified;
					vD.ValorCofins = vO.ValorCofins;
					vD.ValorInssSpecified = vO.ValorInssSpecified;
					vD.ValorInss = vO.ValorInss;
					vD.ValorIrSpecified = vO.ValorIrSpecified;
					vD.ValorIr = vO.ValorIr;
					vD.ValorCsllSpecified = vO.ValorCsllSpecified;
					vD.ValorCsll = vO.ValorCsll;
					vD.OutrasRetencoesSpecified = vO.OutrasRetencoesSpecified;
					vD.OutrasRetencoes = vO.OutrasRetencoes;
					vD.ValorIssSpecified = vO.ValorIssSpecified;
					vD.ValorIss = vO.ValorIss;
					vD.AliquotaSpecified = vO.AliquotaSpecified;
					vD.Aliquota = vO.Aliquota;
					vD.DescontoIncondicionadoSpecified = vO.DescontoIncondicionadoSpecified;
					vD.DescontoIncondicionado = vO.DescontoIncondicionado;
					vD.DescontoCondicionadoSpecified = vO.DescontoCondicionadoSpecified;
					vD.DescontoCondicionado = vO.DescontoCondicionado;
				}

				sD.IssRetido = sO.IssRetido;
				// ResponsavelRetencao counts as specified only when it is not zero.
				sD.ResponsavelRetencaoSpecified = sO.ResponsavelRetencao != 0;
				sD.ResponsavelRetencao = sO.ResponsavelRetencao;
				sD.ItemListaServico = sO.ItemListaServico;
				sD.CodigoCnaeSpecified = sO.CodigoCnaeSpecified;
				// Reverses the zero padding of the send converter: "0123456" becomes 123456. A
				// null string gives 0, and non-numeric text throws FormatException.
				sD.CodigoCnae = Convert.ToInt32(sO.CodigoCnae);
				sD.CodigoTributacaoMunicipio = sO.CodigoTributacaoMunicipio;
				sD.Discriminacao = sO.Discriminacao;
				sD.CodigoMunicipio = sO.CodigoMunicipio;
				sD.CodigoPais = sO.CodigoPais;
				sD.ExigibilidadeISS = sO.ExigibilidadeISS;
				sD.MunicipioIncidenciaSpecified = sO.MunicipioIncidenciaSpecified;
				sD.MunicipioIncidencia = sO.MunicipioIncidencia;
				sD.NumeroProcesso = sO.NumeroProcesso;
			}

			if (infOrig.Prestador != null)
			{
				infDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
				infDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
				infDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
				infDest.Prestador.CpfCnpj.Item = infOrig.Prestador.CpfCnpj.Item;
				infDest.Prestador.InscricaoMunicipal = infOrig.Prestador.InscricaoMunicipal;
			}

			if (infOrig.Tomador != null)
			{
				infDest.Tomador = new nfsetipos.tcDadosTomador();
				// When Tomador exists, its IdentificacaoTomador and CpfCnpj in the source must
				// exist too, because they are read without checks.
				infDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
				infDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();

				infDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
								(infOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_supernova.ItemChoiceType.Cnpj)
										? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
				infDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = infOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
				infDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = infOrig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
				infDest.Tomador.RazaoSocial = infOrig.Tomador.RazaoSocial;
				if (infOrig.Tomador.Endereco != null)
				{
					infDest.Tomador.Endereco = new nfsetipos.tcEndereco();
					infDest.Tomador.Endereco.Endereco = infOrig.Tomador.Endereco.Endereco;
					infDest.Tomador.Endereco.Numero = infOrig.Tomador.Endereco.Numero;
					infDest.Tomador.Endereco.Complemento = infOrig.Tomador.Endereco.Complemento;
					infDest.Tomador.Endereco.Bairro = infOrig.Tomador.Endereco.Bairro;
					infDest.Tomador.Endereco.CodigoMunicipioSpecified = infOrig.Tomador.Endereco.CodigoMunicipioSpecified;
					infDest.Tomador.Endereco.CodigoMunicipio = infOrig.Tomador.Endereco.CodigoMunicipio;
					infDest.Tomador.Endereco.Uf = infOrig.Tomador.Endereco.Uf;
					infDest.Tomador.Endereco.CodigoPaisSpecified = infOrig.Tomador.Endereco.CodigoPaisSpecified;
					infDest.Tomador.Endereco.CodigoPais = infOrig.Tomador.Endereco.CodigoPais;
					infDest.Tomador.Endereco.Cep = infOrig.Tomador.Endereco.Cep.ToString();
				}
				if (infOrig.Tomador.Contato != null)
				{
					infDest.Tomador.Contato = new nfsetipos.tcContato();
					infDest.Tomador.Contato.Email = infOrig.Tomador.Contato.Email;
					infDest.Tomador.Contato.Telefone = infOrig.Tomador.Contato.Telefone;
				}
			}

			infDest.Intermediario = null;
			infDest.ConstrucaoCivil = null;

			infDest.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
			infDest.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
			infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
			infDest.IncentivoFiscal = infOrig.IncentivoFiscal;
		}

		/// <summary>
		/// Reshapes the raw note query reply through ordered string edits and then one XML pass.
		/// The edits wrap the Rps content, remove the environment letter from numbers, drop several
		/// empty elements and add versao to Nfse. They also remove the first CodigoControle and
		/// Versao elements, insert fixed Senha, FraseSecreta and Producao elements, and empty the
		/// third InscricaoMunicipal. The text must stay well-formed, since it is parsed near the
		/// end.
		/// </summary>
		private string ConverteResposta(string resp, string letraAmbiente, string consulta)
		{
			// PDV
			if (resp.Contains("<DeclaracaoPrestacaoServico><Rps"))
			{
				// The same wrapping as in the synchronous send, here with line breaks after the
				// inserted tags.
				resp = resp.Replace("<DeclaracaoPrestacaoServico>", "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>\n");
				resp = resp.Replace("</DeclaracaoPrestacaoServico>", "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>\n");
			}

			// Runs once over the whole text: with letter T, <Numero>T0012 becomes <Numero>00012.
			resp = resp.Replace("<Numero>" + letraAmbiente + "0", "<Numero>00");
			resp = resp.Replace("<CodigoPais></CodigoPais>", "");

			// Applies only when a ListaMensagemRetorno exists and none has MensagemRetorno
			// directly after its opening tag; every ListaMensagemRetorno then gets one
			// MensagemRetorno around its whole content.
			if (resp.IndexOf("<ListaMensagemRetorno>") != -1 && resp.IndexOf("<ListaMensagemRetorno><MensagemRetorno>") == -1)
			{
				resp = resp.Replace("<ListaMensagemRetorno>", "<ListaMensagemRetorno>\n<MensagemRetorno>\n");
				resp = resp.Replace("</ListaMensagemRetorno>", "</MensagemRetorno>\n</ListaMensagemRetorno>\n");
			}

			// Every unattributed <Nfse> opening tag gains versao="2.00".
			resp = resp.Replace("<Nfse>", "<Nfse versao=\"2.00\">\n");
			resp = resp.Replace("<Numero></Numero>", "");
			resp = resp.Replace("<Complemento></Complemento>", "");
			resp = resp.Replace("<CodigoMunicipio></CodigoMunicipio>", "");
			// When no CodigoVerificacao exists, an empty one is placed before each CodigoControle,
			// so it survives the CodigoControle removal below.
			if (!resp.Contains("<CodigoVerificacao>"))
			{
				resp = resp.Replace("<CodigoControle>", "<CodigoVerificacao></CodigoVerificacao>\n<CodigoControle>");
			}
			resp = resp.Replace("<Servico/>", "<Servico>\n");
			resp = resp.Replace("<CodigoTributacaoMunicipio></CodigoTributacaoMunicipio>", "");
			resp = resp.Replace("<MunicipioIncidencia></MunicipioIncidencia>", "");
			resp = resp.Replace("<NumeroProcesso></NumeroProcesso>", "");

			resp = resp.Replace("<Telefone></Telefone>", "");
			resp = resp.Replace("<Email></Email>", "");
			resp = resp.Replace("<Contato></Contato>", "");

			// The only caller passes ConsultarNfseResposta, so the ListaNfse wrapper is kept.
			if (consulta != "ConsultarLoteRpsResposta" && consulta != "ConsultarNfseResposta")
			{
				resp = resp.Replace("<ListaNfse>", "");
				resp = resp.Replace("</ListaNfse>", "");
			}


			// Removes only the first CodigoControle element; 17 is the length of
			// "</CodigoControle>", so the cut resumes right after its closing tag.
			int posIni = resp.IndexOf("<CodigoControle>");
			int posFin = resp.IndexOf("</CodigoControle>");
			if (posIni != -1 && posFin != -1)
			{
				resp = resp.Substring(0, posIni) + resp.Substring(posFin + 17);
			}

			// Fixed Senha and FraseSecreta elements are added only where the closing tag is
			// directly followed by RazaoSocial or Tomador, and Producao 2 is added before each
			// closing InfDeclaracaoPrestacaoServico.
			resp = resp.Replace("</IdentificacaoPrestador><RazaoSocial>", "<Senha>123456</Senha><FraseSecreta>123456</FraseSecreta></IdentificacaoPrestador><RazaoSocial>");
			resp = resp.Replace("</Prestador><Tomador>", "<Senha>123456</Senha><FraseSecreta>123456</FraseSecreta></Prestador><Tomador>");
			resp = resp.Replace("</InfDeclaracaoPrestacaoServico>", "<Producao>2</Producao></InfDeclaracaoPrestacaoServico>");

			// The same cut for the first Versao element, where 9 is the length of "</Versao>".
			posIni = resp.IndexOf("<Versao>");
			posFin = resp.IndexOf("</Versao>");
			if (posIni != -1 && posFin != -1)
			{
				resp = resp.Substring(0, posIni) + resp.Substring(posFin + 9);
			}

			XmlDocument xd = new XmlDocument();
			// Malformed text left by the edits throws XmlException to the caller.
			xd.LoadXml(resp);
			if (xd != null)
			{
				XmlNodeList nlist = xd.GetElementsByTagName("InscricaoMunicipal");
				// The indexer returns null when there are fewer than three InscricaoMunicipal
				// elements, and then nothing changes. Otherwise the third one in document order is
				// emptied, and the two replacements drop its tags when it lies between
				// IdentificacaoTomador and RazaoSocial:
				// </IdentificacaoTomador><InscricaoMunicipal></InscricaoMunicipal><RazaoSocial>
				// becomes </IdentificacaoTomador><RazaoSocial>.
				if (nlist[2] != null)
				{
					nlist[2].InnerText = "";
					// Only in this case is the text written back from the parsed document, which
					// was loaded without PreserveWhitespace, so whitespace-only text between
					// elements, such as the inserted line breaks, is dropped.
					resp = xd.OuterXml;
					resp = resp.Replace("</IdentificacaoTomador><InscricaoMunicipal>", "</IdentificacaoTomador>");
					resp = resp.Replace("</InscricaoMunicipal><RazaoSocial>", "<RazaoSocial>");
				}

			}

			return resp;
		}

		/// <summary>
		/// Error reply used by the catch blocks around proxy calls, with its root named after the
		/// operation, Situacao 2 and one E99 message. Because it has no Protocolo and no Numero,
		/// the send and query methods take their error paths.
		/// </summary>
		private string XMLErro(string operacao)
		{
			return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao>" +
						"<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
						"<Mensagem>Erro acesso a prefeitura</Mensagem>" +
						"<Correcao>Verificar log do integrador</Correcao>" +
						"</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
		}

		/// <summary>
		/// Returns false when the reply has any ListaMensagemRetorno, in any namespace. Otherwise
		/// it returns true when an NfseCancelamento exists, writing into RespostaCancelamento a
		/// CancelarNfseResposta that wraps the first one's inner XML in RetCancelamento and
		/// NfseCancelamento versao 2.00. RespostaCancelamento is left unchanged whenever false is
		/// returned, and a resposta that is not XML throws.
		/// </summary>
		public bool NotaCancelada(string resposta, ref string RespostaCancelamento)
		{
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(resposta);
			XmlNodeList nlresposta = xd.GetElementsByTagName("ListaMensagemRetorno", "*");
			// deu erro, não pode estar cancelada
			if (nlresposta != null && nlresposta.Count > 0)
			{
				return false;
			}

			// busca o NfsCancelamento se não tiver erro
			XmlNodeList nlresposta2 = xd.GetElementsByTagName("NfseCancelamento", "*");
			if (nlresposta2 != null && nlresposta2.Count > 0)
			{
				RespostaCancelamento = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
				"<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
				"\n <RetCancelamento>\n" +
				"  <NfseCancelamento versao=\"2.00\">\n" +
				nlresposta2[0].InnerXml +
				"\n  </NfseCancelamento>\n" +
				" </RetCancelamento>\n" +
				"</CancelarNfseResposta>";
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Builds the RetCancelamento fragment that the cancellation method places under its
		/// CancelarNfseResposta root. The note number goes through retornaNumeroNfse, the prestador
		/// document is always written as Cnpj, and DataHora is the current local time without an
		/// offset.
		/// </summary>
		private string MontaRetCancelamento(BeltaroCancelarNfseEnvio envio)
		{
			///
			// Variáveis necessárias para montagem do Retorno da Nota
			//	- Número da NFSE;
			//	- CNPJ da PRESTADORA;
			// - Inscrição Municipal (vir do Integrador)
			// - Código do Municipio (vir do Integrador)
			//	- Data de Cancelamento;
			//	-	(Código de Cancelamento) SEMPRE 2;
			///

			string numeroNfse = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
			string cnpjPrestadora = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			string dataEmissao = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			// Uses the number as the caller sent it, not the seven-character cut that
			// ConverteCancelarNfseEnvio applies.
			string numNFSE = Funcoes.FunGenericas.retornaNumeroNfse(numeroNfse);

			return "<RetCancelamento>\n" +
													" <NfseCancelamento versao=\"2.00\">\n" +
													"  <Confirmacao>\n" +
													"   <Pedido>\n" +
													"    <InfPedidoCancelamento>\n" +
													"     <IdentificacaoNfse>\n" +
													"      <Numero>" + numNFSE + "</Numero>\n" +
													"      <CpfCnpj>\n" +
													"        <Cnpj>" + cnpjPrestadora + "</Cnpj>\n" +
													"      </CpfCnpj>\n" +
													"      <InscricaoMunicipal>" +
													envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
													"</InscricaoMunicipal>\n" +
													"      <CodigoMunicipio>" +
													envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio +
													"</CodigoMunicipio>\n" +
													"     </IdentificacaoNfse>\n" +
													"     <CodigoCancelamento>2</CodigoCancelamento>\n" +
													"    </InfPedidoCancelamento>\n" +
													"   </Pedido>\n" +
													"   <DataHora>" + dataEmissao + "</DataHora>\n" +
													"  </Confirmacao>\n" +
													" </NfseCancelamento>\n" +
													"</RetCancelamento>\n";
		}

		/// <summary>
		/// Parses the text with the exact pattern in the invariant culture, then prints it without
		/// fractions or offset. With the default DateTimeStyles, a parsed offset is first converted
		/// to the machine's local time, so T10:00:00.000-03:00 comes out as T13:00:00 on a machine
		/// running at UTC. Text that does not match the pattern throws FormatException.
		/// </summary>
		public static string FormatDateTime(string originalString, string inputFormat)
		{
			return DateTime.ParseExact(originalString, inputFormat, System.Globalization.CultureInfo.InvariantCulture)
							.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
