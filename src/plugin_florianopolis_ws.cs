/*
 * Adapts the plugin's RPS and NFS-e request objects to the Florianópolis municipal web API and
 * back. Each Beltaro entry point turns the request into the city's XML or a query URL, gets an
 * OAuth bearer token where the call needs one, sends it with HttpWebRequest, and returns the reply
 * rewritten as the response XML the caller expects through the ref parameter. A successful
 * emission writes small text files under a lotes folder, one keyed by protocol and one by CNPJ
 * plus RPS identity, and the later status queries read these back to find the verification code.
 * Two static holder classes carry state between calls: one is filled before each CST calculation,
 * the other when a protocol file is loaded and read again when the lot-query response is built, so
 * those calls must stay in that order.
 */
using nfsetipos;
using System;
using System.Collections;
using System.Text;

using System.Xml;

using System.Net;
using System.IO;

using System.Security.Cryptography.X509Certificates;


namespace plugins
{
    /// <summary>
    /// Implements the plugin interface; the host picks production or homologation from RetornaURLs
    /// and passes that base URL to every operation, which appends its own relative path.
    /// </summary>
    public class plugin_florianopolis_ws : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Versao reports only this short value; VERSAO is used just as the suffix of the log line
        /// each operation writes first.
        /// </summary>
        private const string VERSAONOVA = "20"; //(Major.Minor) -> (Major+1.Minor)
        private const string VERSAO = "v20 11/09/2024"; // (Major.Minor) -> (Major+1.Minor)
        /// <summary>
        /// Hands the host the short plugin version through the ref parameter, ignoring whatever
        /// value came in.
        /// </summary>
        public void Versao(ref string versao) { versao = VERSAONOVA; }

        /// <summary>
        /// Both base addresses end with a slash, because every operation concatenates a relative
        /// path such as autenticacao/oauth/token straight onto the URL it receives.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {            
            producao = "https://nfps-e.pmf.sc.gov.br/api/v1/";
            homologacao = "https://nfps-e-hml.pmf.sc.gov.br/api/v1/";
        }

        /// <summary>
        /// Certificate validation callback: logs the server certificate's name and accepts the
        /// connection only when the SSL stack reported no policy errors at all.
        /// </summary>
        static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
		

        /// <summary>
        /// Sends a single RPS: convert to the city's XML, normalise decimals, sign, get a token,
        /// post to the normal or simplified endpoint and convert the reply; a conversion failure
        /// skips all network calls and returns an E90 message carrying the converter's error text.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_florianopolis_ws BeltaroEnviarLoteRps " + VERSAO);
            string xmlEnvio = "";
            string erro = "";
            bool NFsimplificada = false;
            // NFsimplificada comes back true only for the simplified-note branch (no tomador and
            // usaNFSimplificada set to sim), and it later decides which processing endpoint is
            // called.
            if (ConverteEnviarLoteRpsEnvio(envio, out xmlEnvio, out erro, out NFsimplificada))
            {
                // Decimals appended by string concatenation follow the current culture, so 150,50
                // becomes 150.50 here; free text was escaped by TextoXml so its commas are not
                // touched by this replacement.
                xmlEnvio = xmlEnvio.Replace(",", ".");
                nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

                XmlDocument xmlDoc = new XmlDocument();
                // Loading into an XmlDocument is what lets the signer work on the tree; it also
                // turns the escaped commas from TextoXml back into plain commas when OuterXml is
                // read afterwards.
                xmlDoc.LoadXml(xmlEnvio);
                if (certificado != null)
                {
                    nfsecomum.Log.WriteLine("certificado versao: " + certificado.Version);
                    nfsecomum.Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                
                    // Without a certificate the XML is sent unsigned; the tag name
                    // valorTotalServicos is passed to the signer, which is defined elsewhere.
                    nfsecomum.AssinadorXml.AssinaXML(certificado, "valorTotalServicos", null, null, ref xmlDoc);
                }
                xmlEnvio = xmlDoc.OuterXml;
                nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);

                String login = "";
                String senha = "";
                String clientID = "";
                String clientSecret = "";

                // Recupera o Client_id e o Client_secret da configuração do prestador
                clientID = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "client_id");
                clientSecret = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "client_secret");

                // Recupera o login e a senha do usuário das credenciais
                if (envio.Credenciais != null)
                {
                    login = envio.Credenciais.Usuario;
                    // The password is sent as the uppercase 32-character hex MD5 of its ASCII
                    // bytes; when Credenciais is null both login and password stay empty strings
                    // and are still sent in the token request.
                    senha = getMD5Hash(envio.Credenciais.Senha).ToUpper();
                }

                // On any failure SolicitaToken returns the exception message instead of a token,
                // and that text is used unchanged as the bearer value below.
                string token = SolicitaToken(url, certificado, "POST", clientID, clientSecret, login, senha);
                nfsecomum.Log.WriteLine("TOKEN: " + token);

                // The base URL already ends with a slash, so only the relative endpoint path is
                // appended.
                if (NFsimplificada)
                {
                    url = url + "processamento/notas/processa-simplificada";
                }
                else { url = url + "processamento/notas/processa"; }

                nfsecomum.Log.WriteLine("URL: " + url);

                // Transmite returns the body of error responses as well, so resp can hold a
                // rejection message; it is an empty string only when no response came back at all.
                String resp = Transmite(url, certificado, "POST", token, xmlEnvio);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resp);

                // Passes the request too, because on success the converter writes the protocol and
                // RPS control files that the later consultation calls rely on.
                resposta = converteEnviarLoteRpsResposta(resp, envio, xmlEnvio);
            }
            else
            {
                // erro de conversão do xml
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E90</Codigo><Mensagem>" + erro + "</Mensagem><Correcao>Corrigir xml de envio.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
            // Logged on both paths, so the log always shows exactly what was handed back to the
            // host.
            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        #region metodos não implementados
        /// <summary>
        /// The synchronous send is not offered; the caller receives the standard not-implemented
        /// response built by the shared routine.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
			nfsecomum.Log.WriteLine("plugin_florianopolis_ws BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        } 
        #endregion

        /// <summary>
        /// Looks the protocol up in the lotes folder to recover the verification code, then queries
        /// the note by that code and the provider's municipal registration; this GET carries no
        /// bearer token.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_florianopolis_ws BeltaroConsultarLoteRps " + VERSAO);
            
            String protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;
            // The protocol has the form CNPJ.code and is used directly as the control file name;
            // loading it also fills the static Rps holder that converteConsultarLoteRpsResposta
            // reads below.
            String codigoVerificacao = CarregaCodigoVerificacao(protocolo);
            String inscrMun = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            // An empty code means the control file was missing or unreadable (the error is only
            // logged), so the answer is situation 3 with an error message and no request is sent.
            if(codigoVerificacao == "")
            {
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E00</Codigo><Mensagem>Protocolo inválido ou não encontrado em arquivo de controle na pasta lotes</Mensagem><Correcao>O protocolo contém o formato CNPJ.CodVerificação e o arquivo contém: código verificacao,\tnumeroRps, serieRps e tipoRps.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
            else
            {
                // Builds consultas/notas/codigo/{code}/{registration} on top of the base URL.
                url = url + "consultas/notas/codigo/" + codigoVerificacao + "/" + inscrMun;
                nfsecomum.Log.WriteLine("URL: " + url);

                String resp = TransmiteConsultaLote(url, certificado);
                nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resp);

                // Must run after CarregaCodigoVerificacao, because the RPS number, series and type
                // in the answer come from the static Rps fields that call filled.
                resposta = converteConsultarLoteRpsResposta(resp);
            }

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Finds the verification code stored under CNPJ.numero.serie.tipo when the note was sent,
        /// then runs the same by-code query as the lot consultation.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_florianopolis_ws BeltaroConsultarNfseRps " + VERSAO);

            // For example CNPJ 111, RPS 25, series A, type 1 gives the key 111.25.A.1, the same
            // key GravaConsultaRps used when the note was accepted.
            string chaveRps = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero +
                    "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            String codigoVerificacao = "";

            // Success needs no action here; the code found is used after the if.
            if (CarregaConsultaRps(chaveRps, out codigoVerificacao))
            {
            }
            else
            {
                // Without a stored code nothing is queried and the caller gets the not-implemented
                // response instead.
                resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
                nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
                return;
            }

            String inscrMun = envio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            url = url + "consultas/notas/codigo/" + codigoVerificacao + "/" + inscrMun;
            nfsecomum.Log.WriteLine("URL: " + url);

            String resp = TransmiteConsultaLote(url, certificado);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resp);

            // The request is passed so the answer can echo the RPS identity the caller asked
            // about, rather than the static Rps holder.
            resposta = converteConsultarNfseRpsResposta(resp, envio);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Queries a single note by number: only the final number of the requested range is used,
        /// and this query needs a bearer token obtained first with the provider's client and user
        /// credentials.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_florianopolis_ws BeltaroConsultarNfse " + VERSAO);
            String login = "";
            String senha = "";
            String clientID = "";
            String clientSecret = "";

            // Recupera o Client_id e o Client_secret da configuração do prestador
            clientID = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "client_id");
            clientSecret = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "client_secret");

            // Recupera o login e a senha do usuário das credenciais
            if (envio.Credenciais != null)
            {
                login = envio.Credenciais.Usuario;
                senha = getMD5Hash(envio.Credenciais.Senha).ToUpper();
            }

            // The token is requested from the base URL; SolicitaToken appends its own path and
            // does not change url here.
            string token = SolicitaToken(url, certificado, "POST", clientID, clientSecret, login, senha);
            nfsecomum.Log.WriteLine("TOKEN: " + token);

            // The number placed in the URL is whatever VerificaNumeroNfseParam returns for the
            // provider's CNPJ and the range's final number.
            String numeroNota = Funcoes.FunGenericas.VerificaNumeroNfseParam(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
            url = url + "consultas/notas/numero/" + numeroNota;
            nfsecomum.Log.WriteLine("URL: " + url);

            String resp = TransmiteConsultaporNota(url, certificado, token);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resp);

            // The request is passed only for the not-found message, which quotes the range's
            // initial number.
            resposta = converteConsultarNfseResposta(resp, envio);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Cancels a note: build and sign the cancellation XML, obtain a token, post it to the
        /// cancellation endpoint and turn the reply into a cancellation response; unlike emission
        /// there is no conversion failure branch.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_florianopolis_ws BeltaroCancelarNfse " + VERSAO);

            // The built XML always carries a fixed cancellation reason and an empty verification
            // code element.
            string xmlEnvio = ConverteCancelarNfse(envio);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlEnvio);
            if (certificado != null)
            {
                nfsecomum.Log.WriteLine("certificado versao:" + certificado.Version);
                nfsecomum.Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());

                // Signing is skipped without a certificate; the tag name codigoVerificacao is
                // passed to the signer, which is defined elsewhere.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "codigoVerificacao", null, null, ref xmlDoc);
            }
            xmlEnvio = xmlDoc.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);

            String login = "";
            String senha = "";
            String clientID = "";
            String clientSecret = "";

            // Recupera o Client_id e o Client_secret da configuração do prestador
            clientID = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "client_id");
            clientSecret = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "client_secret");

            // Recupera o login e a senha do usuário das credenciais
            if (envio.Credenciais != null)
            {
                login = envio.Credenciais.Usuario;
                senha = getMD5Hash(envio.Credenciais.Senha).ToUpper();
            }

            // Client id and secret are looked up by the CNPJ in the note identification, not by a
            // provider block as in the other operations.
            string token = SolicitaToken(url, certificado, "POST", clientID, clientSecret, login, senha);
            nfsecomum.Log.WriteLine("TOKEN: " + token);

            // Appended after the token request so the token call still sees the bare base URL.
            url = url + "cancelamento/notas/cancela";
            nfsecomum.Log.WriteLine("URL: " + url);

            String resp = Transmite(url, certificado, "POST", token, xmlEnvio);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resp);

            // Only the status, identifiers and message in the reply are read; xmlEnvio is passed
            // but not used by the converter.
            resposta = converteCancelarNfseResposta(resp, envio, xmlEnvio);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Builds the city's XML for the lot's only RPS by string concatenation and returns true,
        /// or false with erro set when the lot has more than one RPS or lacks a tomador without the
        /// simplified mode; the simplified branch runs only when the tomador is absent and
        /// usaNFSimplificada is sim. Both branches append elements in alphabetical order of tag
        /// name, inside items as well.
        /// </summary>
        public bool ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio envio, out string xmlEnvio, out string erro, out bool NFsimplificada)
        {
            // The configured value is lowercased and trimmed, so only the text sim, in any case
            // and spacing, enables the simplified note.
            string tipo = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "usaNFSimplificada").ToLower().Trim();

            // This switch adds a baseCalculo element to every item; the header baseCalculo is
            // written regardless.
            bool enviaBaseCalculoItem = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnviaBaseCalculoItem").ToLower() == "sim";

            xmlEnvio = "";
            erro = "";
            NFsimplificada = false;

            // Only ListaRps[0] is ever read below, so a lot with two or more RPS is refused before
            // anything is built.
            if (envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps > 1)
            {
                erro = "ERRO: ESTE PLUGIN ACEITA ENVIAR APENAS UMA NOTA POR VEZ";
                nfsecomum.Log.WriteLine(erro);
                return false;

            }

            string nomeMunicipioTomador = "";
            decimal valorIss = 0;
            decimal valorServico = 0;
            decimal baseCalculo = 0;
            int CST;
            bool issZerado = false;
            /////////////////////////////////////////////////////

            nfsetipos.tcInfDeclaracaoPrestacaoServico infDeclaracao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            // inf gives the RPS identity used to match service lines and complements; tom may be
            // null, which selects the simplified path or the tomador error.
            nfsetipos.tcInfRps inf = infDeclaracao.Rps;
            nfsetipos.tcDadosTomador tom = infDeclaracao.Tomador;

            String CSTRps = "";
            String CFPSrps = "";
            ////////////////////

            foreach (tcComplementoRps serv in envio.ComplementoRps)
            {
                // Complements of every RPS entry are scanned and the last CFPS or CST found wins;
                // a CST given here later overrides the calculated one for all items.
                if (serv.Complemento != null)
                {
                    foreach (tcComplemento com in serv.Complemento)
                    {
                        if (com.Nome.Equals("CFPS", StringComparison.OrdinalIgnoreCase)) CFPSrps = com.Valor;
                        if (com.Nome.Equals("CST", StringComparison.OrdinalIgnoreCase)) CSTRps = com.Valor;
                    }
                }
            }


            // A lot without tomador is only acceptable when the simplified note is configured;
            // otherwise the error text is returned to the caller.
            if (tom == null && tipo != "sim")
            {
                erro = "É OBRIGATÓRIO O ENVIO DOS DADOS DO TOMADOR";
                nfsecomum.Log.WriteLine(erro);
                return false;
            }

            // The municipality codes and states gathered here feed CalcularCFPS; the tomador
            // fields are filled inside each branch below.
            DadosIBGE ibge = new DadosIBGE();
            {
                ibge.servico_CodMunicipio = infDeclaracao.Servico.CodigoMunicipio;
                ibge.prestador_CodMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                ibge.prestador_uf = envio.ComplementoLote.DadosPrestador.Endereco.Uf;
            }
            #region nota FSC
            // Simplified note: with no tomador data the tomador location is taken to be the
            // service municipality and the provider's state, and the CFPS is fixed instead of
            // calculated.
            if (tipo == "sim" && tom == null)
            {
                NFsimplificada = true;
                xmlEnvio = "";
                xmlEnvio = xmlEnvio + "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r";
                xmlEnvio = xmlEnvio + "<xmlProcessamentoNfpseSimplificada>\r";
                ibge.tomador_CodMunicipio = infDeclaracao.Servico.CodigoMunicipio;
                ibge.tomador_uf = envio.ComplementoLote.DadosPrestador.Endereco.Uf;

                baseCalculo = 0;
                // A BaseCalculo complement for this RPS sets the header base; a missing or empty
                // value counts as zero.
                String basecalculoUltNota = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "BaseCalculo", inf.IdentificacaoRps.Numero, inf.IdentificacaoRps.Serie, inf.IdentificacaoRps.Tipo);
                if (basecalculoUltNota == null || basecalculoUltNota.Equals("")) basecalculoUltNota = "0";
                // Dots become commas before Convert.ToDecimal, which parses with the current
                // culture; under a comma-decimal culture 100.50 becomes 100,50 and parses as
                // 100.50.
                basecalculoUltNota = basecalculoUltNota.Replace(".", ",");

                baseCalculo = Convert.ToDecimal(basecalculoUltNota);
                nfsecomum.Log.WriteLine("baseCalculo2:" + baseCalculo);
                // A zero base is written as the literal <baseCalculo>0</baseCalculo> so the final
                // Replace can later fill it with the summed service value.
                if (baseCalculo > 0)
                {
                    xmlEnvio = xmlEnvio + "<baseCalculo>" + baseCalculo + "</baseCalculo>\r";
                }
                else
                {
                    xmlEnvio = xmlEnvio + "<baseCalculo>0</baseCalculo>\r";
                }

                xmlEnvio = xmlEnvio + "<baseCalculoSubstituicao>" + 0 + "</baseCalculoSubstituicao>\r";

                // The simplified path writes the fixed code and never calls CalcularCFPS, and any
                // CFPS complement is ignored here.
                xmlEnvio = xmlEnvio + "<cfps>9201</cfps>\r";

                #region Observações
                // Only the first RPS complement's observation is used, escaped through TextoXml.
                if (envio.ComplementoRps[0].Observacao != null)
                {
                    xmlEnvio = xmlEnvio + "<dadosAdicionais>" + TextoXml(envio.ComplementoRps[0].Observacao) + "</dadosAdicionais>\r";
                }
                #endregion
                xmlEnvio = xmlEnvio + "<dataEmissao>" + infDeclaracao.Rps.DataEmissao.ToString("yyyy-MM-dd") + "</dataEmissao>\r";
                #region Identificação
                // Joins number, series and type with hyphens, e.g. RPS 25 series A type 1 becomes
                // 25-A-1.
                xmlEnvio = xmlEnvio + "<identificacao>" + inf.IdentificacaoRps.Numero + "-" + inf.IdentificacaoRps.Serie + "-" + inf.IdentificacaoRps.Tipo + "</identificacao>\r";

                #endregion 
                #region Itens
                xmlEnvio = xmlEnvio + "<itensServico>\r"; // ABERTURA

                // The switch is read again with the same key, so the value read at the start of
                // the method is recomputed with the same result.
                enviaBaseCalculoItem = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnviaBaseCalculoItem").ToLower() == "sim";
                issZerado = false;
                valorServico = 0;
                valorIss = 0;
                // Totals restart at zero, and issZerado becomes true if any matching item is sent
                // with a zero rate.
                for (int i = 0; i < envio.ComplementoServicos.Length; i++)
                {
                    // Service lines are matched by series and number only; the RPS type is not
                    // compared.
                    if (envio.ComplementoServicos[i].IdentificacaoRps.Serie == inf.IdentificacaoRps.Serie && envio.ComplementoServicos[i].IdentificacaoRps.Numero == inf.IdentificacaoRps.Numero)
                    {

                        nfsetipos.tcDadosServico serv = envio.ComplementoServicos[i].Servico;
                        // CalcularCST reads these static fields rather than parameters, so every
                        // field it uses is overwritten for this item before the call.
                        DadosCalculoCst.numeroRps = inf.IdentificacaoRps.Numero;
                        DadosCalculoCst.serieRps = inf.IdentificacaoRps.Serie;
                        DadosCalculoCst.tipo = inf.IdentificacaoRps.Tipo;
                        DadosCalculoCst.seqServico = envio.ComplementoServicos[i].SeqServico;
                        DadosCalculoCst.issRetido = serv.IssRetido;
                        DadosCalculoCst.simplesNacional = infDeclaracao.OptanteSimplesNacional;
                        DadosCalculoCst.valorIss = serv.Valores.ValorIss;
                        // The CST complement read above takes precedence; int.Parse throws if it
                        // is not a plain integer, and nothing in this method catches that.
                        CST = CalcularCST(envio);
                        if (!String.IsNullOrEmpty(CSTRps)) CST = int.Parse(CSTRps);

                        xmlEnvio = xmlEnvio + "<itemServico>\r";

                        // A rate is sent only when the CST is not 1 and the provider is not a
                        // Simples Nacional optant (value 2); in every other case the item rate is
                        // zero and the whole note's ISS is sent as zero.
                        if (!CST.Equals(1) && DadosCalculoCst.simplesNacional == 2)
                        {
                            // The percentage becomes a fraction: 5 becomes 0.05, written as 0,05
                            // under a comma culture and turned into 0.05 by the sender's comma
                            // replacement.
                            xmlEnvio = xmlEnvio + "<aliquota>" + ((envio.ComplementoServicos[i].Servico.Valores.Aliquota) / 100) + "</aliquota>\r";
                        }
                        else
                        {
                            xmlEnvio = xmlEnvio + "<aliquota>0</aliquota>\r";
                            issZerado = true;
                        }

                        // Simples Nacional optants (value 1) start with a zero item base, others
                        // with the item's service value.
                        baseCalculo = DadosCalculoCst.simplesNacional == 1 ? 0 : serv.Valores.ValorServicos;
                        
                        // A positive BaseCalculo complement on the service line replaces the base
                        // computed just above.
                        if (envio.ComplementoServicos[i].Complemento != null)
                        {
                            decimal baseComplemento = 0;
                            for (int nro = 0; nro < envio.ComplementoServicos[i].Complemento.Length; nro++)
                            {
                                if (envio.ComplementoServicos[i].Complemento[nro].Nome.ToLower() == "basecalculo")
                                {
                                    // TryParse uses the current culture and leaves zero on
                                    // failure, so an unparsable value keeps the computed base.
                                    decimal.TryParse(envio.ComplementoServicos[i].Complemento[nro].Valor, out baseComplemento);
                                }
                            }
                            if (baseComplemento > 0)
                            {
                                baseCalculo = baseComplemento;
                            }
                        }
                        
                        if (enviaBaseCalculoItem)
                        {
                            xmlEnvio = xmlEnvio + "<baseCalculo>" + baseCalculo.ToString() + "</baseCalculo>\r";
                        }
                        xmlEnvio = xmlEnvio + "<cst>" + CST + "</cst>\r";

                        //se o parametro usar Lista CNAE estiver =sim procura a lista de acordo com o CNAE, se nao nao encontrar utiliza de forma normal
                        String xmlIdItemListaServico = serv.ItemListaServico.Replace(".", "");
                        // With usaListaCNAE set to sim the id comes from the CNAE table lookup
                        // instead of the service list item with its dots removed, e.g. 01.07
                        // becomes 0107.
                        if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "usaListaCNAE").Trim().ToLower().Equals("sim"))
                        {
                            xmlIdItemListaServico = Cnae.Pesquisa(envio.ComplementoServicos[i].Servico.CodigoCnae);
                        }


                        xmlEnvio = xmlEnvio + "<descricaoServico>" + TextoXml(envio.ComplementoServicos[i].Servico.Discriminacao) + "</descricaoServico>\r" + "<idCNAE>" + xmlIdItemListaServico + "</idCNAE>\r";
                        // When any discount or deduction is present the item is sent as quantity 1
                        // at the full service value, so quantity times unit price always equals
                        // the total.
                        if ((serv.Valores.DescontoCondicionadoSpecified && serv.Valores.DescontoCondicionado > 0) || (serv.Valores.DescontoIncondicionadoSpecified && serv.Valores.DescontoIncondicionado > 0) || (serv.Valores.ValorDeducoesSpecified && serv.Valores.ValorDeducoes > 0))
                        {
                            xmlEnvio = xmlEnvio + "<quantidade>1</quantidade>\r<valorTotal>" + serv.Valores.ValorServicos + "</valorTotal>\r<valorUnitario>" + serv.Valores.ValorServicos + "</valorUnitario>\r";
                        }
                        else
                        {
                            decimal celQuantidade = envio.ComplementoServicos[i].Quantidade;
                            decimal celValorUnitario = envio.ComplementoServicos[i].ValorUnitario;
                            // Quantity and unit price are kept only when they multiply exactly to
                            // the service value; 2 × 50 for 100 is kept, while 3 × 33.33 gives
                            // 99.99 and is sent as 1 × 100.
                            if ((celQuantidade * celValorUnitario) != serv.Valores.ValorServicos)
                            {
                                celQuantidade = 1;
                                celValorUnitario = serv.Valores.ValorServicos;
                                xmlEnvio = xmlEnvio + "<quantidade>" + celQuantidade.ToString() + "</quantidade>\r<valorTotal>" + serv.Valores.ValorServicos + "</valorTotal>\r<valorUnitario>" + celValorUnitario.ToString() + "</valorUnitario>\r";
                            }
                            else
                            {
                                xmlEnvio = xmlEnvio + "<quantidade>" + envio.ComplementoServicos[i].Quantidade + "</quantidade>\r<valorTotal>" + serv.Valores.ValorServicos + "</valorTotal>\r<valorUnitario>" + envio.ComplementoServicos[i].ValorUnitario + "</valorUnitario>\r";
                            }
                        }
                        xmlEnvio = xmlEnvio + "</itemServico>\r";
                        // ISS and service values are summed over all matching items for the header
                        // totals.
                        valorIss = valorIss + envio.ComplementoServicos[i].Servico.Valores.ValorIss;
                        valorServico = valorServico + envio.ComplementoServicos[i].Servico.Valores.ValorServicos;

                    }
                }
                xmlEnvio = xmlEnvio + "</itensServico>\r"; // FECHA ITENS



                #endregion

                // The AEDF number comes from the configurator under the provider's CNPJ taken from
                // the lot complement.
                xmlEnvio = xmlEnvio + "<numeroAEDF>" + Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "AEDF") + "</numeroAEDF>\r";
                // A single zero-rate item zeroes the ISS of the whole note, regardless of the
                // other items.
                if (issZerado) xmlEnvio = xmlEnvio + "<valorISSQN>0</valorISSQN>\r";
                else xmlEnvio = xmlEnvio + "<valorISSQN>" + valorIss + "</valorISSQN>\r";
                xmlEnvio = xmlEnvio + "<valorISSQNSubstituicao>" + 0 + "</valorISSQNSubstituicao>\r";
                xmlEnvio = xmlEnvio + "<valorTotalServicos>" + valorServico + "</valorTotalServicos>\r";
                xmlEnvio = xmlEnvio + "</xmlProcessamentoNfpseSimplificada>";

                // se for simples e aliquota não for zero
                if (!issZerado)
                {
                    // When no item was zeroed, every <baseCalculo>0</baseCalculo> in the text,
                    // header and items alike, takes the summed service value; with items of 120
                    // and 80 they become 200.
                    xmlEnvio = xmlEnvio.Replace("<baseCalculo>0</baseCalculo>", "<baseCalculo>" + valorServico + "</baseCalculo>");
                }

                return true;
            }
            #endregion 
            else
            {
            #region normal
                // Normal note with tomador: the tomador's own municipality and state feed the CFPS
                // calculation and its address and contact fill the tomador elements.
                ibge.tomador_CodMunicipio = tom.Endereco.CodigoMunicipio;
                ibge.tomador_uf = tom.Endereco.Uf;
                xmlEnvio = "<?xml version=\"1.0\"?>\r<xmlProcessamentoNfpse>\r";
                xmlEnvio = xmlEnvio + "<bairroTomador>" + TextoXml(tom.Endereco.Bairro) + "</bairroTomador>\r";

                //da inserções de base calculo 
                baseCalculo = 0;
                // Same BaseCalculo complement handling as in the simplified branch: empty counts
                // as zero and dots become commas before the culture-dependent conversion.
                String BaseCalculoUltNota = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "BaseCalculo", inf.IdentificacaoRps.Numero, inf.IdentificacaoRps.Serie, inf.IdentificacaoRps.Tipo);
                if (BaseCalculoUltNota == null || BaseCalculoUltNota.Equals("")) BaseCalculoUltNota = "0";
                BaseCalculoUltNota = BaseCalculoUltNota.Replace(".", ",");

                baseCalculo = Convert.ToDecimal(BaseCalculoUltNota);
                nfsecomum.Log.WriteLine("baseCalculo2:" + baseCalculo);
                if (baseCalculo > 0)
                {
                    xmlEnvio = xmlEnvio + "<baseCalculo>" + baseCalculo + "</baseCalculo>\r";
                }
                else
                {
                    xmlEnvio = xmlEnvio + "<baseCalculo>0</baseCalculo>\r";
                }

                // A CFPS complement wins; otherwise CalcularCFPS chooses from the three
                // municipalities and whether ISS is withheld, and may return 0 when no rule
                // matches.
                xmlEnvio = xmlEnvio + (!string.IsNullOrEmpty(CFPSrps) ? "<cfps>" + CFPSrps + "</cfps>\r" : "<cfps>" + CalcularCFPS(ibge, infDeclaracao.Servico.IssRetido) + "</cfps>\r");

                // se tomador nao é de fora do Brasil
                if (!tomadorEstrangeiro(tom))
                {
                    // The municipality code is written only for a domestic tomador with a positive
                    // code.
                    if (tom.Endereco.CodigoMunicipio > 0)
                    {
                        xmlEnvio = xmlEnvio + "<codigoMunicipioTomador>" + tom.Endereco.CodigoMunicipio + "</codigoMunicipioTomador>\r";
                    }
                }

                // The postal code is written even when empty or null, which yields an empty
                // element.
                xmlEnvio = xmlEnvio + "<codigoPostalTomador>" + tom.Endereco.Cep + "</codigoPostalTomador>\r";
                if (tom.Endereco.Complemento != null)
                {
                    xmlEnvio = xmlEnvio + "<complementoEnderecoTomador>" + TextoXml(tom.Endereco.Complemento) + "</complementoEnderecoTomador>\r";
                }
                if (envio.ComplementoRps[0].Observacao != null)
                {
                    xmlEnvio = xmlEnvio + "<dadosAdicionais>" + TextoXml(envio.ComplementoRps[0].Observacao) + "</dadosAdicionais>\r";
                }
                xmlEnvio = xmlEnvio + "<dataEmissao>" + infDeclaracao.Rps.DataEmissao.ToString("yyyy-MM-dd") + "</dataEmissao>\r";
                // Email is optional and needs both the contact block and the address.
                if (tom.Contato != null && tom.Contato.Email != null)
                {
                    xmlEnvio = xmlEnvio + "<emailTomador>" + TextoXml(tom.Contato.Email) + "</emailTomador>\r";
                }

                // The CPF or CNPJ is written unescaped, as it comes in the tomador identification.
                xmlEnvio = xmlEnvio + "<identificacaoTomador>" + tom.IdentificacaoTomador.CpfCnpj.Item + "</identificacaoTomador>\r";

                // se tiver inscrição de tomador
                if (tom.IdentificacaoTomador.InscricaoMunicipal != null && tom.IdentificacaoTomador.InscricaoMunicipal.Trim() != "")
                {
                    // A blank or whitespace-only registration leaves the element out.
                    xmlEnvio = xmlEnvio + "<inscricaoMunicipalTomador>" + tom.IdentificacaoTomador.InscricaoMunicipal + "</inscricaoMunicipalTomador>\r";
                }

                #region Itens
                xmlEnvio = xmlEnvio + "<itensServico>\r"; // ABERTURA

                issZerado = false;
                // Same item construction as the simplified branch, except that ISS and value
                // totals are not reset here and start from the zeros set at declaration.
                for (int i = 0; i < envio.ComplementoServicos.Length; i++)
                {
                    if (envio.ComplementoServicos[i].IdentificacaoRps.Serie == inf.IdentificacaoRps.Serie && envio.ComplementoServicos[i].IdentificacaoRps.Numero == inf.IdentificacaoRps.Numero)
                    {
                        nfsetipos.tcDadosServico serv = envio.ComplementoServicos[i].Servico;
                        DadosCalculoCst.numeroRps = inf.IdentificacaoRps.Numero;
                        DadosCalculoCst.serieRps = inf.IdentificacaoRps.Serie;
                        DadosCalculoCst.tipo = inf.IdentificacaoRps.Tipo;
                        DadosCalculoCst.seqServico = envio.ComplementoServicos[i].SeqServico;
                        DadosCalculoCst.issRetido = serv.IssRetido;
                        DadosCalculoCst.simplesNacional = infDeclaracao.OptanteSimplesNacional;
                        DadosCalculoCst.valorIss = serv.Valores.ValorIss;
                        CST = CalcularCST(envio);
                        if (!String.IsNullOrEmpty(CSTRps)) CST = int.Parse(CSTRps);

                        xmlEnvio = xmlEnvio + "<itemServico>\r";

                        if (!CST.Equals(1) && DadosCalculoCst.simplesNacional == 2)
                        {
                            xmlEnvio = xmlEnvio + "<aliquota>" + ((envio.ComplementoServicos[i].Servico.Valores.Aliquota) / 100) + "</aliquota>\r";
                        }
                        else
                        {
                            xmlEnvio = xmlEnvio + "<aliquota>0</aliquota>\r";
                            issZerado = true;
                        }

                        // Simples Nacional optants get a zero item base unless a BaseCalculo
                        // complement below gives a positive one.
                        baseCalculo = DadosCalculoCst.simplesNacional == 1 ? 0 : serv.Valores.ValorServicos;

                        
                        if (envio.ComplementoServicos[i].Complemento != null)
                        {
                            decimal baseComplemento = 0;
                            for (int nro = 0; nro < envio.ComplementoServicos[i].Complemento.Length; nro++)
                            {
                                if (envio.ComplementoServicos[i].Complemento[nro].Nome.ToLower() == "basecalculo")
                                {
                                    decimal.TryParse(envio.ComplementoServicos[i].Complemento[nro].Valor, out baseComplemento);
                                }
                            }
                            if (baseComplemento > 0)
                            {
                                baseCalculo = baseComplemento;
                            }
                        }
                        
                        if (enviaBaseCalculoItem)
                        {
                            xmlEnvio = xmlEnvio + "<baseCalculo>" + baseCalculo.ToString() + "</baseCalculo>\r";
                        }
                        xmlEnvio = xmlEnvio + "<cst>" + CST + "</cst>\r";

                        //se o parametro usar Lista CNAE estiver =sim procura a lista de acordo com o CNAE, se nao nao encontrar utiliza de forma normal
                        String xmlIdItemListaServico = serv.ItemListaServico.Replace(".", "");
                        if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "usaListaCNAE").Trim().ToLower().Equals("sim"))
                        {
                            xmlIdItemListaServico = Cnae.Pesquisa(envio.ComplementoServicos[i].Servico.CodigoCnae);
                        }


                        xmlEnvio = xmlEnvio + "<descricaoServico>" + TextoXml(envio.ComplementoServicos[i].Servico.Discriminacao) + "</descricaoServico>\r" + "<idCNAE>" + xmlIdItemListaServico + "</idCNAE>\r";
                        if ((serv.Valores.DescontoCondicionadoSpecified && serv.Valores.DescontoCondicionado > 0) || (serv.Valores.DescontoIncondicionadoSpecified && serv.Valores.DescontoIncondicionado > 0) || (serv.Valores.ValorDeducoesSpecified && serv.Valores.ValorDeducoes > 0))
                        {
                            xmlEnvio = xmlEnvio + "<quantidade>1</quantidade>\r<valorTotal>" + serv.Valores.ValorServicos + "</valorTotal>\r<valorUnitario>" + serv.Valores.ValorServicos + "</valorUnitario>\r";
                        }
                        else
                        {
                            decimal celQuantidade = envio.ComplementoServicos[i].Quantidade;
                            decimal celValorUnitario = envio.ComplementoServicos[i].ValorUnitario;
                            if ((celQuantidade * celValorUnitario) != serv.Valores.ValorServicos)
                            {
                                celQuantidade = 1;
                                celValorUnitario = serv.Valores.ValorServicos;
                                xmlEnvio = xmlEnvio + "<quantidade>" + celQuantidade.ToString() + "</quantidade>\r<valorTotal>" + serv.Valores.ValorServicos + "</valorTotal>\r<valorUnitario>" + celValorUnitario.ToString() + "</valorUnitario>\r";
                            }
                            else
                            {
                                xmlEnvio = xmlEnvio + "<quantidade>" + envio.ComplementoServicos[i].Quantidade + "</quantidade>\r<valorTotal>" + serv.Valores.ValorServicos + "</valorTotal>\r<valorUnitario>" + envio.ComplementoServicos[i].ValorUnitario + "</valorUnitario>\r";
                            }
                        }
                        xmlEnvio = xmlEnvio + "</itemServico>\r";
                        valorIss = valorIss + envio.ComplementoServicos[i].Servico.Valores.ValorIss;
                        valorServico = valorServico + envio.ComplementoServicos[i].Servico.Valores.ValorServicos;
                        // The municipality name is taken from the first RPS complement, and only
                        // when at least one service line matched.
                        nomeMunicipioTomador = envio.ComplementoRps[0].NomeMunicipioTomador;

                    }
                }
                xmlEnvio = xmlEnvio + "</itensServico>\r"; // FECHA ITENS



                #endregion

                // Sets the country-code flag on the caller's tomador object; only the element text
                // below goes into the XML.
                tom.Endereco.CodigoPaisSpecified = true;
                xmlEnvio = xmlEnvio + "<logradouroTomador>" + TextoXml(tom.Endereco.Endereco) + "</logradouroTomador>\r";

                // The municipality name is sent only for a foreign tomador, since domestic ones
                // send the numeric code instead.
                if (tomadorEstrangeiro(tom))
                    xmlEnvio = xmlEnvio + "<nomeMunicipioTomador>" + TextoXml(nomeMunicipioTomador) + "</nomeMunicipioTomador>\r";

                xmlEnvio = xmlEnvio + "<numeroAEDF>" + Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "AEDF") + "</numeroAEDF>\r";
                xmlEnvio = xmlEnvio + "<numeroEnderecoTomador>" + TextoXml(tom.Endereco.Numero) + "</numeroEnderecoTomador>\r";

                // tomador fora do brasil
                string paisTomador = "1058";
                // Foreign tomador country: a positive code on the address wins, then a CodigoPais
                // complement for this RPS, then the first service line's country; when none apply
                // the default assigned above stays.
                if (tomadorEstrangeiro(tom))
                {
                    if (tom.Endereco.CodigoPais > 0)
                    {
                        paisTomador = tom.Endereco.CodigoPais.ToString();
                    }
                    else
                    {
                        // An empty complement falls through to the service line; this check
                        // compares only with the empty string.
                        string codigoPais = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "CodigoPais", inf.IdentificacaoRps.Numero, inf.IdentificacaoRps.Serie, inf.IdentificacaoRps.Tipo);
                        if(codigoPais != "")
                        {
                            paisTomador = codigoPais;
                        }
                        else
                        {
                            if (envio.ComplementoServicos[0].Servico.CodigoPais != null)
                            {
                                paisTomador = envio.ComplementoServicos[0].Servico.CodigoPais;
                            }
                        }
                    }
                }
                xmlEnvio = xmlEnvio + "<paisTomador>" + paisTomador + "</paisTomador>\r";

                xmlEnvio = xmlEnvio + "<razaoSocialTomador>" + TextoXml(tom.RazaoSocial) + "</razaoSocialTomador>\r";
                // A missing contact block still writes the telephone element, empty.
                xmlEnvio = xmlEnvio + "<telefoneTomador>" + TextoXml(tom.Contato != null ? tom.Contato.Telefone : null) + "</telefoneTomador>\r";
                // The state is written only for domestic tomadores.
                if (!tomadorEstrangeiro(tom))
                    xmlEnvio = xmlEnvio + "<ufTomador>" + tom.Endereco.Uf + "</ufTomador>\r";
                // As in the simplified path, one zero-rate item makes the total ISS zero.
                if (issZerado) xmlEnvio = xmlEnvio + "<valorISSQN>0</valorISSQN>\r";
                else xmlEnvio = xmlEnvio + "<valorISSQN>" + valorIss + "</valorISSQN>\r";
                xmlEnvio = xmlEnvio + "<valorTotalServicos>" + valorServico + "</valorTotalServicos>\r";
                xmlEnvio = xmlEnvio + "</xmlProcessamentoNfpse>";

                // se for simples e aliquota não for zero
                if (!issZerado)
                {
                    // Fills zero base elements with the summed service value when no item was
                    // zeroed, exactly as in the simplified branch.
                    xmlEnvio = xmlEnvio.Replace("<baseCalculo>0</baseCalculo>", "<baseCalculo>" + valorServico + "</baseCalculo>");
                }

                return true;
            }
            #endregion
        }

        /// <summary>
        /// Turns the city's XML reply to an emission into the send response: a verification code
        /// means success, which writes the two control files and returns a protocol; otherwise the
        /// first message element becomes an E99 error. Any exception, including a body that is not
        /// XML, ends in an E99 message holding up to 499 characters of the exception text.
        /// </summary>
        public string converteEnviarLoteRpsResposta(String respostaPref, BeltaroEnviarLoteRpsEnvio envio, String xmlEnvio)
        {
            String resp = "";
            String erros = "";

            try
            {
                // The control files are written relative to the working directory, so the folder
                // must exist before GravaCodigoVerificacao and GravaConsultaRps run.
                if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");

                XmlDocument xmlDoc = new XmlDocument();
                // The declaration is removed exactly as written; a declaration in any other form
                // is left in place.
                respostaPref = respostaPref.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
                xmlDoc.LoadXml(respostaPref);

                XmlNodeList listaCodigoVerificacao = xmlDoc.GetElementsByTagName("codigoVerificacao", "*");
                XmlNodeList listaCnpjPrestador = xmlDoc.GetElementsByTagName("cnpjPrestador", "*");

                #region consideração de sucesso no retorno

                // Both element lists are searched in any namespace; success also assumes a
                // cnpjPrestador element, otherwise Item(0) is null and the catch builds the error
                // reply.
                if (listaCodigoVerificacao.Count > 0)
                {
                    // The protocol is CNPJ.code, e.g. 111.ABC1, and the same string becomes the
                    // control file name read back by BeltaroConsultarLoteRps.
                    string protocolo = listaCnpjPrestador.Item(0).InnerText + "." + listaCodigoVerificacao.Item(0).InnerText;
                    nfsetipos.tcIdentificacaoRps identificacaoRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;
                    // Write failures are only logged inside the helpers, so the caller still
                    // receives a protocol whose file may be missing.
                    GravaCodigoVerificacao(protocolo, listaCodigoVerificacao.Item(0).InnerText, identificacaoRps.Numero, identificacaoRps.Serie, identificacaoRps.Tipo);
                    string chaveRps = listaCnpjPrestador.Item(0).InnerText + "." + identificacaoRps.Numero +
                        "." + identificacaoRps.Serie + "." + identificacaoRps.Tipo;
                    // This second file lets BeltaroConsultarNfseRps find the code from the RPS
                    // identity alone.
                    GravaConsultaRps(chaveRps, listaCodigoVerificacao.Item(0).InnerText);

                    // DataRecebimento is filled from the RPS issue date, not from any time in the
                    // city's reply.
                    resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                            "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                            "<Protocolo>" + protocolo + "</Protocolo>" +
                            "</EnviarLoteRpsResposta>";
                }
                #endregion 
                #region verifica se está nas mensagens de retorno 
                else
                {
                    // Without a verification code the first message element is taken as the error;
                    // if there is none the null access throws and the catch answers instead.
                    listaCodigoVerificacao = xmlDoc.GetElementsByTagName("message", "*");
                    erros = erros + "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + listaCodigoVerificacao.Item(0).InnerText + "</Mensagem><Correcao>99</Correcao></MensagemRetorno>";
                    resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<ListaMensagemRetorno>" + erros + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                } 
                #endregion
            }
            catch (Exception e)
            {
                string textoErro = e.ToString();
                // The exception text is cut to at most 499 characters and placed in the message
                // unescaped.
                resp = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + textoErro.Substring(0, Math.Min(499, textoErro.Length)) + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
            return resp;
        }

        /// <summary>
        /// Reads a flat JSON reply by splitting on commas and cutting fixed prefix lengths, so each
        /// key is expected at the start of its piece; when several pieces contain the same word,
        /// the last one wins.
        /// </summary>
        private void LeRespostaJson(string jsonNotaPref, out string status, out string numero, out string codigoVerificacao, out string dataEmissao)
        {            
            // Text values that themselves contain commas are split too, and only the pieces that
            // contain a key are used.
            string[] ret = jsonNotaPref.Split(',');
            status = "";
            numero = "";
            codigoVerificacao = "";
            dataEmissao = "";

            for (int j = 0; j < ret.Length; j++) {
                if (ret[j].Contains("status"))
                {
                    // Nine characters is the length of "status": with its quotes and colon, so
                    // "status":0 yields 0.
                    status = ret[j].Substring(9);
                }
                if (ret[j].Contains("numero"))
                {
                    numero = ret[j].Substring(9).Replace("\"", "").Trim();
                }
                if (ret[j].Contains("cdVerificacao"))
                {
                    // Seventeen characters skip "cdVerificacao": plus the value's opening quote;
                    // the remaining quotes are removed afterwards.
                    codigoVerificacao = ret[j].Substring(17).Replace("\"", "").Trim();
                }
                if (ret[j].Contains("dataEmissao"))
                {
                    // Fifteen characters skip the key, colon and opening quote, and the next ten
                    // are the date as yyyy-MM-dd.
                    dataEmissao = ret[j].Substring(15, 10).Replace("\"", "").Trim();
                }
            }
            // Status 0 maps to Status 1 and anything else, including a missing status, to Status
            // 2; the result is a ready XML fragment, not a bare value.
            if (status.Equals("0"))
            {
                status = "<Status>1</Status>";
            }
            else
            {
                status = "<Status>2</Status>";
            }
        }

        /// <summary>
        /// Builds the lot-consultation response from the JSON note; the RPS identity comes from the
        /// static Rps fields, so CarregaCodigoVerificacao must have run first for the same
        /// protocol.
        /// </summary>
        private String converteConsultarLoteRpsResposta(String notaPref)
        {
            String resp = "";
            String cancelada = "";
            String numero = "";
            String codigoVerificacao = "";
            String dataEmissao = "";

            LeRespostaJson(notaPref, out cancelada, out numero, out codigoVerificacao, out dataEmissao);
            // No number in the reply means the note was not found, and the answer is situation 3
            // with an error message.
            if (numero == "")
            {
                return "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Nota não encontrada na base de dados da Prefeitura</Mensagem><Correcao>Verificar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

            // A found note is reported as situation 4 with a fixed Simples Nacional and incentive
            // value; the status fragment from LeRespostaJson goes inside the Rps element, and the
            // date-only value gets a midnight time.
            resp = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + numero + "</Numero><CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao><DataEmissao>" + dataEmissao + "T00:00:00</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + Rps.numero + "</Numero><Serie>" + Rps.serie + "</Serie><Tipo>" + Rps.tipo + "</Tipo>" +
                "</IdentificacaoRps>" +
                "<DataEmissao>" + dataEmissao + "T00:00:00</DataEmissao>"
                + cancelada +
                "</Rps><Competencia>" + dataEmissao + "T00:00:00</Competencia><OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

            return resp;
        }

        /// <summary>
        /// Same conversion as for the lot query, but the RPS identity is copied from the request
        /// instead of the static Rps holder.
        /// </summary>
        private String converteConsultarNfseRpsResposta(String notaPref, BeltaroConsultarNfseRpsEnvio envio)
        {
            String resp = "";
            String cancelada = "";
            String numero = "";
            String codigoVerificacao = "";
            String dataEmissao = "";

            LeRespostaJson(notaPref, out cancelada, out numero, out codigoVerificacao, out dataEmissao);
            // Parsing again in the lot converter also finds no number, so it returns the not-found
            // error.
            if (numero == "")
            {
                // sem nota na resposta da prefeitura: a mesma mensagem de erro da consulta por protocolo
                return converteConsultarLoteRpsResposta(notaPref);
            }

            // This response has only the default namespace declaration.
            resp = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" 
                + numero + "</Numero><CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao><DataEmissao>" 
                + dataEmissao + "T00:00:00</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" 
                + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "</Numero><Serie>" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie 
                + "</Serie><Tipo>" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo + "</Tipo>" +
                "</IdentificacaoRps>" +
                "<DataEmissao>" + dataEmissao + "T00:00:00</DataEmissao>"
                + cancelada +
                "</Rps><Competencia>" + dataEmissao + "T00:00:00</Competencia><OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

            return resp;
        }

        /// <summary>
        /// Converts the reply of the by-number query; the presence of a quoted numero key is the
        /// only success test.
        /// </summary>
        public String converteConsultarNfseResposta(String notaPref, BeltaroConsultarNfseEnvio envio)
        {
            String resp = "";
            // The test looks for the key with its quotes, so a body that merely mentions the word
            // numero does not count as a note.
            if (notaPref.Contains("\"numero\""))
            {
                String cancelada = "";
                String numero = "";
                String codigoVerificacao = "";
                String dataEmissao = "";

                LeRespostaJson(notaPref, out cancelada, out numero, out codigoVerificacao, out dataEmissao);

                // Only number, verification code and issue date are reported, with a midnight time
                // appended to the date.
                resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" 
                    + numero + "</Numero><CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao><DataEmissao>" + dataEmissao + "T00:00:00</DataEmissao></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";                
            }
            else
            {
                // The not-found message quotes the range's initial number and code 77.
                resp = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"> <ListaMensagemRetorno>\n  <MensagemRetorno>\n   <Codigo>77</Codigo>\n   <Mensagem>Nota de Número " 
                    + envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial + ", não encontrada na base de dados da Prefeitura</Mensagem>\n   <Correcao>Alterar consulta e realizar nova tentativa</Correcao>\n  </MensagemRetorno>\n </ListaMensagemRetorno>\n</ConsultarNfseFaixaResposta>";
            }
            return resp;
        }

        /// <summary>
        /// Builds the cancellation XML with a fixed reason, the AEDF number from the configurator
        /// and an empty verification code element; the note number is whatever
        /// VerificaNumeroNfseParam returns.
        /// </summary>
        public String ConverteCancelarNfse(BeltaroCancelarNfseEnvio envio)
        {
            String resp = "";
            nfsetipos.CancelarNfseEnvio canc = envio.CancelarNfseEnvio;
            nfsetipos.tcIdentificacaoNfse nota = canc.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
            string nuNota = Funcoes.FunGenericas.VerificaNumeroNfseParam(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, nota.Numero);
            // The element order here (reason, AEDF, note number, code) is what the signer receives
            // after the XML is loaded.
            resp = "<?xml version=\"1.0\"?>\r<xmlCancelamentoNfpse>\r<motivoCancelamento>Nota Inválida</motivoCancelamento>\r<nuAedf>" + Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "AEDF") + "</nuAedf>\r<nuNotaFiscal>" + nuNota + "</nuNotaFiscal>\r<codigoVerificacao></codigoVerificacao>\r</xmlCancelamentoNfpse>";
            return resp;
        }

        /// <summary>
        /// Converts the cancellation reply: statusNFPSe equal to 1 means success and the
        /// identifiers are copied into a confirmation; otherwise the first message becomes an error
        /// whose code marks an already-cancelled note. Any exception, such as a body that is not
        /// XML, is logged and turned into a fixed E99 reply.
        /// </summary>
        public String converteCancelarNfseResposta(String respostaPref, BeltaroCancelarNfseEnvio envio, String xmlEnvio)
        {
            String resp = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Only this exact declaration text is removed before parsing.
                respostaPref = respostaPref.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
                xmlDoc.LoadXml(respostaPref);

                XmlNodeList statusNFPSe = xmlDoc.GetElementsByTagName("statusNFPSe", "*");
                XmlNodeList numeroSerie = xmlDoc.GetElementsByTagName("numeroSerie", "*");
                XmlNodeList cnpjPrestador = xmlDoc.GetElementsByTagName("cnpjPrestador", "*");
                XmlNodeList inscricaoMunPrest = xmlDoc.GetElementsByTagName("inscricaoMunicipalPrestador", "*");
                XmlNodeList dataHora = xmlDoc.GetElementsByTagName("dataCancelamento", "*");
                string codRetorno;

                // Success also needs numeroSerie, cnpjPrestador, inscricaoMunicipalPrestador and
                // dataCancelamento; if one is missing the null access throws and the catch
                // answers.
                if ((statusNFPSe.Item(0) != null) && (statusNFPSe.Item(0).InnerText.Equals("1")))
                {
                    resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao Id=\"\"><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse><Numero>" 
                        + numeroSerie.Item(0).InnerText + "</Numero><CpfCnpj><Cnpj>" + cnpjPrestador.Item(0).InnerText + "</Cnpj></CpfCnpj>" +
                        "<InscricaoMunicipal>" + inscricaoMunPrest.Item(0).InnerText + "</InscricaoMunicipal>" + "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio>" +
                        "</IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" 
                        + dataHora.Item(0).InnerText + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                }
                else
                {
                    // The same variable is reused for the message list; a reply with neither a
                    // status of 1 nor a message throws and goes to the catch.
                    statusNFPSe = xmlDoc.GetElementsByTagName("message", "*");
                    codRetorno = "E99";
                    // essa parte aqui é para saber se é a mensagem de que não pode ser cancelada por que já foi cancelada
                    if (statusNFPSe.Item(0).InnerText.Contains("cancelada"))
                    {
                        codRetorno = "E97";
                    }
                    resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno><MensagemRetorno><Codigo>" + codRetorno + "</Codigo><Mensagem>" + statusNFPSe.Item(0).InnerText + "</Mensagem>" +
                        "<Correcao>99</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch (Exception e)
            {
                // The full exception goes only to the log; the caller sees a generic message.
                nfsecomum.Log.WriteLine("ERRO converteCancelarNfseResposta(): " + e.ToString());
                resp = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_florianopolis_es</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return resp;
        }

        /// <summary>
        /// Returns the lowercase hex MD5 of the ASCII bytes of input, always 32 characters; callers
        /// uppercase it and send it as the password in the token request. A null input makes
        /// GetBytes throw, and only SolicitaToken's own call is inside a try.
        /// </summary>
        static string getMD5Hash(string input)
        {
            // Create a new instance of the MD5 object.
            System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(System.Text.Encoding.ASCII.GetBytes(input));

            var sb = new StringBuilder();

            // Convert the byte array to hexadecimal string prior to returning.
            for (int i = 0; i < data.Length; i++)
            {
                // Two lowercase digits per byte keep leading zeros, so byte 10 becomes 0a.
                sb.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sb.ToString();
        }

        /// <summary>
        /// Gets an OAuth token by the password grant, sending client id and secret both as Basic
        /// authentication and in the form body; it returns the token text, or on any exception the
        /// exception message in its place.
        /// </summary>
        private string SolicitaToken(string url, X509Certificate2 certificado, string operacao, string clientID, string clientSecret, String username, string password)
        {
            // api/v1/autenticacao/oauth/token
            string retorno = "";
            try
            {
                // These ServicePointManager settings are process-wide and stay in effect for every
                // later request in the process, including the ones sent by Transmite.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                string endereco = "autenticacao/oauth/token";
                // Appended to a local copy only; the caller's url is not changed.
                url = url + endereco;


                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // The client certificate is attached only for https addresses and only when one
                // was provided.
                if (url.ToLower().StartsWith("https") && certificado != null)
                {
                    request.ClientCertificates.Add(certificado);
                }
                request.Method = operacao;
                // The Basic header encodes id:secret with the system default encoding, while the
                // form body below is encoded as UTF-8.
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(clientID + ":" + clientSecret));
                request.ContentType = "application/x-www-form-urlencoded";
                // Values are concatenated without URL encoding, so characters such as & or +
                // inside them change the form fields.
                string dadosRequisicao = "grant_type=password&username=" + username;
                dadosRequisicao = dadosRequisicao + "&password=" + password + "&client_id=" + clientID + "&client_secret=" + clientSecret;

                nfsecomum.Log.WriteLine("DADOS DA REQUISIÇÃO grant_type=password&username=" + username + "&password=***&client_id=" + clientID + "&client_secret=***");
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                Byte[] byteArray = encoding.GetBytes(dadosRequisicao);


                request.ContentLength = byteArray.Length;
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                // A non-success HTTP status throws WebException here, and the catch below returns
                // its message as if it were the token.
                WebResponse response = request.GetResponse();


                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    retorno = reader.ReadToEnd();
                }
                // The token is assumed to be the first JSON field; only the text up to the first
                // comma is kept.
                string[] lista = retorno.Split(',');
                retorno = lista[0];
                // Dropping 17 characters removes the leading {"access_token":" prefix, and the
                // following Replace removes the closing quote; a shorter body throws and the catch
                // returns the message.
                retorno = retorno.Substring(17);
                
                retorno = retorno.Replace("\"", "");
            }
            catch (Exception e)
            {
                retorno = e.Message;
            }
            return retorno;
        }

        /// <summary>
        /// Sends xml as a UTF-8 body with a bearer token and returns the response body as text; for
        /// HTTP errors it returns the error body, and with no response it returns an empty string.
        /// Only WebException is caught, so other failures propagate to the Beltaro method.
        /// </summary>
        private String Transmite(string url, X509Certificate2 certificado, string operacao, string token, string xml)
        {
            String resp = "";

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (url.ToLower().StartsWith("https") && certificado != null)
                {
                    request.ClientCertificates.Add(certificado);
                }
                request.Method = operacao;

                request.ContentType = "application/xml;charset=UTF-8";
                request.Headers["Authorization"] = "Bearer " + token;

                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                Byte[] byteArray = encoding.GetBytes(xml);

                request.ContentLength = byteArray.Length;
                Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                using (HttpWebResponse resposta = request.GetResponse() as HttpWebResponse)
                {
                    // The body is read only when a response object came back; otherwise resp stays
                    // empty.
                    if (request.HaveResponse)
                    {
                        if (resposta != null)

                            using (StreamReader reader = new StreamReader(resposta.GetResponseStream()))
                            {
                                resp = reader.ReadToEnd();
                            }
                    }
                }
            }
            catch (WebException ex)
            {
                // Error statuses such as 400 still carry the server's explanation, which is read
                // here so the converters can report it.
                if (ex.Response != null)
                {

                    using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                    {
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            resp = reader.ReadToEnd();
                        }
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Plain GET for the by-code consultation with no Authorization header; like Transmite it
        /// returns the error body on HTTP errors and an empty string when nothing came back.
        /// </summary>
        private String TransmiteConsultaLote(string url, X509Certificate2 certificado)
        {
            String resp = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                if (url.ToLower().StartsWith("https") && certificado != null)
                {
                    request.ClientCertificates.Add(certificado);
                }
                // The content type is set even though a GET has no body.
                request.Method = "GET";
                request.ContentType = "application/json";

                using (HttpWebResponse resposta = request.GetResponse() as HttpWebResponse)
                {
                    if (request.HaveResponse)
                    {
                        if (resposta != null)

                            using (StreamReader reader = new StreamReader(resposta.GetResponseStream()))
                            {
                                resp = reader.ReadToEnd();
                            }
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {

                    using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                    {
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            resp = reader.ReadToEnd();
                        }
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Same GET as TransmiteConsultaLote but with the bearer token, used for the by-number
        /// query.
        /// </summary>
        private String TransmiteConsultaporNota(string url, X509Certificate2 certificado, string token)
        {
            String resp = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                if (url.ToLower().StartsWith("https") && certificado != null)
                {
                    request.ClientCertificates.Add(certificado);
                }
                request.Method = "GET";
                request.ContentType = "application/json";
                // The token comes from SolicitaToken and may be an exception message when token
                // retrieval failed.
                request.Headers["Authorization"] = "Bearer " + token;

                using (HttpWebResponse resposta = request.GetResponse() as HttpWebResponse)
                {
                    if (request.HaveResponse)
                    {
                        if (resposta != null)

                            using (StreamReader reader = new StreamReader(resposta.GetResponseStream()))
                            {
                                resp = reader.ReadToEnd();
                            }
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {

                    using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                    {
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            resp = reader.ReadToEnd();
                        }
                    }
                }
            }
            return resp;
        }
		
		
        // faz o calculo do CST
        private int CalcularCST(BeltaroEnviarLoteRpsEnvio envio)
        {
            // Chooses the CST from the static DadosCalculoCst fields filled by the item loop and
            // the RegimeSubstituicaoTributaria complement of that service line; the first matching
            // rule wins. For example not withheld (2) with Simples Nacional optant (1) gives 1,
            // withheld (1) with regime S and non-optant (2) gives 4, and not withheld, non-optant,
            // zero ISS gives 12.
            string regimeTrib = Funcoes.FunGenericas.BuscaCampoComplementoServicos(envio, "RegimeSubstituicaoTributaria", DadosCalculoCst.numeroRps, DadosCalculoCst.serieRps, DadosCalculoCst.tipo, DadosCalculoCst.seqServico);

            // Rule order matters: a not-withheld optant returns 1 before the ISS value is looked
            // at, and regime S is tested before the plain withheld cases.
            if (DadosCalculoCst.issRetido == 2 && DadosCalculoCst.simplesNacional == 1)                 return 1;
            else if (DadosCalculoCst.issRetido == 2 && DadosCalculoCst.valorIss > 0)                   return 0;
            else if (DadosCalculoCst.issRetido == 1 && regimeTrib.ToUpper() == "S" && DadosCalculoCst.simplesNacional == 1) return 6;
            else if (DadosCalculoCst.issRetido == 1 && regimeTrib.ToUpper() == "S")                       return 4;
            else if (DadosCalculoCst.issRetido == 1 && DadosCalculoCst.simplesNacional == 2)              return 2;
            else if (DadosCalculoCst.issRetido == 1 && DadosCalculoCst.simplesNacional == 1)              return 3;
            else if (DadosCalculoCst.valorIss == 0)                                                       return 12;
            else                                                                                     return 0;
        }

        /// <summary>
        /// Chooses the CFPS from whether ISS is withheld and how the provider, tomador and service
        /// municipalities and states compare; it returns 0 when no rule matches, for instance for
        /// an issRetido value other than 1 or 2.
        /// </summary>
        private int CalcularCFPS(DadosIBGE ibge, sbyte iss_Retido)
        {
            // ABRASF: iss_retido = 1 -> Retido, 2 -> Não retido
            if (iss_Retido == 2)
            {
                // All three municipality codes equal gives 9201; a tomador with state EX is tested
                // before any state comparison.
                if (ibge.prestador_CodMunicipio == ibge.tomador_CodMunicipio &&
                    ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio &&
                    ibge.tomador_CodMunicipio == ibge.servico_CodMunicipio)
                    return 9201;
                else if (ibge.tomador_uf.Equals("EX"))
                {
                    // For a foreign tomador the result depends only on whether the service happens
                    // in the provider's municipality, 9204 if so and 9207 otherwise.
                    if (ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio)
                        return 9204;
                    if (ibge.prestador_CodMunicipio != ibge.servico_CodMunicipio)
                        return 9207;
                }
                else
                {
                    // Same state: a different tomador city with the service at the provider gives
                    // 9202, and a service outside the provider's city gives 9205; a tomador in the
                    // provider's city with service elsewhere matches neither and ends at 0.
                    if (ibge.prestador_uf.Equals(ibge.tomador_uf))
                    {
                        if (ibge.prestador_CodMunicipio != ibge.tomador_CodMunicipio &&
                        ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio)
                            return 9202;
                        else if (ibge.prestador_CodMunicipio != ibge.servico_CodMunicipio &&
                        ibge.prestador_CodMunicipio != ibge.tomador_CodMunicipio)
                            return 9205;
                    }
                    else if (!ibge.prestador_uf.Equals(ibge.tomador_uf))
                    {
                        if (ibge.prestador_CodMunicipio != ibge.tomador_CodMunicipio &&
                        ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio)
                            return 9203;
                        else if (ibge.prestador_CodMunicipio != ibge.tomador_CodMunicipio &&
                       ibge.prestador_CodMunicipio != ibge.servico_CodMunicipio)
                            return 9206;
                    }
                }
            }
            // The withheld rules only cover services performed in the provider's municipality; any
            // other combination falls through to 0.
            if (iss_Retido == 1)
            {
                if (ibge.prestador_CodMunicipio == ibge.tomador_CodMunicipio &&
                    ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio &&
                    ibge.tomador_CodMunicipio == ibge.servico_CodMunicipio)
                    return 9208;
                else if (ibge.tomador_uf.Equals("EX"))
                {
                    if (ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio)
                        return 9211;
                }
                else
                {
                    if (ibge.prestador_uf.Equals(ibge.tomador_uf))
                    {
                        if (ibge.prestador_CodMunicipio != ibge.tomador_CodMunicipio &&
                        ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio)
                            return 9209;
                    }
                    else if (!ibge.prestador_uf.Equals(ibge.tomador_uf))
                    {
                        if (ibge.prestador_CodMunicipio != ibge.tomador_CodMunicipio &&
                        ibge.prestador_CodMunicipio == ibge.servico_CodMunicipio)
                            return 9210;
                    }
                }
            }
            // 0 is also what a withheld foreign service outside the provider's municipality
            // yields, and it is written into the XML as is.
            return 0;
        }
        /// <summary>
        /// Holds the provider, tomador and service municipality codes and states compared by
        /// CalcularCFPS; one instance is built per conversion.
        /// </summary>
        private class DadosIBGE
        {
            public int prestador_CodMunicipio, tomador_CodMunicipio, servico_CodMunicipio;
            public string prestador_uf, tomador_uf;
        }

        /// <summary>
        /// Shared static inputs of CalcularCST; being static they are common to every plugin
        /// instance, and the item loop overwrites all of them just before each call.
        /// </summary>
        private static class DadosCalculoCst
        {
            public static string numeroRps = "", serieRps = "", seqServico = "";
            public static sbyte issRetido = 0, simplesNacional = 0, tipo = 0;
            public static decimal valorIss = 0;
        }

        /// <summary>
        /// Maps a protocol or RPS key to a file inside the lotes folder under the working
        /// directory, throwing IOException when the resolved path is not strictly inside that
        /// folder, e.g. for a key such as ..\x or an empty key.
        /// </summary>
        private static string CaminhoLote(string chave)
        {
            string pasta = Path.GetFullPath("lotes");
            string caminho = Path.GetFullPath(Path.Combine(pasta, chave));
            // Appending the separator makes a sibling such as lotes2 fail the prefix test, and the
            // comparison ignores case.
            if (!caminho.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Chave fora da pasta lotes: " + chave);
            return caminho;
        }

		/// <summary>
		/// Writes the protocol file as four lines (code, RPS number, series, type), replacing any
		/// previous file of that name; failures, including the path check, are only logged.
		/// </summary>
		private void GravaCodigoVerificacao(string chave, string codigoVerificacao, string nrRps, string seRps, sbyte tipoRps)
        {
            try
            {
                // StreamWriter creates the file but not the folder, which
                // converteEnviarLoteRpsResposta creates beforehand.
                StreamWriter txtFile = new StreamWriter(CaminhoLote(chave));
                try
                {
                    txtFile.WriteLine(codigoVerificacao);
                    txtFile.WriteLine(nrRps);
                    txtFile.WriteLine(seRps);
                    txtFile.WriteLine(tipoRps);
                }
                finally
                {
                    txtFile.Close();
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("ERRO GravaCodigoVerificacao() - chave " + chave + ": " + e.ToString());
            }
        }

        /// <summary>
        /// Reads the protocol file back, returning the code from the first line and setting the
        /// static Rps fields from the next three; on any error it logs and returns an empty string
        /// while leaving Rps as it was.
        /// </summary>
        private string CarregaCodigoVerificacao(string chave)
        {
            string codigoVerificacao = "";
            try
            {
                StreamReader txtFile = new StreamReader(CaminhoLote(chave));
                try
                {
                    // ReadLine returns null past the end of the file, so a short file leaves the
                    // later Rps fields null.
                    codigoVerificacao = txtFile.ReadLine();
					Rps.numero = txtFile.ReadLine();
                    Rps.serie = txtFile.ReadLine();
					Rps.tipo = txtFile.ReadLine();
                }
                finally
                {
                    txtFile.Close();
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("ERRO CarregaCodigoVerificacao() - chave " + chave + ": " + e.ToString());
            }
            return codigoVerificacao;
        }

		/// <summary>
		/// Static holder for the RPS identity read from a protocol file; it is shared process-wide
		/// and read by converteConsultarLoteRpsResposta right after CarregaCodigoVerificacao.
		/// </summary>
		private static class Rps
        {
            public static string numero = null, serie = null, tipo = null;
        }
		
		/// <summary>
		/// Stores only the verification code under the CNPJ.numero.serie.tipo key, overwriting an
		/// earlier file for the same RPS; errors are logged, not thrown.
		/// </summary>
		private void GravaConsultaRps(string chave, string codigoVerificacao)
        {
            try
            {
                StreamWriter txtFile = new StreamWriter(CaminhoLote(chave));
                try
                {
                    txtFile.WriteLine(codigoVerificacao);
                }
                finally
                {
                    txtFile.Close();
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("ERRO GravaConsultaRps() - chave " + chave + ": " + e.ToString());
            }
        }

        /// <summary>
        /// Returns true once the file is opened and its first line read, even when that line is
        /// empty or the file has none (then the code is null); false means the file could not be
        /// opened.
        /// </summary>
        private bool CarregaConsultaRps(string chave, out string codigoVerificacao)
        {
            bool eraValido = false;
            codigoVerificacao = "";
            try
            {
                StreamReader txtFile = new StreamReader(CaminhoLote(chave));
                try
                {
                    codigoVerificacao = txtFile.ReadLine();
                    // Set only after a successful read, so any exception from the path check or
                    // the open leaves the result false.
                    eraValido = true;
                }
                finally
                {
                    txtFile.Close();
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("ERRO CarregaConsultaRps() - chave " + chave + ": " + e.ToString());
            }
            return eraValido;
        }

        // texto livre no XML de envio: escapa &, <, >, aspas e apóstrofo, e a vírgula vai como &#44;
        // para não virar ponto na troca do separador decimal (o XmlDocument a devolve como vírgula)
        private static string TextoXml(string texto)
        {
            // Escaping runs first so the & of the inserted &#44; is not escaped again; e.g. A, B &
            // C becomes A&#44; B &amp; C. Null passes through and concatenates as an empty
            // element.
            return texto == null ? null : System.Security.SecurityElement.Escape(texto).Replace(",", "&#44;");
        }

        /// <summary>
        /// A tomador counts as foreign only when its state is exactly EX, compared
        /// case-sensitively; a null state counts as domestic.
        /// </summary>
        private bool tomadorEstrangeiro(tcDadosTomador tomadorOrig)
        {
            // Se a UF for EX é um tomador de fora do Brasil
            if (tomadorOrig.Endereco.Uf != null)
            {
                if (tomadorOrig.Endereco.Uf.Equals("EX"))
                {
                    return true;
                }

            }
            return false;
        }
		
		
        #region cnae

        /// <summary>
        /// One row of the pipe-separated CNAE table read from cnae.txt; Pesquisa uses the subclass,
        /// the cancellation date and the id, and the other fields are only stored.
        /// </summary>
        private class Cnae
        {
            public string subClasse;
            public string denominacao;
            public string descricao;
            public string item;
            public string subItem;
            public string aliquota;
            public string idCnae;
            public string dtCancelamento;

            /// <summary>
            /// The table is loaded once and shared by all lookups for the life of the process.
            /// </summary>
            static ArrayList cnaes = null;

            // Metodo que carrega os cnae na memoria
            public static void Carrega()
            {
                // Once loaded the list is never reread, so changes to cnae.txt need a restart; the
                // file is read from the working directory.
                if (cnaes != null)
                    return;
                string strLinha;
                StreamReader streamReader;
                streamReader = new StreamReader("cnae.txt");
                cnaes = new ArrayList();
                while ((strLinha = streamReader.ReadLine()) != null)
                {
                    string[] itens = strLinha.Split('|');
                    // Lines with fewer than eight fields are skipped; extra fields are ignored.
                    if (itens.Length < 8)
                        continue;
                    Cnae cnae = new Cnae();
                    cnae.subClasse = itens[0].Trim();
                    cnae.denominacao = itens[1].Trim();
                    cnae.descricao = itens[2].Trim();
                    cnae.item = itens[3].Trim();
                    cnae.subItem = itens[4].Trim();
                    cnae.aliquota = itens[5].Trim();
                    cnae.idCnae = itens[6].Trim();
                    cnae.dtCancelamento = itens[7].Trim();
                    cnaes.Add(cnae);
                }
                streamReader.Close();
            }

            /// <summary>
            /// Returns the id of the first row whose subclass equals the CNAE number as text and
            /// that is not yet cancelled; without a match it returns the number itself, and on any
            /// exception (such as a malformed date) it logs and returns 0.
            /// </summary>
            public static string Pesquisa(int pCnae)
            {
                DateTime dtNow = new DateTime(), dtTemp = new DateTime();
                if (cnaes == null)// se o cnae n está carregado faz o carregamneto
                    Carrega();


                try
                {

                    foreach (Cnae cnae in cnaes)
                    {
                        // The header row is recognised by its first column's text and skipped.
                        if (cnae.subClasse.Equals("SUBCLASSE"))// se for o cabeçalho do arquivo pula para a proxima linha
                            continue;


                        dtNow = DateTime.Now;
                        dtTemp = dtNow;

                        if (cnae.dtCancelamento.Length > 0)
                        {
                            // The stored date is read by position, year in characters 0 to 3,
                            // month in 4 to 5 and day in 6 to 7, and rebuilt as day/month/year for
                            // DateTime.Parse, which uses the current culture.
                            string novadata = cnae.dtCancelamento.Substring(6, 2) + "/" + cnae.dtCancelamento.Substring(4, 2) + "/" + cnae.dtCancelamento.Substring(0, 4) + " 00:00:00";
                            dtTemp = DateTime.Parse(novadata);
                        }

                        // A row without a cancellation date uses the current time as its date, so
                        // it always counts as valid; a row with a date counts only while that date
                        // is not earlier than now.
                        if ((cnae.subClasse == pCnae.ToString()) && (dtTemp >= dtNow))
                        {
                            return cnae.idCnae;
                        }
                    }
                    // The plain number as text is the fallback id, so a CNAE missing from the
                    // table is still sent.
                    return pCnae.ToString();
                }
                catch
                {
                    nfsecomum.Log.WriteLine("ERRO na Pesquisa() de CNAE: cnae: " + pCnae);
                    // 0 is returned as text and is written into the idCNAE element unchanged.
                    return "0";

                }
            }
        }
        #endregion
    }
}
