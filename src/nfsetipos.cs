/*
 * Maps the integrator's request files and the ABRASF 2.01 messages to classes for XmlSerializer.
 * Each Beltaro*Envio root wraps credentials, an Ambiente string and one ABRASF request, and
 * Exemplo's Le reads a request file straight into one of them. The ABRASF classes share names,
 * attributes and the Specified-flag pattern with nfse_supernova, but not all members. Here the
 * prestador has no Senha or FraseSecreta, the declaration has ConstrucaoCivil and no Producao,
 * CodigoCnae is an int and the NFS-e carries EnderecoPrestadorServico. Same-named types of the two
 * namespaces are unrelated to the compiler, so a value of one cannot be assigned to the other.
 */
using System;
using System.Xml.Serialization;

// The integrator's own types: its Beltaro* requests and the ABRASF 2.01 request and reply classes.
namespace nfsetipos
{
	/// <summary>
	/// A null Usuario or Senha is left out of the XML.
	/// </summary>
	public class tcCredenciais
	{
		public string Usuario;
		public string Senha;
	}

	/// <summary>
	/// As the document root, the element must be BeltaroEnviarLoteRpsEnvio in the ABRASF namespace.
	/// The nested request is read from an element named after the field, EnviarLoteRpsEnvio, in
	/// that same namespace; its own XmlRoot is not used there.
	/// </summary>
	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class BeltaroEnviarLoteRpsEnvio
	{
		public tcCredenciais Credenciais;
		public string Ambiente;
		public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		/// <summary>
		/// ComplementoRps and ComplementoServicos entries are repeated elements directly under the
		/// root, with no wrapper element.
		/// </summary>
		[XmlElement("ComplementoRps")]
		public tcInfRps[] ComplementoRps;
		[XmlElement("ComplementoServicos")]
		public tcComplementoServicos[] ComplementoServicos;
	}

	public class tcComplementoServicos
	{
		public tcDadosServico Servico;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class BeltaroConsultarLoteRpsEnvio
	{
		public tcCredenciais Credenciais;
		public string Ambiente;
		public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class BeltaroConsultarNfseRpsEnvio
	{
		public tcCredenciais Credenciais;
		public string Ambiente;
		public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class BeltaroConsultarNfseEnvio
	{
		public tcCredenciais Credenciais;
		public string Ambiente;
		public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class BeltaroCancelarNfseEnvio
	{
		public tcCredenciais Credenciais;
		public string Ambiente;
		public CancelarNfseEnvio CancelarNfseEnvio;
	}

	/// <summary>
	/// These enums duplicate those of nfse_supernova as distinct types; their member names still
	/// have to equal the element names they select.
	/// </summary>
	public enum ItemChoiceType { Cnpj, Cpf }

	public enum ItemsChoiceType3 { NumeroLote, DataRecebimento, Protocolo, ListaMensagemRetorno }

	/// <summary>
	/// ItemElementName defaults to Cnpj, its zero value, so it must be set to Cpf before a CPF is
	/// written.
	/// </summary>
	public class tcCpfCnpj
	{
		[XmlElement("Cnpj", typeof(string))]
		[XmlElement("Cpf", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		[XmlIgnore]
		public ItemChoiceType ItemElementName;
	}

	public class tcEndereco
	{
		public string Endereco;
		public string Numero;
		public string Complemento;
		public string Bairro;
		public int CodigoMunicipio;
		[XmlIgnore]
		public bool CodigoMunicipioSpecified;
		public string Uf;
		public int CodigoPais;
		[XmlIgnore]
		public bool CodigoPaisSpecified;
		public string Cep;
	}

	public class tcContato
	{
		public string Telefone;
		public string Email;
	}

	public class tcIdentificacaoRps
	{
		public string Numero;
		public string Serie;
		public sbyte Tipo;
	}

	/// <summary>
	/// No Senha or FraseSecreta here: such elements inside a request file's prestador are skipped
	/// on read.
	/// </summary>
	public class tcIdentificacaoPrestador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	public class tcIdentificacaoTomador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	public class tcDadosTomador
	{
		public tcIdentificacaoTomador IdentificacaoTomador;
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	public class tcDadosIntermediario
	{
	}

	/// <summary>
	/// Empty, like tcDadosIntermediario; only this set has it, as the ConstrucaoCivil field.
	/// </summary>
	public class tcDadosConstrucaoCivil
	{
	}

	public class tcValoresDeclaracaoServico
	{
		/// <summary>
		/// ValorServicos alone has no flag, so it is always written, even as 0.
		/// </summary>
		public decimal ValorServicos;
		public decimal ValorDeducoes;
		[XmlIgnore]
		public bool ValorDeducoesSpecified;
		public decimal ValorPis;
		[XmlIgnore]
		public bool ValorPisSpecified;
		public decimal ValorCofins;
		[XmlIgnore]
		public bool ValorCofinsSpecified;
		public decimal ValorInss;
		[XmlIgnore]
		public bool ValorInssSpecified;
		public decimal ValorIr;
		[XmlIgnore]
		public bool ValorIrSpecified;
		public decimal ValorCsll;
		[XmlIgnore]
		public bool ValorCsllSpecified;
		public decimal OutrasRetencoes;
		[XmlIgnore]
		public bool OutrasRetencoesSpecified;
		public decimal ValorIss;
		[XmlIgnore]
		public bool ValorIssSpecified;
		public decimal Aliquota;
		[XmlIgnore]
		public bool AliquotaSpecified;
		public decimal DescontoIncondicionado;
		[XmlIgnore]
		public bool DescontoIncondicionadoSpecified;
		public decimal DescontoCondicionado;
		[XmlIgnore]
		public bool DescontoCondicionadoSpecified;
	}

	public class tcDadosServico
	{
		public tcValoresDeclaracaoServico Valores;
		public sbyte IssRetido;
		public sbyte ResponsavelRetencao;
		/// <summary>
		/// Only this set gates ResponsavelRetencao with a flag; nfse_supernova always writes it.
		/// </summary>
		[XmlIgnore]
		public bool ResponsavelRetencaoSpecified;
		public string ItemListaServico;
		/// <summary>
		/// An int here and a string in nfse_supernova. With the flag true, a CodigoCnae of 0 is
		/// written as 0; with the flag false, nothing is written whatever the value.
		/// </summary>
		public int CodigoCnae;
		[XmlIgnore]
		public bool CodigoCnaeSpecified;
		public string CodigoTributacaoMunicipio;
		public string Discriminacao;
		public int CodigoMunicipio;
		public string CodigoPais;
		public sbyte ExigibilidadeISS;
		public int MunicipioIncidencia;
		[XmlIgnore]
		public bool MunicipioIncidenciaSpecified;
		public string NumeroProcesso;
	}

	public class tcInfRps
	{
		[XmlAttribute]
		public string Id;
		public tcIdentificacaoRps IdentificacaoRps;
		/// <summary>
		/// Only the yyyy-MM-dd part is written; read back, the time is midnight.
		/// </summary>
		[XmlElement(DataType = "date")]
		public DateTime DataEmissao;
		public sbyte Status;
		public tcIdentificacaoRps RpsSubstituido;
	}

	public class tcInfDeclaracaoPrestacaoServico
	{
		public tcInfRps Rps;
		[XmlElement(DataType = "date")]
		public DateTime Competencia;
		public tcDadosServico Servico;
		public tcIdentificacaoPrestador Prestador;
		public tcDadosTomador Tomador;
		public tcDadosIntermediario Intermediario;
		public tcDadosConstrucaoCivil ConstrucaoCivil;
		public sbyte RegimeEspecialTributacao;
		[XmlIgnore]
		public bool RegimeEspecialTributacaoSpecified;
		public sbyte OptanteSimplesNacional;
		/// <summary>
		/// No Producao field here, unlike the municipal layout's declaration.
		/// </summary>
		public sbyte IncentivoFiscal;
	}

	public class tcDeclaracaoPrestacaoServico
	{
		public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
	}

	/// <summary>
	/// No versao attribute here, unlike the municipal layout's lot.
	/// </summary>
	public class tcLoteRps
	{
		[XmlAttribute]
		public string Id;
		public string NumeroLote;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int QuantidadeRps;
		/// <summary>
		/// Written as a ListaRps element holding one Rps element per entry.
		/// </summary>
		[XmlArrayItem("Rps")]
		public tcDeclaracaoPrestacaoServico[] ListaRps;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class EnviarLoteRpsEnvio
	{
		public tcLoteRps LoteRps;
	}

	public class tcMensagemRetorno
	{
		public string Codigo;
		public string Mensagem;
		public string Correcao;
	}

	public class ListaMensagemRetorno
	{
		[XmlElement("MensagemRetorno")]
		public tcMensagemRetorno[] MensagemRetorno;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class EnviarLoteRpsResposta
	{
		/// <summary>
		/// Items and ItemsElementName are parallel arrays of equal length: entry i is named by
		/// ItemsElementName[i]. This is needed because NumeroLote and Protocolo are both strings.
		/// For example, a reply holding only a ListaMensagemRetorno reads as one Items entry with
		/// the name ListaMensagemRetorno.
		/// </summary>
		[XmlElement("NumeroLote", typeof(string))]
		[XmlElement("DataRecebimento", typeof(DateTime))]
		[XmlElement("Protocolo", typeof(string))]
		[XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
		[XmlChoiceIdentifier("ItemsElementName")]
		public object[] Items;
		[XmlIgnore]
		public ItemsChoiceType3[] ItemsElementName;
	}

	public class tcValoresNfse
	{
		public decimal BaseCalculo;
		[XmlIgnore]
		public bool BaseCalculoSpecified;
		public decimal Aliquota;
		[XmlIgnore]
		public bool AliquotaSpecified;
		public decimal ValorIss;
		[XmlIgnore]
		public bool ValorIssSpecified;
		public decimal ValorLiquidoNfse;
	}

	public class tcIdentificacaoOrgaoGerador
	{
		public int CodigoMunicipio;
		public string Uf;
	}

	public class tcInfNfse
	{
		[XmlAttribute]
		public string Id;
		public string Numero;
		public string CodigoVerificacao;
		/// <summary>
		/// NfseSubstituida and OutrasInformacoes exist only in this set's NFS-e; as strings, null
		/// omits them.
		/// </summary>
		public DateTime DataEmissao;
		public string NfseSubstituida;
		public string OutrasInformacoes;
		public tcValoresNfse ValoresNfse;
		public decimal ValorCredito;
		[XmlIgnore]
		public bool ValorCreditoSpecified;
		/// <summary>
		/// Maps only an element named EnderecoPrestadorServico, so a reply that nests the address
		/// as PrestadorServico/Endereco leaves it null.
		/// </summary>
		public tcEndereco EnderecoPrestadorServico;
		public tcIdentificacaoOrgaoGerador OrgaoGerador;
		public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
	}

	public class tcNfse
	{
		[XmlAttribute]
		public string versao;
		public tcInfNfse InfNfse;
	}

	public class tcCompNfse
	{
		public tcNfse Nfse;
	}

	public class ConsultarLoteRpsRespostaListaNfse
	{
		[XmlElement("CompNfse")]
		public tcCompNfse[] CompNfse;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class ConsultarLoteRpsResposta
	{
		public sbyte Situacao;
		/// <summary>
		/// Only two alternatives: a ListaMensagemRetornoLote child is an unknown element here, so
		/// it is skipped on read and Item stays null.
		/// </summary>
		[XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
		[XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
		public object Item;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class ConsultarLoteRpsEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public string Protocolo;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class ConsultarNfseRpsEnvio
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public tcIdentificacaoPrestador Prestador;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class ConsultarNfseRpsResposta
	{
		/// <summary>
		/// A found NFS-e is a CompNfse directly under the root; otherwise Item is a
		/// ListaMensagemRetorno.
		/// </summary>
		[XmlElement("CompNfse", typeof(tcCompNfse))]
		[XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
		public object Item;
	}

	public class ConsultarNfseFaixaEnvioFaixa
	{
		/// <summary>
		/// The range limits are strings, so no padding or range check happens in this class.
		/// </summary>
		public string NumeroNfseInicial;
		public string NumeroNfseFinal;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class ConsultarNfseFaixaEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public ConsultarNfseFaixaEnvioFaixa Faixa;
		public string Pagina;
	}

	public class ConsultarNfseFaixaRespostaListaNfse
	{
		[XmlElement("CompNfse")]
		public tcCompNfse[] CompNfse;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class ConsultarNfseFaixaResposta
	{
		[XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
		[XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
		public object Item;
	}

	public class tcIdentificacaoNfse
	{
		public string Numero;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int CodigoMunicipio;
	}

	public class tcInfPedidoCancelamento
	{
		[XmlAttribute]
		public string Id;
		public tcIdentificacaoNfse IdentificacaoNfse;
		/// <summary>
		/// CodigoCancelamento is written only when CodigoCancelamentoSpecified is true.
		/// </summary>
		public sbyte CodigoCancelamento;
		[XmlIgnore]
		public bool CodigoCancelamentoSpecified;
	}

	public class tcPedidoCancelamento
	{
		public tcInfPedidoCancelamento InfPedidoCancelamento;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class CancelarNfseEnvio
	{
		public tcPedidoCancelamento Pedido;
	}

	public class tcConfirmacaoCancelamento
	{
		public tcPedidoCancelamento Pedido;
		public DateTime DataHora;
	}

	public class tcCancelamentoNfse
	{
		[XmlAttribute]
		public string versao;
		public tcConfirmacaoCancelamento Confirmacao;
	}

	/// <summary>
	/// Its element name comes from the XmlElement attribute on CancelarNfseResposta.Item, not from
	/// the class name.
	/// </summary>
	public class RetCancelamento
	{
		[XmlElement("NfseCancelamento")]
		public tcCancelamentoNfse[] NfseCancelamento;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class CancelarNfseResposta
	{
		[XmlElement("RetCancelamento", typeof(RetCancelamento))]
		[XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
		public object Item;
	}
}
