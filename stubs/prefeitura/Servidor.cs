// Stand-in for Florianópolis' NFPS-e API, which can't be reached from here: a small HTTP server on loopback
// that checks what it receives and keeps the notes in memory while it runs.
// Início: mono prefeitura.exe <prefixo, ex. http://127.0.0.1:8089/api/v1/> <arquivo de configuração>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.Xml;

namespace prefeitura
{
    public class Servidor
    {
        class Usuario { public string Login, Senha, Cnpj, Inscricao, Aedf; }
        class Nota { public Usuario Prestador; public int Id, Numero, Status; public string Codigo, DataEmissao; }
        class Resposta { public int Status; public string Tipo, Corpo; }
        class Recusa : Exception { public Recusa(string mensagem) : base(mensagem) { } }

        readonly Dictionary<string, string> cliente = new Dictionary<string, string>();
        readonly List<Usuario> usuarios = new List<Usuario>();
        readonly Dictionary<string, Usuario> tokens = new Dictionary<string, Usuario>();
        readonly List<Nota> notas = new List<Nota>();
        readonly HttpListener listener = new HttpListener();
        string raiz;

        public static void Main(string[] args)
        {
            Servidor servidor = new Servidor(args[1]);
            servidor.Inicia(args[0]);
            Console.WriteLine("API da prefeitura (stand-in) atendendo em " + args[0]);
            servidor.Atende();
        }

        // Linhas nome=valor: client_id, client_secret e usuario=login|senha|CNPJ|inscrição municipal|AEDF.
        public Servidor(string arquivoConfiguracao)
        {
            foreach (string linha in File.ReadAllLines(arquivoConfiguracao))
            {
                int igual = linha.IndexOf('=');
                if (linha.StartsWith("#") || igual < 0) continue;
                string nome = linha.Substring(0, igual).Trim(), valor = linha.Substring(igual + 1).Trim();
                string[] campos = valor.Split('|');
                if (nome == "usuario") usuarios.Add(new Usuario { Login = campos[0], Senha = campos[1], Cnpj = campos[2], Inscricao = campos[3], Aedf = campos[4] });
                else cliente[nome] = valor;
            }
        }

        public void Inicia(string prefixo)
        {
            raiz = new Uri(prefixo).AbsolutePath;
            listener.Prefixes.Add(prefixo);
            listener.Start();
        }

        public void Atende()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto = listener.GetContext();
                Resposta resposta;
                try { resposta = Responde(contexto.Request); }
                catch (Recusa e) { resposta = Xml(400, Mensagem(e.Message)); }
                catch (Exception e) { resposta = Xml(500, Mensagem(e.Message)); }
                byte[] bytes = Encoding.UTF8.GetBytes(resposta.Corpo);
                contexto.Response.StatusCode = resposta.Status;
                contexto.Response.ContentType = resposta.Tipo + ";charset=UTF-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        Resposta Responde(HttpListenerRequest pedido)
        {
            string caminho = pedido.Url.AbsolutePath.Substring(raiz.Length);
            string[] partes = caminho.Split('/');
            string corpo = new StreamReader(pedido.InputStream, Encoding.UTF8).ReadToEnd();
            bool post = pedido.HttpMethod == "POST";

            if (post && caminho == "autenticacao/oauth/token") return Token(pedido.Headers["Authorization"], HttpUtility.ParseQueryString(corpo));
            if (!post && caminho.StartsWith("consultas/notas/codigo/") && partes.Length == 5)
                return Consulta(notas.FirstOrDefault(n => n.Codigo == partes[3] && n.Prestador.Inscricao == partes[4]));

            Usuario usuario;
            string autorizacao = pedido.Headers["Authorization"] ?? "";
            if (!autorizacao.StartsWith("Bearer ") || !tokens.TryGetValue(autorizacao.Substring(7), out usuario))
                return Xml(401, Mensagem("Token de acesso inválido ou expirado"));

            if (post && caminho == "processamento/notas/processa") return Processa(usuario, corpo, false);
            if (post && caminho == "processamento/notas/processa-simplificada") return Processa(usuario, corpo, true);
            if (!post && caminho.StartsWith("consultas/notas/numero/") && partes.Length == 4) return Consulta(NotaDoPrestador(usuario, partes[3]));
            if (post && caminho == "cancelamento/notas/cancela") return Cancela(usuario, corpo);
            return Json(404, "");
        }

        Resposta Token(string autorizacao, NameValueCollection formulario)
        {
            string basico = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(cliente["client_id"] + ":" + cliente["client_secret"]));
            Usuario usuario = usuarios.FirstOrDefault(u => u.Login == formulario["username"] && Md5(u.Senha) == formulario["password"]);
            if (autorizacao != basico || formulario["grant_type"] != "password" || formulario["client_id"] != cliente["client_id"]
                || formulario["client_secret"] != cliente["client_secret"] || usuario == null)
                return Json(401, "{\"error\":\"invalid_grant\",\"error_description\":\"Usuário, senha ou cliente inválidos\"}");
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = usuario;
            return Json(200, "{\"access_token\":\"" + token + "\",\"token_type\":\"bearer\",\"expires_in\":3600}");
        }

        Resposta Processa(Usuario usuario, string corpo, bool simplificada)
        {
            XmlDocument xml = CarregaAssinado(corpo);
            Exige(Campo(xml, "numeroAEDF") == usuario.Aedf, "AEDF não autorizada para o prestador " + usuario.Cnpj);
            int cfps;
            Exige(int.TryParse(Campo(xml, "cfps"), out cfps) && cfps >= 9201 && cfps <= 9211, "CFPS inválido: " + Campo(xml, "cfps"));
            XmlNodeList itens = xml.GetElementsByTagName("itemServico");
            Exige(itens.Count > 0, "A nota deve ter ao menos um item de serviço");
            decimal soma = 0;
            foreach (XmlElement item in itens) soma += Valor(item["valorTotal"].InnerText);
            Exige(soma == Valor(Campo(xml, "valorTotalServicos")), "valorTotalServicos difere da soma dos valores dos itens");
            Exige(simplificada || (!string.IsNullOrEmpty(Campo(xml, "identificacaoTomador")) && !string.IsNullOrEmpty(Campo(xml, "razaoSocialTomador"))),
                "Identificação e razão social do tomador são obrigatórias");

            Nota nota = new Nota
            {
                Id = notas.Count + 1,
                Prestador = usuario,
                Numero = notas.Count(n => n.Prestador.Cnpj == usuario.Cnpj) + 1,
                Codigo = Guid.NewGuid().ToString("N").ToUpper(),
                DataEmissao = DateTime.Parse(Campo(xml, "dataEmissao"), CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss")
            };
            notas.Add(nota);
            return Xml(200, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><xmlNfpse>" + DadosNota(nota) + "<codigoVerificacao>" + nota.Codigo
                + "</codigoVerificacao><dataEmissao>" + nota.DataEmissao + "</dataEmissao><statusNFPSe>0</statusNFPSe></xmlNfpse>");
        }

        Resposta Cancela(Usuario usuario, string corpo)
        {
            XmlDocument xml = CarregaAssinado(corpo);
            Exige(Campo(xml, "nuAedf") == usuario.Aedf, "AEDF não autorizada para o prestador " + usuario.Cnpj);
            Nota nota = NotaDoPrestador(usuario, Campo(xml, "nuNotaFiscal"));
            Exige(nota != null, "Nota fiscal " + Campo(xml, "nuNotaFiscal") + " não encontrada para o prestador " + usuario.Cnpj);
            Exige(nota.Status == 0, "A nota fiscal " + nota.Numero + " já está cancelada");
            nota.Status = 1;
            return Xml(200, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><xmlNfpse>" + DadosNota(nota) + "<statusNFPSe>1</statusNFPSe><dataCancelamento>"
                + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</dataCancelamento></xmlNfpse>");
        }

        Resposta Consulta(Nota nota)
        {
            if (nota == null) return Json(404, "");
            return Json(200, "{\"id\":" + nota.Id + ",\"numero\":" + nota.Numero + ",\"status\":" + nota.Status + ",\"cdVerificacao\":\""
                + nota.Codigo + "\",\"dataEmissao\":\"" + nota.DataEmissao + "\"}");
        }

        Nota NotaDoPrestador(Usuario usuario, string numero)
        {
            return notas.FirstOrDefault(n => n.Prestador.Cnpj == usuario.Cnpj && n.Numero.ToString() == numero);
        }

        static XmlDocument CarregaAssinado(string corpo)
        {
            XmlDocument xml = new XmlDocument { PreserveWhitespace = true };
            try { xml.LoadXml(corpo); }
            catch (XmlException e) { throw new Recusa("XML inválido: " + e.Message); }
            XmlNodeList assinaturas = xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            Exige(assinaturas.Count > 0, "Documento sem assinatura digital");
            SignedXml assinatura = new SignedXml(xml);
            assinatura.LoadXml((XmlElement)assinaturas[0]);
            Exige(assinatura.CheckSignature(), "Assinatura digital inválida");
            return xml;
        }

        static string DadosNota(Nota nota)
        {
            return "<cnpjPrestador>" + nota.Prestador.Cnpj + "</cnpjPrestador><inscricaoMunicipalPrestador>" + nota.Prestador.Inscricao
                + "</inscricaoMunicipalPrestador><numeroSerie>" + nota.Numero + "</numeroSerie>";
        }

        static void Exige(bool condicao, string mensagem)
        {
            if (!condicao) throw new Recusa(mensagem);
        }

        static string Campo(XmlDocument xml, string nome)
        {
            XmlNode no = xml.GetElementsByTagName(nome)[0];
            return no == null ? null : no.InnerText;
        }

        static decimal Valor(string texto)
        {
            return decimal.Parse(texto, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        static string Md5(string texto)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(texto))).Replace("-", "");
        }

        static string Mensagem(string texto)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><erro><message>" + SecurityElement.Escape(texto) + "</message></erro>";
        }

        static Resposta Xml(int status, string corpo) { return new Resposta { Status = status, Tipo = "application/xml", Corpo = corpo }; }

        static Resposta Json(int status, string corpo) { return new Resposta { Status = status, Tipo = "application/json", Corpo = corpo }; }
    }
}
