// Stand-in for the NFS-e gateway that loads the plug-in: the plug-in interface and the common routines it calls.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum {
    public interface IPluginSolucao {
        void RetornaURLs(ref string producao, ref string homologacao);
        void Versao(ref string versao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log {
        public static void WriteLine(string texto) {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + texto + Environment.NewLine);
        }
    }

    public static class Rotinas {
        public static string LoteNaoProcessado() {
            return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao>" +
                   "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Lote ainda não processado pela prefeitura.</Mensagem></MensagemRetorno></ListaMensagemRetorno>" +
                   "</ConsultarLoteRpsResposta>";
        }
    }

    public static class GravaXmlPrefeitura {
        public static void GravaXmlPrefeituraConsulta(string cnpj, string numero, string xml) {
            Directory.CreateDirectory("xmlprefeitura");
            File.WriteAllText(Path.Combine("xmlprefeitura", cnpj + "." + numero + ".xml"), xml);
        }
    }
}
