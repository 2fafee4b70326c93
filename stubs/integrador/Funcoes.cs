// Stand-in for the integrator's library Funcoes: the configurator's values per prestador, read from a
// plain settings file in the working directory, and the complements of a request.
using System;
using System.IO;
using nfsetipos;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Uma seção [CNPJ] por prestador, com linhas nome=valor.
        public const string ArquivoConfigurador = "configurador.ini";

        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            if (!File.Exists(ArquivoConfigurador)) return "";
            bool secaoDoPrestador = false;
            foreach (string linha in File.ReadAllLines(ArquivoConfigurador))
            {
                string texto = linha.Trim();
                int igual = texto.IndexOf('=');
                if (texto.StartsWith("[")) secaoDoPrestador = texto == "[" + cnpj + "]";
                else if (secaoDoPrestador && igual > 0 && texto.Substring(0, igual).Trim().Equals(nome, StringComparison.OrdinalIgnoreCase))
                    return texto.Substring(igual + 1).Trim();
            }
            return "";
        }

        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string nome, string numero, string serie, sbyte tipo)
        {
            foreach (tcComplementoRps rps in envio.ComplementoRps ?? new tcComplementoRps[0])
                if (MesmoRps(rps.IdentificacaoRps, numero, serie, tipo)) return ValorComplemento(rps.Complemento, nome);
            return "";
        }

        public static string BuscaCampoComplementoServicos(BeltaroEnviarLoteRpsEnvio envio, string nome, string numero, string serie, sbyte tipo, string seqServico)
        {
            foreach (tcComplementoServicos servico in envio.ComplementoServicos ?? new tcComplementoServicos[0])
                if (MesmoRps(servico.IdentificacaoRps, numero, serie, tipo) && servico.SeqServico == seqServico) return ValorComplemento(servico.Complemento, nome);
            return "";
        }

        // Número da NFS-e como a URL da API o recebe: do número ABRASF de 15 dígitos (ano + sequência) só a sequência, sem zeros à esquerda.
        public static string VerificaNumeroNfseParam(string cnpj, string numero)
        {
            string sequencia = numero.Trim();
            if (sequencia.Length == 15) sequencia = sequencia.Substring(4);
            return sequencia.TrimStart('0');
        }

        static bool MesmoRps(tcIdentificacaoRps id, string numero, string serie, sbyte tipo)
        {
            return id != null && id.Numero == numero && id.Serie == serie && id.Tipo == tipo;
        }

        static string ValorComplemento(tcComplemento[] complementos, string nome)
        {
            foreach (tcComplemento complemento in complementos ?? new tcComplemento[0])
                if (complemento.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase)) return complemento.Valor;
            return "";
        }
    }
}
