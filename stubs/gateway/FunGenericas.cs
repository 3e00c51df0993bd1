// Stand-in for the NFS-e gateway that loads the plug-in: its generic functions (settings per CNPJ, RPS complements, NFS-e numbers).
using System;
using System.IO;
using nfsetipos;

namespace Funcoes {
    public static class FunGenericas {
        // Settings of a CNPJ: configurador/<cnpj>.txt, one Campo=valor a line.
        public static string BuscaComplementosConfigurador(string cnpj, string campo) {
            string arquivo = Path.Combine("configurador", cnpj + ".txt");
            if (!File.Exists(arquivo)) return "";
            foreach (string linha in File.ReadAllLines(arquivo)) {
                int igual = linha.IndexOf('=');
                if (igual > 0 && linha.Substring(0, igual).Trim() == campo) return linha.Substring(igual + 1).Trim();
            }
            return "";
        }

        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, sbyte tipo) {
            if (envio.ComplementoRps == null) return "";
            foreach (tcComplementoRps complemento in envio.ComplementoRps) {
                tcIdentificacaoRps rps = complemento.IdentificacaoRps;
                if (rps != null && rps.Numero == numero && rps.Serie == serie && rps.Tipo == tipo) {
                    object valor = typeof(tcComplementoRps).GetField(campo).GetValue(complemento);
                    return valor == null ? "" : valor.ToString();
                }
            }
            return "";
        }

        public static string AlfaTamanhoMax(string texto, int max) {
            return texto != null && texto.Length > max ? texto.Substring(0, max) : texto;
        }

        // The NFS-e number as the client keeps it: the municipality's own, or the ABRASF form (year, then the number in eleven digits).
        public static string VerificaNumeroNfseParam(string cnpj, string numero) {
            if (BuscaComplementosConfigurador(cnpj, "NumeracaoABRASF").ToLower() == "sim") return numero;
            return DateTime.Now.Year.ToString("0000") + numero.PadLeft(11, '0');
        }
    }
}
