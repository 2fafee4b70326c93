// Stand-in for the integrator's library nfsecomum: the interface through which the integrator calls
// a plug-in, its log, its XML signer and its answer for operations that a plug-in doesn't implement.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public const string Arquivo = "integrador.log";

        public static void WriteLine(string texto)
        {
            File.AppendAllText(Arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        // Assina o documento inteiro (assinatura envelopada) e põe a Signature no pai do primeiro elemento "tag";
        // os dois parâmetros que o plug-in passa nulos não têm efeito aqui.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string reservado1, string reservado2, ref XmlDocument xml)
        {
            SignedXml assinatura = new SignedXml(xml);
            assinatura.SigningKey = certificado.PrivateKey;
            Reference referencia = new Reference("");
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            assinatura.KeyInfo = new KeyInfo();
            assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.ComputeSignature();
            xml.GetElementsByTagName(tag)[0].ParentNode.AppendChild(xml.ImportNode(assinatura.GetXml(), true));
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operação " + operacao +
                " não implementada por este plugin.</Mensagem><Correcao>Utilizar as operações disponíveis para o município.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
