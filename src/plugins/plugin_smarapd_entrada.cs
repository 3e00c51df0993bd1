/*
 * Part of plugin_smarapd that sends notes and cancellations to the municipality's WSEntrada
 * service. Each call converts its ABRASF request into the municipality's classes and serializes it
 * with Serializa. ComunicacaoEntrada then supplies user, password hash and URL, Transmite sends
 * the XML, and RespostaSoap extracts the answer text from the SOAP reply. State in instance fields
 * is shared between calls on one instance: the layout flag set for each send and gsNumeroNota,
 * reset before each cancellation. Every outcome, including exceptions, reaches the caller as
 * ABRASF XML in resposta.
 */
using nfsetipos;
using nfse_smarapd;
using nfsecomum;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;

namespace plugins {
    public partial class plugin_smarapd
    {
        //
        // Envia a primeira RPS do lote (nfdEntrada). O protocolo devolvido é <numero>.<serie>, que as consultas usam para achar o arquivo do lote.
        //
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {
            Log.WriteLine("plugin_smarapd BeltaroEnviarLoteRps " + VERSAO);
            try {
                string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                // This is read again on each send and kept in fields so the converter called next
                // uses this CNPJ's layout. "sim" in any letter case turns it on; any other value,
                // an empty one included, turns it off.
                layoutCariacica = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "LayoutCariacica");
                usaLayoutCariacica = layoutCariacica.ToLower() == "sim";
                // Only the first RPS of the list is used. An empty ListaRps throws here and comes
                // back as E99.
                tcInfRps trps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
                XmlDocument doc = Serializa(ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio));
                // This runs on the serialized document before its OuterXml is taken, so whatever
                // it changes is what gets transmitted.
                ConverteDecimais(doc.DocumentElement);
                //
                DadosComunicacao com = ComunicacaoEntrada(envio.Credenciais, url, certificado);
                com.xml = doc.DocumentElement.OuterXml;
                string response = RespostaSoap(Transmite(com, cnpj), "nfdEntradaResponse");
                //
                string numero = long.Parse(trps.IdentificacaoRps.Numero).ToString();
                string protocolo = numero + "." + trps.IdentificacaoRps.Serie;
                // The path is relative to the current directory, for example lotes/<cnpj>.42.1.
                string arquivo = Path.Combine("lotes", cnpj + "." + protocolo);
                if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
                if (response.ToLower().Contains("erro:")) {
                    File.WriteAllText(arquivo + ".erro", response.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                } else {
                    // The file's format is this line order: number without zeros, series, type,
                    // emission date, then the service's answer, which may span several lines.
                    StreamWriter sw = new StreamWriter(arquivo);
                    sw.WriteLine(numero);
                    sw.WriteLine(trps.IdentificacaoRps.Serie);
                    sw.WriteLine(trps.IdentificacaoRps.Tipo.ToString());
                    sw.WriteLine(trps.DataEmissao.ToString("dd/MM/yyyy HH:mm:ss"));
                    sw.WriteLine(response);
                    sw.Close();
                    // This clears a refusal recorded by an earlier attempt; File.Delete does not
                    // throw when the file is absent.
                    File.Delete(arquivo + ".erro");
                }
                // This reply is built in both branches, so a refusal does not show up in resposta,
                // only in the .erro file under the same protocol. DataRecebimento is local time at
                // this moment, not a value from the service.
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                           "<DataRecebimento>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                           "<Protocolo>" + protocolo + "</Protocolo>" +
                           "</EnviarLoteRpsResposta>";
            } catch (Exception e) {
                // Any exception above, from parsing, conversion, transmission or file writing, is
                // reported with code E99 and the exception message.
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                           "<Mensagem>" + e.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }
        //
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {
            Log.WriteLine("plugin_smarapd BeltaroCancelarNfse " + VERSAO);
            try {
                string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                DadosComunicacao com = ComunicacaoEntrada(envio.Credenciais, url, certificado);
                // This flag is the only field that differs from a send's DadosComunicacao;
                // operacao stays "nfdEntrada".
                com.idtEnvioCancelamento = "C";
                com.xml = Serializa(ConverteCancelarNfseEnvio(envio)).DocumentElement.OuterXml;
                string response = RespostaSoap(Transmite(com, cnpj), "nfdEntradaCancelarResponse");
                // Cleared so that a number left by an earlier call on this instance cannot be
                // used. The raw answer is stored only if the conversion leaves a non-empty number
                // here.
                gsNumeroNota = "";
                resposta = ConverteCancelarNfseRespostaOrig(response, envio);
                if (gsNumeroNota != "") {
                    GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(cnpj, gsNumeroNota, response);
                }
            } catch (Exception e) {
                // Unlike the send, the message text here is fixed and the exception text goes into
                // Correcao.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_smarapd</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
        }
        //
        private DadosComunicacao ComunicacaoEntrada(tcCredenciais credenciais, string url, X509Certificate2 certificado) {
            DadosComunicacao com = new DadosComunicacao();
            com.certificado = certificado;
            com.usuario = credenciais.Usuario;
            com.hash = HashSenha(credenciais.Senha);
            com.operacao = "nfdEntrada";
            if (!url.EndsWith("/")) {
                url = url + "/";
            }
            com.url = url + "WSEntrada";
            return com;
        }
        //
        private XmlDocument Serializa(object obj) {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", NAMESPACE);
            StringWriter sw = new StringWriter();
            new XmlSerializer(obj.GetType()).Serialize(sw, obj, ns);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(sw.ToString());
            return doc;
        }
        //
        private string RespostaSoap(string soap, string elemento) {
            Log.WriteLine("RESPOSTA\r\n" + soap);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(soap);
            string response = doc.GetElementsByTagName(elemento, "*")[0].InnerText;
            Log.WriteLine("RESPOSTA selecionada\r\n" + response);
            return response;
        }
    }
}
