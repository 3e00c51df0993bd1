// Example gateway: creates the plug-in as an IPluginSolucao, reads a request file into the Beltaro* class of the
// named operation and prints the plug-in's answer.
// Use: example <operation> [<service url> <request file>]
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

static class Program {
    /// <summary>
    /// Reads the whole file as one T. The root element must have the name and namespace
    /// XmlSerializer expects for T, or Deserialize throws; the using closes the stream in either
    /// case.
    /// </summary>
    static T Le<T>(string arquivo) {
        using (FileStream fs = File.OpenRead(arquivo)) return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
    }

    static int Main(string[] args) {
        IPluginSolucao plugin = new plugins.plugin_smarapd();
        string resposta = "", homologacao = "";
        // Only one or three arguments select an operation. Any other count gives the empty key,
        // which prints the usage message and exits with 2.
        switch (args.Length == 1 || args.Length == 3 ? args[0] : "") {
            case "Versao": plugin.Versao(ref resposta); break;
            // Prints the production URL first, then the homologation URL on the next line.
            case "RetornaURLs": plugin.RetornaURLs(ref resposta, ref homologacao); resposta += Environment.NewLine + homologacao; break;
            // args[1] is the service URL and args[2] the request file; no operation is given a
            // certificate.
            case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, ref resposta); break;
            // Passes 3 as tentativas and 1 as intervalo.
            case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, 3, 1, ref resposta); break;
            case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), args[1], null, ref resposta); break;
            case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), args[1], null, ref resposta); break;
            case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), args[1], null, ref resposta); break;
            case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), args[1], null, ref resposta); break;
            default:
                Console.Error.WriteLine("use: example Versao | RetornaURLs | <EnviarLoteRps|EnviarLoteRpsSincrono|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse|CancelarNfse> <url> <file>");
                return 2;
        }
        // A request file that cannot be read throws out of Le, since nothing here catches it. Once
        // the plug-in returns, the exit code is 0 and any error it reports is inside resposta.
        Console.WriteLine(resposta);
        return 0;
    }
}
