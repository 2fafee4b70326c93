/*
 * Exercises the plug-in's public ConverteEnviarLoteRpsEnvio on the example's enviar.xml. Each test
 * changes one part of the deserialized request and then reads fields of the produced prefeitura
 * XML with Ambiente's regex helpers. xUnit builds a new instance for every test, so the
 * constructor reloads the input and no change carries over to another test. Prepara runs first
 * because the expected values depend on the working directory files and on the pt-BR culture.
 * Converte asserts success and returns the XML; Recusa asserts failure and returns the error text.
 */
using System.Globalization;
using nfsetipos;
using Xunit;
using static Ambiente;

// Regras da conversão do RPS para o XML da prefeitura, pelos métodos públicos do plug-in.
public class RegrasTests
{
    readonly plugins.plugin_florianopolis_ws plugin = new plugins.plugin_florianopolis_ws();
    readonly BeltaroEnviarLoteRpsEnvio envio;

    public RegrasTests()
    {
        Prepara();
        envio = Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
    }

    string Converte()
    {
        string xml, erro;
        bool simplificada;
        // Passing erro as the assertion message shows the plug-in's own error text when a
        // conversion fails unexpectedly.
        Assert.True(plugin.ConverteEnviarLoteRpsEnvio(envio, out xml, out erro, out simplificada), erro);
        return xml;
    }

    string Recusa()
    {
        string xml, erro;
        bool simplificada;
        // The produced xml is ignored here; only the refusal text is returned for comparison.
        Assert.False(plugin.ConverteEnviarLoteRpsEnvio(envio, out xml, out erro, out simplificada));
        return erro;
    }

    /// <summary>
    /// Columns: IssRetido, OptanteSimplesNacional, ValorIss, the RegimeSubstituicaoTributaria
    /// complement and the expected cst. Rows 2,2,20,"" and 2,2,0,"" differ only in ValorIss, yet
    /// they expect 0 and 12, so the ISS value also decides the code.
    /// </summary>
    [Theory]
    [InlineData(2, 1, 0, "", 1)]
    [InlineData(2, 2, 20, "", 0)]
    [InlineData(1, 1, 0, "S", 6)]
    [InlineData(1, 2, 0, "S", 4)]
    [InlineData(1, 2, 0, "", 2)]
    [InlineData(1, 1, 0, "", 3)]
    [InlineData(2, 2, 0, "", 12)]
    public void CST_vem_da_retencao_do_simples_do_iss_e_da_substituicao(int issRetido, int simplesNacional, int valorIss, string regimeSubstituicao, int cst)
    {
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)simplesNacional;
        tcComplementoServicos servico = envio.ComplementoServicos[0];
        servico.Servico.IssRetido = (sbyte)issRetido;
        servico.Servico.Valores.ValorIss = valorIss;
        servico.Complemento = new[] { new tcComplemento { Nome = "RegimeSubstituicaoTributaria", Valor = regimeSubstituicao } };

        // Campo returns the first <cst>, which belongs to the service changed above through
        // ComplementoServicos[0].
        Assert.Equal(cst.ToString(), Campo(Converte(), "cst"));
    }

    /// <summary>
    /// Columns: IssRetido, the tomador's municipality and UF, the service municipality and the
    /// expected cfps. For example, a tomador with 0/"EX" gives 9204 when IssRetido is 2 and 9211
    /// when it is 1. Every expected value lies in 9201–9211, the range the prefeitura server in
    /// stubs accepts.
    /// </summary>
    [Theory]
    [InlineData(2, 4205407, "SC", 4205407, 9201)]
    [InlineData(2, 4216602, "SC", 4205407, 9202)]
    [InlineData(2, 3550308, "SP", 4205407, 9203)]
    [InlineData(2, 0, "EX", 4205407, 9204)]
    [InlineData(2, 4216602, "SC", 4216602, 9205)]
    [InlineData(2, 3550308, "SP", 3550308, 9206)]
    [InlineData(2, 0, "EX", 3550308, 9207)]
    [InlineData(1, 4205407, "SC", 4205407, 9208)]
    [InlineData(1, 4216602, "SC", 4205407, 9209)]
    [InlineData(1, 3550308, "SP", 4205407, 9210)]
    [InlineData(1, 0, "EX", 4205407, 9211)]
    public void CFPS_vem_dos_municipios_do_prestador_do_tomador_e_do_servico(int issRetido, int municipioTomador, string ufTomador, int municipioServico, int cfps)
    {
        tcInfDeclaracaoPrestacaoServico declaracao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        declaracao.Servico.IssRetido = (sbyte)issRetido;
        declaracao.Servico.CodigoMunicipio = municipioServico;
        declaracao.Tomador.Endereco.CodigoMunicipio = municipioTomador;
        declaracao.Tomador.Endereco.Uf = ufTomador;

        Assert.Equal(cfps.ToString(), Campo(Converte(), "cfps"));
    }

    [Fact]
    public void Complementos_CST_e_CFPS_do_rps_prevalecem_sobre_o_calculo()
    {
        // The names are written "cst" and "CFPS" in different case, and both are expected to take
        // effect.
        envio.ComplementoRps[0].Complemento = new[] { new tcComplemento { Nome = "cst", Valor = "7" }, new tcComplemento { Nome = "CFPS", Valor = "9205" } };

        string xml = Converte();

        // Two <cst> entries are expected, both 7, so a cst set on the RPS replaces the calculated
        // code on every service item.
        Assert.Equal(new[] { "7", "7" }, Campos(xml, "cst"));
        Assert.Equal("9205", Campo(xml, "cfps"));
    }

    [Fact]
    public void Recusa_lote_com_mais_de_um_rps_e_nota_sem_tomador_de_quem_nao_usa_nota_simplificada()
    {
        // Only the declared QuantidadeRps changes while ListaRps keeps one RPS, and this alone is
        // enough for the refusal.
        envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 2;
        Assert.Equal("ERRO: ESTE PLUGIN ACEITA ENVIAR APENAS UMA NOTA POR VEZ", Recusa());

        envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 1;
        // Switching the lot's CNPJ selects another prestador; per the test name, this one does not
        // use the simplified note, so a missing Tomador becomes an error.
        envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99888777000166";
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador = null;
        Assert.Equal("É OBRIGATÓRIO O ENVIO DOS DADOS DO TOMADOR", Recusa());
    }

    [Fact]
    public void Base_de_calculo_vem_dos_complementos_ou_do_valor_dos_servicos()
    {
        // The first value is the RPS base and the other two belong to the service items: 1000,00 +
        // 500,00 = 1500,00.
        Assert.Equal(new[] { "1500,00", "1000,00", "500,00" }, Campos(Converte(), "baseCalculo"));

        // The RPS complement uses a dot ("1200.50") and the service complement uses a comma, and
        // both come out as "1200,50" and "800,00". The bases are not required to add up, since
        // 800,00 + 500,00 is not 1200,50.
        envio.ComplementoRps[0].Complemento = new[] { new tcComplemento { Nome = "BaseCalculo", Valor = "1200.50" } };
        envio.ComplementoServicos[0].Complemento = new[] { new tcComplemento { Nome = "basecalculo", Valor = "800,00" } };
        Assert.Equal(new[] { "1200,50", "800,00", "500,00" }, Campos(Converte(), "baseCalculo"));
    }

    [Fact]
    public void Lista_CNAE_da_o_idCNAE_da_subclasse_ativa_e_o_proprio_CNAE_da_cancelada()
    {
        // Per the test name, 6311900 is a cancelled subclass in cnae.txt, so its own code is sent,
        // while the first service's CNAE becomes the active subclass's idCNAE 620150101.
        envio.ComplementoServicos[1].Servico.CodigoCnae = 6311900;
        Assert.Equal(new[] { "620150101", "6311900" }, Campos(Converte(), "idCNAE"));

        envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99888777000166";
        // With the other prestador the same two services give 101 and 105, so the idCNAE chosen
        // depends on the prestador's CNPJ.
        Assert.Equal(new[] { "101", "105" }, Campos(Converte(), "idCNAE"));
    }
}
