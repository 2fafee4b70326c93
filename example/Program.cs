// The host's part: creates the plug-in as the integrator does, holds it as nfsecomum.IPluginSolucao,
// runs one operation on an input file and prints the answer.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Serialization;
using nfsetipos;

class Program
{
    static int Main(string[] args)
    {
        // The culture is set before the plug-in is created or called, matching what the tests'
        // Ambiente.Prepara sets up; the tests expect amounts written with a decimal comma, such as
        // "1500,00".
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
        // The concrete plug-in is held only as IPluginSolucao, so only the operations declared on
        // that interface can be reached from here.
        nfsecomum.IPluginSolucao plugin = new plugins.plugin_florianopolis_ws();
        // resposta and homologacao start as "" because they are passed by ref, and C# requires a
        // ref argument to be assigned before the call; operacao "" marks "no valid operation" for
        // the check further down.
        string operacao = args.Length > 0 ? args[0] : "", resposta = "", homologacao = "";

        if (operacao == "versao") plugin.Versao(ref resposta);
        else if (operacao == "urls")
        {
            plugin.RetornaURLs(ref resposta, ref homologacao);
            resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
        }
        else if (args.Length >= 3)
        {
            string url = args[2];
            // Argument layout: args[1] is the input XML, args[2] the API URL, args[3] an optional
            // .pfx path and args[4] its optional password, which defaults to "". Without args[3]
            // the plug-in receives a null certificate.
            X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : "") : null;
            if (operacao == "enviar") plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
            else if (operacao == "enviarsincrono") plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 0, ref resposta);
            else if (operacao == "consultarlote") plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
            else if (operacao == "consultarrps") plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
            else if (operacao == "consultarnfse") plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
            else if (operacao == "cancelar") plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
            else operacao = "";
        }
        else operacao = "";

        // Reached for no arguments, for fewer than three arguments on a request operation, or for
        // an unknown name. The program exits with 1 and writes only to stderr.
        if (operacao == "")
        {
            Console.Error.WriteLine("uso: example versao | urls | {enviar|enviarsincrono|consultarlote|consultarrps|consultarnfse|cancelar} <entrada.xml> <url da API> [certificado.pfx [senha]]");
            return 1;
        }
        Console.WriteLine(resposta);
        return 0;
    }

    /// <summary>
    /// XmlSerializer expects the root element to be named after T (for example
    /// BeltaroEnviarLoteRpsEnvio). A missing file or unreadable XML throws here and is not caught,
    /// so Main ends with an unhandled exception instead of returning 1.
    /// </summary>
    static T Le<T>(string arquivo)
    {
        using (FileStream entrada = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(entrada);
    }
}
