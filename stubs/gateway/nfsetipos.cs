// Stand-in for the NFS-e gateway that loads the plug-in: the ABRASF request and response classes and the gateway's
// Beltaro* envelopes, with just the members that plugin_smarapd.cs reads or sets.
using System;
using System.Xml.Serialization;

namespace nfsetipos {
    internal static class Abrasf {
        internal const string Ns = "http://www.abrasf.org.br/nfse.xsd";
    }

    // Gateway envelopes
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCredenciais {
        public string Usuario;
        public string Senha;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcComplementoRps {
        public tcIdentificacaoRps IdentificacaoRps;
        public string NomeMunicipioTomador;
        public string InscricaoEstadualTomador;
        public string Observacao;
        public decimal OutrasDespesas;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcComplementoServico {
        public tcDadosServico Servico;
        public decimal Quantidade;
        public decimal ValorUnitario;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosPrestador {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcComplementoLote {
        public tcDadosPrestador DadosPrestador;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class BeltaroEnviarLoteRpsEnvio {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public tcCredenciais Credenciais;
        [XmlElement("ComplementoRps")] public tcComplementoRps[] ComplementoRps;
        [XmlElement("ComplementoServicos")] public tcComplementoServico[] ComplementoServicos;
        public tcComplementoLote ComplementoLote;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class BeltaroConsultarLoteRpsEnvio {
        public string Ambiente;
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
        public tcCredenciais Credenciais;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class BeltaroConsultarNfseRpsEnvio {
        public string Ambiente;
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
        public tcCredenciais Credenciais;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class BeltaroConsultarNfseEnvio {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
        public tcCredenciais Credenciais;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class BeltaroCancelarNfseEnvio {
        public CancelarNfseEnvio CancelarNfseEnvio;
        public tcCredenciais Credenciais;
    }

    // ABRASF requests
    [XmlType(Namespace = Abrasf.Ns, IncludeInSchema = false)]
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCpfCnpj {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcEndereco {
        public string Endereco;
        public string Numero;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcContato {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoPrestador {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoTomador {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosTomador {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoRps {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfRps {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte Status;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcValoresDeclaracaoServico {
        public decimal ValorServicos;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosServico {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public sbyte ExigibilidadeISS;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfDeclaracaoPrestacaoServico {
        public tcInfRps Rps;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDeclaracaoPrestacaoServico {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcLoteRps {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        [XmlArrayItem("Rps")] public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsEnvio {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsEnvio {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseRpsEnvio {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvioFaixa {
        public string NumeroNfseInicial;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvio {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoNfse {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfPedidoCancelamento {
        public tcIdentificacaoNfse IdentificacaoNfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcPedidoCancelamento {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class CancelarNfseEnvio {
        public tcPedidoCancelamento Pedido;
    }

    // ABRASF responses
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcMensagemRetorno {
        public string Codigo;
        public string Mensagem;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ListaMensagemRetorno {
        [XmlElement("MensagemRetorno")] public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcValoresNfse {
        public decimal ValorLiquidoNfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoOrgaoGerador {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfNfse {
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcNfse {
        public tcInfNfse InfNfse;
        [XmlAttribute] public string versao;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCompNfse {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsRespostaListaNfse {
        [XmlElement("CompNfse")] public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsResposta {
        public sbyte Situacao;
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseRpsResposta {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaRespostaListaNfse {
        [XmlElement("CompNfse")] public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.Ns), XmlRoot(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaResposta {
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }
}
