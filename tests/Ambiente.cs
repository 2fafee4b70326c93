using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// O que o integrador dá ao plug-in: a cultura pt-BR na thread e a pasta de trabalho com cnae.txt,
// configurador.ini e lotes/; as entradas são as do exemplo.
static class Ambiente
{
    public static void Prepara()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
    }

    public static T Carrega<T>(string arquivo)
    {
        using (FileStream entrada = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(entrada);
    }

    public static string[] Campos(string xml, string tag)
    {
        return Regex.Matches(xml, "<" + tag + ">(.*?)</" + tag + ">").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    public static string Campo(string xml, string tag)
    {
        return Campos(xml, tag).FirstOrDefault();
    }
}
