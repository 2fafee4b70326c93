/*
 * Exercises the plug-in's operations through its common interface against a local server that the
 * class fixture starts once per test class on a loopback port. Each test gets a fresh class
 * instance, so the constructor reruns Prepara and reloads the certificate every time, while the
 * server and its URL are shared. The private helpers load a request from a sample XML file,
 * overwrite the one field under test and call the plug-in, which fills a ref response string.
 * Tests chain them: a send yields a protocol, a lot query on that protocol yields the note number,
 * and that number feeds the number query and cancellation. Several tests also read or pre-write
 * control files under "lotes" and read "integrador.log", all relative to the working directory.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using nfsetipos;
using Xunit;
using static Ambiente;

// A API da prefeitura (o stand-in de stubs/prefeitura) numa porta livre do loopback.
public class ApiPrefeitura
{
    public readonly string Url;

    public ApiPrefeitura()
    {
        // Binding to port 0 makes the operating system assign a free port, which is then read from
        // the local endpoint and built into the base URL.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/api/v1/";
        // The probe listener is released before the server starts, so the server itself can bind
        // that same port.
        livre.Stop();
        // The server's configuration file is resolved from the assembly's base directory, not from
        // the working directory that the tests use for their control files.
        prefeitura.Servidor servidor = new prefeitura.Servidor(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "prefeitura.ini"));
        servidor.Inicia(Url);
        // A background thread lets the test process exit even though the serving loop does not
        // return on its own.
        new Thread(servidor.Atende) { IsBackground = true }.Start();
    }
}

// Cada operação do plug-in como o integrador a chama, por nfsecomum.IPluginSolucao, contra a API da prefeitura.
public class TrabalhosTests : IClassFixture<ApiPrefeitura>
{
    readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_florianopolis_ws();
    readonly X509Certificate2 certificado;
    readonly string url;

    public TrabalhosTests(ApiPrefeitura api)
    {
        // Prepara runs before the certificate is opened, once per test, because xUnit builds a new
        // instance of this class for each test.
        Prepara();
        url = api.Url;
        certificado = new X509Certificate2("teste.pfx", "teste123");
    }

    /// <summary>
    /// The certificate is a parameter, not the field, so a test can send with null.
    /// </summary>
    string Envia(BeltaroEnviarLoteRpsEnvio envio, X509Certificate2 comCertificado)
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRps(envio, url, comCertificado, ref resposta);
        return resposta;
    }

    string EnviaNota()
    {
        // The protocol read from the send response is the key for every follow-up query, so a
        // missing one fails here rather than later.
        string protocolo = Campo(Envia(Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), certificado), "Protocolo");
        Assert.NotNull(protocolo);
        return protocolo;
    }

    string ConsultaLote(string protocolo)
    {
        BeltaroConsultarLoteRpsEnvio envio = Carrega<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
        envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(envio, url, certificado, ref resposta);
        return resposta;
    }

    string ConsultaNumero(string numero)
    {
        BeltaroConsultarNfseEnvio envio = Carrega<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
        // Setting both bounds to the same value turns the range query into a lookup of a single
        // note.
        envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = numero;
        string resposta = "";
        plugin.BeltaroConsultarNfse(envio, url, certificado, ref resposta);
        return resposta;
    }

    string Cancela(string numero)
    {
        BeltaroCancelarNfseEnvio envio = Carrega<BeltaroCancelarNfseEnvio>("cancelar.xml");
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
        string resposta = "";
        plugin.BeltaroCancelarNfse(envio, url, certificado, ref resposta);
        return resposta;
    }

    [Fact]
    public void Versao_e_URLs()
    {
        string versao = "", producao = "", homologacao = "";
        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);

        // Only the version and URL strings are checked; no request reaches the server.
        Assert.Equal("20", versao);
        Assert.Equal("https://nfps-e.pmf.sc.gov.br/api/v1/", producao);
        Assert.Equal("https://nfps-e-hml.pmf.sc.gov.br/api/v1/", homologacao);
    }

    [Fact]
    public void Envio_de_nota_normal_devolve_protocolo_e_grava_os_arquivos_de_controle()
    {
        string protocolo = EnviaNota();
        // The verification code is the second dot-separated segment of the protocol, e.g.
        // "11222333000181.ABC" gives "ABC".
        string codigo = protocolo.Split('.')[1];

        // The control file named after the protocol holds the code followed by three lines, and a
        // second file, named from those same values, holds only the code.
        Assert.Equal(new[] { codigo, "1", "A", "1" }, File.ReadAllLines(Path.Combine("lotes", protocolo)));
        Assert.Equal(new[] { codigo }, File.ReadAllLines(Path.Combine("lotes", "11222333000181.1.A.1")));
    }

    [Fact]
    public void Envio_de_nota_sem_tomador_vai_como_nota_simplificada()
    {
        string resposta = Envia(Carrega<BeltaroEnviarLoteRpsEnvio>("enviar-simplificada.xml"), certificado);

        Assert.StartsWith("11222333000181.", Campo(resposta, "Protocolo"));
    }

    [Fact]
    public void Envio_leva_o_texto_livre_como_escrito_e_aceita_tomador_sem_contato()
    {
        BeltaroEnviarLoteRpsEnvio envio = Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        envio.ComplementoServicos[0].Servico.Discriminacao = "Sistema, suporte & treinamento <mensal>";
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Contato = null;
        // Deleting the log first means the assertion below can only match text written by this
        // send.
        File.Delete("integrador.log");

        Assert.NotNull(Campo(Envia(envio, certificado), "Protocolo"));
        // The free text must reach the request with &, < and > escaped as XML entities, not
        // altered in any other way.
        Assert.Contains("<descricaoServico>Sistema, suporte &amp; treinamento &lt;mensal&gt;</descricaoServico>", File.ReadAllText("integrador.log"));
    }

    [Fact]
    public void Envio_sincrono_responde_nao_implementado()
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRpsSincrono(Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), url, certificado, 1, 0, ref resposta);

        Assert.Equal(nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono"), resposta);
    }

    [Fact]
    public void Consulta_por_protocolo_devolve_a_nota_enviada_e_E00_para_protocolo_desconhecido()
    {
        string protocolo = EnviaNota();
        string resposta = ConsultaLote(protocolo);

        Assert.Matches("^[1-9][0-9]*$", Campo(resposta, "Numero"));
        Assert.Equal(protocolo.Split('.')[1], Campo(resposta, "CodigoVerificacao"));
        Assert.Equal("1", Campo(resposta, "Status"));
        Assert.Equal("E00", Campo(ConsultaLote("11222333000181.DESCONHECIDO"), "Codigo"));

        // A control file whose code is "SEMNOTA" exercises a known protocol with no matching note,
        // which must come back as E99 rather than E00.
        File.WriteAllLines(Path.Combine("lotes", "11222333000181.SEMNOTA"), new[] { "SEMNOTA", "8", "A", "1" });
        Assert.Equal("E99", Campo(ConsultaLote("11222333000181.SEMNOTA"), "Codigo"));
    }

    [Fact]
    public void Consulta_por_rps_devolve_a_nota_do_rps_e_nao_implementado_para_rps_nunca_enviado()
    {
        string codigo = EnviaNota().Split('.')[1];
        BeltaroConsultarNfseRpsEnvio envio = Carrega<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(envio, url, certificado, ref resposta);
        Assert.Equal(codigo, Campo(resposta, "CodigoVerificacao"));

        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "8";
        // The control file for RPS 8 holds just "SEMNOTA", so the lookup finds the file but no
        // note.
        File.WriteAllLines(Path.Combine("lotes", "11222333000181.8.A.1"), new[] { "SEMNOTA" });
        plugin.BeltaroConsultarNfseRps(envio, url, certificado, ref resposta);
        Assert.Equal("E99", Campo(resposta, "Codigo"));

        // An RPS number with no control file at all falls through to the not-implemented response
        // instead of a server error code.
        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "999999";
        plugin.BeltaroConsultarNfseRps(envio, url, certificado, ref resposta);
        Assert.Equal(nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseRps"), resposta);
    }

    [Fact]
    public void Consulta_por_numero_devolve_a_nota_e_77_para_numero_desconhecido()
    {
        string protocolo = EnviaNota();
        string numero = Campo(ConsultaLote(protocolo), "Numero");
        // The number is left-padded to 11 digits and prefixed with "2024", so a lot number "5"
        // becomes "202400000000005"; the response still carries the short "5".
        string resposta = ConsultaNumero("2024" + numero.PadLeft(11, '0'));

        Assert.Equal(numero, Campo(resposta, "Numero"));
        Assert.Equal(protocolo.Split('.')[1], Campo(resposta, "CodigoVerificacao"));
        Assert.Equal("77", Campo(ConsultaNumero("999999"), "Codigo"));
    }

    [Fact]
    public void Cancelamento_confirma_e_recusa_nota_ja_cancelada_com_E97_e_nota_inexistente_com_E99()
    {
        string numero = Campo(ConsultaLote(EnviaNota()), "Numero");

        string confirmacao = Cancela(numero);
        Assert.Contains("<Confirmacao", confirmacao);
        Assert.Equal(numero, Campo(confirmacao, "Numero"));
        // Cancelling the same number twice must give E97 on the second call, so this line depends
        // on the confirmation above having succeeded.
        Assert.Equal("E97", Campo(Cancela(numero), "Codigo"));
        Assert.Equal("E99", Campo(Cancela("999999"), "Codigo"));
    }

    [Fact]
    public void Senha_errada_tem_o_token_recusado_no_envio_e_na_consulta_por_numero()
    {
        BeltaroEnviarLoteRpsEnvio envio = Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        envio.Credenciais.Senha = "errada";
        string resposta = Envia(envio, certificado);

        Assert.Equal("E99", Campo(resposta, "Codigo"));
        Assert.Equal("Token de acesso inválido ou expirado", Campo(resposta, "Mensagem"));

        BeltaroConsultarNfseEnvio consulta = Carrega<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
        consulta.Credenciais.Senha = "errada";
        plugin.BeltaroConsultarNfse(consulta, url, certificado, ref resposta);
        // Only the absence of a note list is asserted here, since the response's error code is not
        // checked for the query.
        Assert.DoesNotContain("<ListaNfse>", resposta);
    }

    [Fact]
    public void Nota_enviada_sem_certificado_e_recusada_por_falta_de_assinatura()
    {
        // Passing null as the certificate sends the request unsigned, and the server's refusal is
        // returned as E99 with its message.
        string resposta = Envia(Carrega<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), null);

        Assert.Equal("E99", Campo(resposta, "Codigo"));
        Assert.Equal("Documento sem assinatura digital", Campo(resposta, "Mensagem"));
    }
}
