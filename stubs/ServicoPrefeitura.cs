// Stand-in for the municipal NFS-e web service (the municipality's server, which can't be had here).
// It answers the six SOAP operations of proxy.IssDigitalControllerService and keeps the lots and the
// NFS-e it issues in memory; its prestadores come from prestadores.xml. Run: mono ServicoPrefeitura.exe URL
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace stubs
{
	public class ServicoPrefeitura
	{
		private const string NS = "http://www.abrasf.org.br/nfse.xsd";
		private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

		private class Nota
		{
			public string Cnpj, Protocolo, Rps, Numero, Comp;
			public bool Cancelada;
		}

		/// <summary>
		/// Finds the referenced element by its Id attribute, also where the id is a number; as
		/// SignedXml's own lookup does, it refuses an id that several elements hold.
		/// </summary>
		private class Verificador : SignedXml
		{
			public Verificador(XmlDocument documento) : base(documento)
			{
			}

			public override XmlElement GetIdElement(XmlDocument documento, string id)
			{
				List<XmlElement> elementos = documento.SelectNodes("//*[@Id]").OfType<XmlElement>().Where(e => e.GetAttribute("Id") == id).ToList();
				if (elementos.Count > 1)
					throw new CryptographicException("Malformed reference element.");
				return elementos.FirstOrDefault();
			}
		}

		private readonly HttpListener ouvinte = new HttpListener();
		private readonly XmlDocument prestadores = new XmlDocument();
		private readonly List<Nota> notas = new List<Nota>();
		private int protocolos, numeros;

		public ServicoPrefeitura(string url)
		{
			prestadores.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prestadores.xml"));
			ouvinte.Prefixes.Add(url);
			ouvinte.Start();
		}

		public static void Main(string[] args)
		{
			ServicoPrefeitura servico = new ServicoPrefeitura(args[0]);
			Console.WriteLine("Servico da prefeitura (substituto) em " + args[0]);
			servico.Atende();
		}

		/// <summary>
		/// Answers the SOAP requests, one at a time; a request it cannot parse gets a SOAP fault.
		/// </summary>
		public void Atende()
		{
			while (true)
			{
				HttpListenerContext contexto = ouvinte.GetContext();
				string corpo;
				try
				{
					XmlDocument envelope = new XmlDocument();
					envelope.Load(contexto.Request.InputStream);
					XmlElement operacao = (XmlElement)envelope.GetElementsByTagName("Body", SOAP)[0].FirstChild;
					XmlDocument pedido = new XmlDocument();
					pedido.PreserveWhitespace = true;
					pedido.LoadXml(operacao.FirstChild.InnerText);
					corpo = "<" + operacao.LocalName + "Response xmlns=\"" + operacao.NamespaceURI + "\"><return>" +
							SecurityElement.Escape(Responde(operacao.LocalName, pedido.DocumentElement)) +
							"</return></" + operacao.LocalName + "Response>";
					contexto.Response.StatusCode = 200;
				}
				catch (Exception ex)
				{
					corpo = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) +
							"</faultstring></soap:Fault>";
					contexto.Response.StatusCode = 500;
				}
				byte[] dados = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" +
						SOAP + "\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
				contexto.Response.ContentType = "text/xml; charset=utf-8";
				contexto.Response.OutputStream.Write(dados, 0, dados.Length);
				contexto.Response.Close();
			}
		}

		private string Responde(string operacao, XmlElement pedido)
		{
			string raiz = pedido.LocalName.Replace("Envio", "Resposta");
			// The signatures are checked from the last one made back to the first, each on the document
			// as it was when it was made: a checked signature is taken out before the one before it.
			foreach (XmlElement assinatura in pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)
					.OfType<XmlElement>().Reverse().ToList())
			{
				SignedXml verificador = new Verificador(pedido.OwnerDocument);
				verificador.LoadXml(assinatura);
				bool valida;
				try
				{
					valida = verificador.CheckSignature();
				}
				catch (CryptographicException)
				{
					valida = false;
				}
				if (!valida)
					return Resposta(raiz, Mensagem("S03", "Assinatura invalida", "Assine o documento com o certificado do prestador"));
				assinatura.ParentNode.RemoveChild(assinatura);
			}

			string cnpj = Texto(pedido, "Cnpj");
			XmlElement prestador = prestadores.DocumentElement.ChildNodes.OfType<XmlElement>()
					.FirstOrDefault(p => p["Cnpj"].InnerText == cnpj);
			if (prestador == null)
				return Resposta(raiz, Mensagem("S01", "Prestador nao cadastrado", "Informe o CNPJ de um prestador cadastrado"));
			foreach (string credencial in new[] { "Senha", "FraseSecreta" })
				foreach (XmlNode informado in pedido.GetElementsByTagName(credencial, NS))
					if (informado.InnerText != prestador[credencial].InnerText)
						return Resposta(raiz, Mensagem("S02", "Senha ou frase secreta invalida", "Informe as credenciais do prestador"));

			lock (notas)
			{
				switch (operacao)
				{
					case "RecepcionarLoteRps":
					case "RecepcionarLoteRpsSincrono":
						return RecebeLote(raiz, pedido, prestador);
					case "ConsultarLoteRps":
						return Lista(raiz, "<Situacao>4</Situacao>", notas.Where(n => n.Cnpj == cnpj && n.Protocolo == Texto(pedido, "Protocolo")));
					case "ConsultarNfsePorRps":
						string rps = ChaveRps(cnpj, pedido);
						Nota nota = notas.FirstOrDefault(n => n.Rps == rps);
						return Resposta(raiz, nota != null ? nota.Comp : Mensagem("S04", "RPS nao encontrado", "Verifique a identificacao do RPS"));
					case "ConsultarNfseFaixa":
						return Lista(raiz, "", notas.Where(n => n.Cnpj == cnpj && Digitos(n.Numero) >= Digitos(Texto(pedido, "NumeroNfseInicial"))
								&& Digitos(n.Numero) <= Digitos(Texto(pedido, "NumeroNfseFinal"))));
					case "CancelarNfse":
						return Cancela(raiz, pedido, cnpj);
				}
			}
			throw new ArgumentException("Operacao desconhecida: " + operacao);
		}

		/// <summary>
		/// Issues an NFS-e for each RPS of the lot under a new protocol, unless one of its RPS was used.
		/// </summary>
		private string RecebeLote(string raiz, XmlElement pedido, XmlElement prestador)
		{
			List<XmlElement> declaracoes = pedido.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NS).OfType<XmlElement>().ToList();
			string cnpj = prestador["Cnpj"].InnerText;
			List<string> chaves = declaracoes.Select(declaracao => ChaveRps(cnpj, declaracao)).ToList();
			if (notas.Any(n => chaves.Contains(n.Rps)))
				return Resposta(raiz, Mensagem("L19", "RPS ja informado", "Informe um RPS ainda nao enviado"));

			string protocolo = (++protocolos).ToString("D10");
			List<Nota> lote = new List<Nota>();
			for (int i = 0; i < declaracoes.Count; i++)
			{
				XmlElement declaracao = declaracoes[i];
				Nota nota = new Nota();
				nota.Cnpj = cnpj;
				nota.Protocolo = protocolo;
				nota.Rps = chaves[i];
				nota.Numero = (Texto(declaracao, "Producao") == "1" ? "P" : "T") + (++numeros).ToString("D7");
				nota.Comp = CompNfse(nota.Numero, declaracao, prestador);
				lote.Add(nota);
			}
			notas.AddRange(lote);

			if (raiz == "EnviarLoteRpsSincronoResposta")
				return Resposta(raiz, "<ListaNfse>" + lote[0].Comp + "</ListaNfse>");
			return Resposta(raiz, "<NumeroLote>" + Texto(pedido, "NumeroLote") + "</NumeroLote><DataRecebimento>" +
					DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo>" +
					Mensagem("998", "Lote recebido com sucesso", ""));
		}

		private string CompNfse(string numero, XmlElement declaracao, XmlElement prestador)
		{
			XmlElement valores = (XmlElement)declaracao.GetElementsByTagName("Valores", NS)[0];
			decimal servicos = Valor(valores, "ValorServicos");
			decimal baseCalculo = servicos - Valor(valores, "ValorDeducoes") - Valor(valores, "DescontoIncondicionado");
			decimal aliquota = Valor(valores, "Aliquota");
			decimal iss = Math.Round(baseCalculo * aliquota / 100, 2);
			decimal liquido = servicos - Valor(valores, "ValorPis") - Valor(valores, "ValorCofins") - Valor(valores, "ValorInss")
					- Valor(valores, "ValorIr") - Valor(valores, "ValorCsll") - Valor(valores, "OutrasRetencoes")
					- Valor(valores, "DescontoIncondicionado") - Valor(valores, "DescontoCondicionado")
					- (Texto(declaracao, "IssRetido") == "1" ? iss : 0);

			// The RPS as the NFS-e shows it: without the credentials and the environment.
			XmlElement rps = (XmlElement)declaracao.CloneNode(true);
			foreach (string nome in new[] { "Senha", "FraseSecreta", "Producao" })
				foreach (XmlNode no in rps.GetElementsByTagName(nome, NS).OfType<XmlNode>().ToList())
					no.ParentNode.RemoveChild(no);

			XmlElement endereco = prestador["Endereco"];
			return "<CompNfse><Nfse versao=\"2.01\"><InfNfse Id=\"" + numero + "\"><Numero>" + numero + "</Numero>" +
					"<CodigoVerificacao>" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper() + "</CodigoVerificacao>" +
					"<DataEmissao>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") + "</DataEmissao>" +
					"<ValoresNfse><BaseCalculo>" + Formata(baseCalculo) + "</BaseCalculo><Aliquota>" + Formata(aliquota) + "</Aliquota>" +
					"<ValorIss>" + Formata(iss) + "</ValorIss><ValorLiquidoNfse>" + Formata(liquido) + "</ValorLiquidoNfse></ValoresNfse>" +
					"<PrestadorServico><IdentificacaoPrestador><CpfCnpj><Cnpj>" + prestador["Cnpj"].InnerText + "</Cnpj></CpfCnpj>" +
					"<InscricaoMunicipal>" + prestador["InscricaoMunicipal"].InnerText + "</InscricaoMunicipal></IdentificacaoPrestador>" +
					prestador["RazaoSocial"].OuterXml + endereco.OuterXml + "</PrestadorServico>" +
					"<OrgaoGerador>" + endereco["CodigoMunicipio"].OuterXml + endereco["Uf"].OuterXml + "</OrgaoGerador>" +
					"<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" + rps.InnerXml.Replace(" xmlns=\"" + NS + "\"", "") +
					"</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
		}

		private string Cancela(string raiz, XmlElement pedido, string cnpj)
		{
			XmlElement infPedido = (XmlElement)pedido.GetElementsByTagName("InfPedidoCancelamento", NS)[0];
			string numero = Texto(infPedido, "Numero");
			Nota nota = notas.FirstOrDefault(n => n.Cnpj == cnpj && Digitos(n.Numero) == Digitos(numero));
			if (nota == null)
				return Resposta(raiz, Mensagem("S04", "NFS-e nao encontrada", "Verifique o numero da NFS-e"));
			if (nota.Cancelada)
				return Resposta(raiz, Mensagem("E79", "NFS-e ja cancelada", "Esta NFS-e ja foi cancelada"));
			nota.Cancelada = true;
			return Resposta(raiz, "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido>" +
					infPedido.OuterXml.Replace(" xmlns=\"" + NS + "\"", "")
						.Replace("<Numero>" + numero + "</Numero>", "<NumeroNfse>" + nota.Numero + "</NumeroNfse>") +
					"</Pedido><DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao>" +
					"</NfseCancelamento></RetCancelamento>");
		}

		private string Lista(string raiz, string situacao, IEnumerable<Nota> encontradas)
		{
			if (!encontradas.Any())
				return Resposta(raiz, Mensagem("S04", "Nenhuma NFS-e encontrada", "Verifique os dados da consulta"));
			return Resposta(raiz, situacao + "<ListaNfse>" + string.Concat(encontradas.Select(n => n.Comp)) + "</ListaNfse>");
		}

		/// <summary>
		/// The send replies use the default namespace; the query and cancel replies declare ns2/ns3
		/// on the root and leave the children unprefixed.
		/// </summary>
		private static string Resposta(string raiz, string conteudo)
		{
			return "<" + raiz + (raiz.StartsWith("Enviar") ? " xmlns=\"" + NS + "\">"
					: " xmlns:ns2=\"" + SignedXml.XmlDsigNamespaceUrl + "\" xmlns:ns3=\"" + NS + "\">") + conteudo + "</" + raiz + ">";
		}

		private static string Mensagem(string codigo, string mensagem, string correcao)
		{
			return "<ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem +
					"</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno></ListaMensagemRetorno>";
		}

		/// <summary>
		/// The prestador's CNPJ with the number, serie and tipo of the first IdentificacaoRps in the element.
		/// </summary>
		private static string ChaveRps(string cnpj, XmlElement elemento)
		{
			XmlElement identificacao = (XmlElement)elemento.GetElementsByTagName("IdentificacaoRps", NS)[0];
			return cnpj + "|" + Texto(identificacao, "Numero") + "|" + Texto(identificacao, "Serie") + "|" + Texto(identificacao, "Tipo");
		}

		private static string Texto(XmlElement elemento, string nome)
		{
			return elemento.GetElementsByTagName(nome, NS)[0].InnerText;
		}

		private static decimal Valor(XmlElement elemento, string nome)
		{
			XmlNodeList lista = elemento.GetElementsByTagName(nome, NS);
			return lista.Count > 0 ? decimal.Parse(lista[0].InnerText, CultureInfo.InvariantCulture) : 0;
		}

		private static string Formata(decimal valor)
		{
			return valor.ToString("0.00", CultureInfo.InvariantCulture);
		}

		private static long Digitos(string numero)
		{
			return long.Parse(Regex.Replace(numero, "[^0-9]", ""));
		}
	}
}
