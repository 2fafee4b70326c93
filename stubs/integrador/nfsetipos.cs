// Stand-in for the integrator's library nfsetipos: the ABRASF 2.0x request types that the plug-in reads,
// with only the members it reads, readable by XmlSerializer from ABRASF-style XML.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public tcComplementoLote ComplementoLote;
        [XmlElement("ComplementoRps")] public tcComplementoRps[] ComplementoRps;
        [XmlElement("ComplementoServicos")] public tcComplementoServicos[] ComplementoServicos;
        public tcCredenciais Credenciais;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
        public tcCredenciais Credenciais;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
        public tcCredenciais Credenciais;
    }

    public class tcCredenciais
    {
        public string Usuario;
        public string Senha;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public int QuantidadeRps;
        [XmlArrayItem("Rps")] public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        public sbyte OptanteSimplesNacional;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public int CodigoCnae;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorIss;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public int CodigoPais;
        [XmlIgnore] public bool CodigoPaisSpecified;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Observacao;
        public string NomeMunicipioTomador;
        [XmlElement("Complemento")] public tcComplemento[] Complemento;
    }

    public class tcComplementoServicos
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string SeqServico;
        public tcDadosServico Servico;
        public decimal Quantidade;
        public decimal ValorUnitario;
        [XmlElement("Complemento")] public tcComplemento[] Complemento;
    }

    public class tcComplemento
    {
        public string Nome;
        public string Valor;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public tcFaixaNfse Faixa;
    }

    public class tcFaixaNfse
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public int CodigoMunicipio;
    }
}
