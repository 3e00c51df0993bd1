/*
 * Converts invoice requests in the nfsetipos types into calls to a municipal SOAP service, and
 * turns that service's replies back into nfsetipos-shaped XML strings. The synchronous send calls
 * BeltaroEnviarLoteRps. If the reply carries a protocol, it polls BeltaroConsultarLoteRps until
 * the lot is finished. Each consultation reads a small file under "lotes" written for that lot or
 * note, fills a DadosComunicacao and calls Transmite to post an nfdSaida envelope to WSSaida. It
 * then deserializes the embedded reply and rebuilds an ABRASF response through the Converte*
 * methods. The fields gsNumeroNota and gsXmlPrefeitura carry the note number and the raw reply
 * from the conversion step to the save step. Failures come back as error XML in resposta rather
 * than as exceptions, apart from the few paths that sit outside a try block.
 */
using nfsetipos;
using nfse_smarapd;
using nfse_smara_cancel;
using nfsecomum;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

/*
 * No arquivo de configuração informar a URL correspondente ao ambiente de produção e homologação.
 * 
 * Esta rotina aceita enviar apenas uma RPS por lote, caso seja enviado mais de uma RPS, será enviada a primeira da lista.
 */
namespace plugins {
    public partial class plugin_smarapd : IPluginSolucao
    {
        /// <summary>
        /// Versao returns VERSAONOVA. VERSAO is the longer text appended to every "plugin_smarapd
        /// ..." log line, so the two can differ.
        /// </summary>
        private const string VERSAONOVA = "15";
        private const string VERSAO     = "v15 28/12/2022";
        private const string NAMESPACE  = "";
        //
        private string gsXmlPrefeitura = "";
        //
        private string layoutCariacica = "";
        /// <summary>
        /// Read only by ConverteEnviarLoteRpsEnvio. When true, the nfd also gets dataemissaort
        /// besides dataemissao.
        /// </summary>
        private bool usaLayoutCariacica = false;
        /// <summary>
        /// Note number taken from the city reply's NumeroNota element before
        /// VerificaNumeroNfseParam rewrites it. Each consult method clears it first. An empty value
        /// means no note was found, so the raw reply is not saved and no note file is written.
        /// </summary>
        private string gsNumeroNota = "";
        //
        public void RetornaURLs(ref string producao, ref string homologacao) {
            // Both environments return the same base address. The consultation methods add a
            // trailing slash if needed and then append "WSSaida".
            producao     = "http://apps.MUNICIPIO.UF.gov.br:8080/tbw/services";
            homologacao  = "http://apps.MUNICIPIO.UF.gov.br:8080/tbw/services";
        }
        public void Versao(ref string versao) {
            // Only the short version code goes back to the caller, not the dated VERSAO text.
            versao = VERSAONOVA;
        }
        /// <summary>
        /// Uppercases the password before hashing, so "abc" and "ABC" give the same hash. The bytes
        /// come from Encoding.Default, so non-ASCII characters depend on the platform's default
        /// encoding. The 20-byte SHA-1 digest is returned as a 28-character Base64 string, which
        /// Transmite sends as hashSenha.
        /// </summary>
        private string HashSenha(string senha) {
            senha = senha.ToUpper();
            var sha1 = new SHA1CryptoServiceProvider();
            var senhaArray = Encoding.Default.GetBytes(senha);
            var hashArray = sha1.ComputeHash(senhaArray);
            return Convert.ToBase64String(hashArray);
        }
        /// <summary>
        /// Dates in day-first form are rebuilt as ISO text before parsing. For example "05/03/2023
        /// 14:20:00" becomes "2023-03-05T14:20:00". This form needs the time to start at position
        /// 11, which is the layout written into the note files with "dd/MM/yyyy HH:mm:ss". Any
        /// other string goes to DateTime.Parse under the current culture.
        /// </summary>
        private DateTime ConverteData(string s) 
        {
            if (s[2]=='/')
                return DateTime.Parse(s.Substring(6, 4)+"-"+ s.Substring(3, 2)+"-"+s.Substring(0, 2)+"T"+s.Substring(11)) ;
            else
                return DateTime.Parse(s);
        }
        /// <summary>
        /// Walks the node tree recursively and turns decimal points into commas in tax and value
        /// nodes. The name test is a substring search in one space-separated string, so a local
        /// name qualifies whenever it occurs anywhere in that text. The conversion runs before the
        /// children are visited.
        /// </summary>
        private void ConverteDecimais(XmlNode no) 
        {
            if ("pis cofins csll irrf inss valorunitario aliquota".Contains(no.LocalName)) {
                no.InnerText = no.InnerText.Replace(".",",");
            }
            // Leaf nodes end the recursion. Text nodes pass through harmlessly because their local
            // name "#text" does not occur in the list.
            if (!no.HasChildNodes) return;
            foreach (XmlNode n in no.ChildNodes) {
                ConverteDecimais( n );
            }
        }
        //
        //
        //
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta) {
            // Sends the lot and, when the reply holds a protocol, polls the lot consultation until
            // the status is final or the attempts run out. On return, resposta holds either a
            // ConsultarLoteRpsResposta-shaped reply or the not-processed reply from Rotinas.
            Log.WriteLine("plugin_smarapd BeltaroEnviarLoteRpsSincrono " + VERSAO);
            // The rest of the method works only on the string this call leaves in resposta.
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            //
            // Vamos verificar a resposta de Envio pois o WS de Envio geralmente
            // so retorna o Protocolo. caso tenha retornado protocolo chamamos
            // a ConsultarLote
            //
            if (!resposta.Contains("<Protocolo>")) {
                // With no protocol the send reply is passed on as a lot-consultation reply.
                // Replace renames both the opening and closing tags.
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
            } else {
                //
                // Extrai dados do protocolo.
                //
                int pos1    = resposta.IndexOf("<Protocolo>") + 11;
                // The start offset adds 11, the length of "<Protocolo>". For
                // "<Protocolo>15.A</Protocolo>" the substring is "15.A". The consultation later
                // uses this text as a file-name suffix and, in its error path, splits it on dots
                // into number, series and type.
                int pos2    = resposta.IndexOf("</Protocolo>");
                string protocolo = resposta.Substring(pos1, pos2 - pos1);
                BeltaroConsultarLoteRpsEnvio pc = new BeltaroConsultarLoteRpsEnvio();
                pc.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                //
                // Prestador
                //
                pc.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                pc.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                // The prestador identity is copied from the lot so the consultation builds the
                // same "CpfCnpj.protocolo" file name that belongs to this lot.
                pc.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                pc.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
                pc.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                //
                // Protocolo
                //
                pc.ConsultarLoteRpsEnvio.Protocolo = protocolo;
                //
                // Credenciais
                //
                pc.Credenciais = envio.Credenciais;
                // Starts as "1" (pending), so with zero attempts the loop is skipped and the
                // caller gets the not-processed reply.
                string nfsituacao = "1";
                // Each pass consults the lot and reads its Situacao. Values "3" and "4" end the
                // loop early. After the loop, a status still at "1" or "2" is replaced by
                // Rotinas.LoteNaoProcessado(). Any other status triggers one more consultation,
                // and that final reply is what the caller receives.
                for (int i = 0; i < tentativas; i++) {
                    BeltaroConsultarLoteRps(pc, url, certificado, ref resposta);
                    // The offset adds 10, the length of "<Situacao>". Replies built by the
                    // consultation, including its error replies, always contain this element.
                    pos1    = resposta.IndexOf("<Situacao>") + 10;
                    pos2    = resposta.IndexOf("</Situacao>");
                    nfsituacao = resposta.Substring(pos1, pos2 - pos1);
                    Log.WriteLine("Situacao: " + nfsituacao);
                    //
                    // Testa o retorno da situação do Lote para ver se abandona o loop.
                    //
                    if (nfsituacao.Equals("3") || nfsituacao.Equals("4"))
                        break;
                    // The sleep also runs after the last pending attempt. The worst case is
                    // therefore tentativas × intervalo seconds plus the time of the calls
                    // themselves.
                    Thread.Sleep(intervalo * 1000);
                }
                //
                // Se ainda, esta aguardando o processamento alteramos o retorno, igual fizemos na Fortaleza.
                //
                if ( nfsituacao.Equals("1") || nfsituacao.Equals("2") )
                    resposta = Rotinas.LoteNaoProcessado();
                else
                    BeltaroConsultarLoteRps(pc, url, certificado, ref resposta);
            } // if ( resposta.Contains("<Protocolo>")) 
              //
              // a resposta ja esta pronta, se for o caso até aqui eu chamei a consulta.
        }
        //
        //
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {
            // Looks up a lot in two stages. If a "CpfCnpj.protocolo.erro" file exists, the
            // protocol is treated as an RPS key and the work passes to BeltaroConsultarNfseRps.
            // Otherwise the lot file supplies the receipt used to query WSSaida. The reply is
            // returned as ConsultarLoteRpsResposta XML, with Situacao 4 when a note was issued and
            // 3 otherwise.
            Log.WriteLine("plugin_smarapd BeltaroConsultarLoteRps " + VERSAO);
            // Cleared so a note number left over from an earlier call on this instance cannot
            // cause a save or a note file here.
            gsNumeroNota = "";
            try {
                string erro                         = "";
                // For CpfCnpj "123" and protocol "15.A" the error file is "lotes\123.15.A.erro",
                // and the lot file below is the same name without ".erro".
                string erroNomeArquivo = (envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo) + ".erro";
                //
                // Se foi nota com erro eu quero o arquivo nota com erro para montar um objeto, que seria o erro, para voltar.
                //
                if (File.Exists(Path.Combine("lotes", erroNomeArquivo))) {
                    // Only the first line is used as the error message. A non-empty first line
                    // switches to the RPS consultation below.
                    StreamReader erroFile   = new StreamReader("lotes\\" + erroNomeArquivo);
                    erro                    = erroFile.ReadLine();
                    erroFile.Close();
                }
                //
                // Se encontrou o arquivo de erro, consultamos a NFSe pela RPS
                //
                if ( !erro.Equals("")) {
                    //
                    // Vendo se o lote com erro é um problema na montagem do ConsultarLote.
                    //
                    BeltaroConsultarNfseRpsEnvio pc = new BeltaroConsultarNfseRpsEnvio();
                    //
                    // Parametros obrigatorios
                    //
                    pc.Ambiente = envio.Ambiente;
                    //
                    // Parametros atribui a ConsultarNfseRpsEnvio
                    // A consulta de NFSe especifica deve utilizar somente o nr + serie + tipo, nesta sequencia, o campo vai incluso na consulta do ConsultarLote(uma espece de protocolo).
                    //
                    pc.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
                    //
                    // Informacoes Chave para Identificacao da RPS.
                    //
                    pc.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    // The protocol is split on dots into RPS number, series and optional type.
                    // "15.A.1" gives number "15", series "A", type 1. "15.A" gets the default type
                    // 1. A protocol without a dot fails on vetor[1], and the catch below reports
                    // it.
                    string[] vetor = envio.ConsultarLoteRpsEnvio.Protocolo.Split(new char[] { '.' });
                    pc.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero    = vetor[0];
                    pc.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie     = vetor[1];
                    if (vetor.Length > 2) {
                        // The type must fit an sbyte. Non-numeric text throws into the catch
                        // block.
                        pc.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(vetor[2]);
                    } else {
                        pc.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;
                    }
                    //
                    // Parametros Prestador
                    //
                    pc.ConsultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    pc.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                    pc.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                    pc.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
                    // Copying CpfCnpj and InscricaoMunicipal lets BeltaroConsultarNfseRps build
                    // its own "CpfCnpj.numero.serie" file names with the same prefix.
                    pc.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
                    //
                    // Credenciais
                    //
                    pc.Credenciais = new tcCredenciais();
                    pc.Credenciais.Usuario = envio.Credenciais.Usuario;
                    // The plain password is passed on. BeltaroConsultarNfseRps hashes it itself
                    // before transmitting.
                    pc.Credenciais.Senha = envio.Credenciais.Senha;
                    //
                    // Envio da consulta.
                    //
                    BeltaroConsultarNfseRps(pc, url, certificado, ref resposta);
                } else {
                    //
                    // Extrai dados da Nota (Cpf + Protocolo)
                    //
                    string numeroNFArquivo = (envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo);
                    // The lot file holds five lines in a fixed order: RPS number, series, type,
                    // emission date and the receipt returned at sending. If the file is absent,
                    // the reader throws and the catch returns the error reply.
                    StreamReader fl = new StreamReader("lotes\\" + numeroNFArquivo);
                    string numero = fl.ReadLine();
                    string serie = fl.ReadLine();
                    string tipo = fl.ReadLine();
                    string emissao = fl.ReadLine();
                    string recibo = fl.ReadLine();
                    fl.Close();
                    //
                    Log.WriteLine("ENVIO recibo\r\n" + recibo);
                    //
                    // Transmite e pega resposta.
                    //
                    DadosComunicacao com = new DadosComunicacao();
                    com.certificado = certificado;
                    com.usuario = envio.Credenciais.Usuario;
                    // The service authenticates with the user name and the hashed password, never
                    // with the plain one.
                    com.hash = HashSenha(envio.Credenciais.Senha);
                    // Any operation other than "nfdEntrada" makes Transmite build the WSSaida
                    // envelope, which carries the municipal registration and the receipt.
                    com.operacao = "nfdSaida";
                    if (!url.EndsWith("/")) {
                        url = url + "/";
                    }
                    com.url = url + "WSSaida";
                    // The WSSaida envelope carries only user, hash, im and recibo. com.xml is not
                    // needed for this operation.
                    com.im = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
                    com.recibo = recibo;
                    // The CNPJ lets Transmite look up a per-provider timeout.
                    var response = Transmite( com, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    Log.WriteLine("RESPOSTA\r\n" + response);
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, loading the reply does not fetch external DTDs or
                    // entities.
                    doc.XmlResolver = null;
                    doc.LoadXml(response);
                    // The service wraps its own XML as escaped text inside nfdSaidaResponse, so
                    // InnerText yields that inner document. The "*" namespace matches the element
                    // in any namespace. If the element is absent, list[0] is null, and the catch
                    // block reports the resulting exception.
                    XmlNodeList list = doc.GetElementsByTagName("nfdSaidaResponse", "*");
                    response = list[0].InnerText;
                    Log.WriteLine("RESPOSTA selecionada\r\n" + response);
                    // The raw reply is kept for GravaXmlPrefeitura. If it contains "erro:" in any
                    // letter case, it becomes a Situacao 3 reply with code E99 and the escaped
                    // text. Deserialization is then skipped and gsNumeroNota stays empty, so
                    // nothing is saved.
                    gsXmlPrefeitura = response;
                    //
                    // Se a resposta da prefeitura possui a string "erro:" encaminhamos como erro
                    //
                    if ( response.ToLower().Contains("erro:")) 
                        resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                            "<Situacao>3</Situacao>" + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                            "<Mensagem>" + System.Security.SecurityElement.Escape(response) + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    else {
                    //
                    // Converte a Resposta
                    //
                        Stream stream = new MemoryStream(512000);
                        // The 512000 passed to MemoryStream is only its starting capacity, and the
                        // stream grows for longer replies. Deserializing into tbnfd checks that
                        // the reply fits that type. A reply that does not fit throws into the
                        // catch.
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(response);
                        stream.Write(data, 0, data.Length);
                        stream.Seek(0, SeekOrigin.Begin);
                        XmlSerializer serializer = new XmlSerializer(typeof(tbnfd));
                        // The converter parses the response string again on its own. Through
                        // ConverteNfse it also sets gsNumeroNota when the reply has a NumeroNota
                        // element.
                        tbnfd obj = (tbnfd)serializer.Deserialize(stream);
                        ConsultarLoteRpsResposta consultarResposta = ConverteConsultarLoteRpsResposta(obj, response, numero, serie, tipo, emissao, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                        stream = new MemoryStream(512000);
                        XmlSerializer serializerResposta = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
                        // The response object is serialized back into a fresh stream. Rewinding
                        // and reading Length bytes gives the exact XML text returned in resposta.
                        serializerResposta.Serialize(stream, consultarResposta);
                        stream.Seek(0, SeekOrigin.Begin);
                        data = new Byte[stream.Length];
                        stream.Read(data, 0, (int)stream.Length);
                        resposta = Encoding.UTF8.GetString(data);
                        //
                        // Se é definitivo gravamos os dados da nota no arquivo
                        //
                        if (consultarResposta.Situacao == 4) {
                            if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
                            // The cast holds because ConverteConsultarLoteRpsResposta sets Item to
                            // a ListaNfse whenever it returns Situacao 4.
                            ConsultarLoteRpsRespostaListaNfse lr = (ConsultarLoteRpsRespostaListaNfse)consultarResposta.Item;
                            numeroNFArquivo = (envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + (long.Parse(gsNumeroNota)).ToString());
                            StreamWriter sw = new StreamWriter("lotes\\" + numeroNFArquivo);
                            // The lines follow the same five-line layout as the lot file. The RPS
                            // number goes through long so leading zeros are dropped. The emission
                            // date uses the day-first format that ConverteData parses back, and
                            // the receipt is kept so the note can be consulted again.
                            sw.WriteLine((long.Parse(lr.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)).ToString());
                            sw.WriteLine(lr.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                            sw.WriteLine(lr.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                            sw.WriteLine(lr.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy HH:mm:ss"));
                            sw.WriteLine(recibo);
                            sw.Close();
                        }
                    }
                     //
                    if (gsNumeroNota != "") {
                        // The raw reply is stored under the note number only when ConverteNfse
                        // found one.
                        GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                    }
                }// if (erro.Equals(""))
            } catch (Exception e) {
                // Any exception in the method, including file, network and parsing errors, becomes
                // Situacao 3 with code 99 and the exception message.
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<Situacao>3</Situacao>" + "<ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo>" +
                    "<Mensagem>" + e.Message + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            } //
        } // BeltaroConsultarLoteRps()
        //
        //
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {
            //
            Log.WriteLine("plugin_smarapd BeltaroConsultarNfseRps " + VERSAO);
            // Cleared so that only a note number found in this call's reply leads to saving.
            gsNumeroNota = "";
            try {
                string erro = "";
                // The RPS number goes through long.Parse, so "0015" and "15" name the same file.
                // CpfCnpj "123", number "0015" and series "A" give "lotes\123.15.A.erro". A
                // non-numeric number throws into the catch.
                string erroNomeArquivo = (envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero)) + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + ".erro";
                if (File.Exists(Path.Combine("lotes", erroNomeArquivo))) {
                    StreamReader erroFile = new StreamReader("lotes\\" + erroNomeArquivo);
                    erro = erroFile.ReadLine();
                    erroFile.Close();
                }
                //
                // Se encontrou o arquivo de erro, eu monto um um ConsultarLoteRpsResposta, voltando uma situação 3 (nao processado) e uma mensagem de erro
                //
                if ( !erro.Equals("")) {
                    // A recorded error is answered locally with Situacao 3 and code E99, without
                    // calling the service. The root element is ConsultarLoteRpsResposta even
                    // though this is an RPS consultation.
                    Log.WriteLine("Erro: " + erro);
                    //
                    // Vendo se o lote com erro é um problema na montagem do ConsultarLote.
                    //
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                               "<Situacao>3</Situacao>" +
                               "<ListaMensagemRetorno>" +
                               "<MensagemRetorno>" +
                               "<Codigo>E99</Codigo>" +
                               "<Mensagem>" + System.Security.SecurityElement.Escape(erro) + "</Mensagem>" +
                               "</MensagemRetorno>" +
                               "</ListaMensagemRetorno>" +
                               "</ConsultarLoteRpsResposta>";
                } else {
                    //
                    // Extrai dados da Nota
                    //
                    string numeroNFArquivo = (envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero) + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie);
                    // The file is named CpfCnpj.numero.serie, with no ".erro", and has the same
                    // five-line layout as the lot files.
                    StreamReader fl = new StreamReader("lotes\\" + numeroNFArquivo);
                    string numero = fl.ReadLine();
                    string serie = fl.ReadLine();
                    string tipo = fl.ReadLine();
                    string emissao = fl.ReadLine();
                    string recibo = fl.ReadLine();
                    fl.Close();
                    //
                    Log.WriteLine("ENVIO recibo\r\n" + recibo);
                    //
                    // Transmite e pega resposta.
                    //
                    DadosComunicacao com = new DadosComunicacao();
                    com.certificado = certificado;
                    com.usuario = envio.Credenciais.Usuario;
                    com.hash = HashSenha(envio.Credenciais.Senha);
                    com.operacao = "nfdSaida";
                    if (!url.EndsWith("/")) {
                        url = url + "/";
                    }
                    com.url = url + "WSSaida";
                    com.im = envio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
                    com.recibo = recibo;
                    // The call is the same WSSaida receipt query as in the lot consultation. There
                    // is no "erro:" test here, so a plain-text error reply fails in parsing and
                    // reaches the catch.
                    string response = Transmite(com, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                    Log.WriteLine("KK1");
                    Log.WriteLine("RESPOSTA\r\n" + response);
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(response);
                    // The "*" matches nfdSaidaResponse in any namespace, and its text is the
                    // city's embedded XML.
                    XmlNodeList list = doc.GetElementsByTagName("nfdSaidaResponse", "*");
                    response = list[0].InnerText;
                    Log.WriteLine("RESPOSTA selecionada\r\n" + response);
                    gsXmlPrefeitura = response;
                    //
                    // Converte a Resposta
                    //
                    Stream stream = new MemoryStream(512000);
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(response);
                    stream.Write(data, 0, data.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    XmlSerializer serializer = new XmlSerializer(typeof(tbnfd));
                    tbnfd obj = (tbnfd)serializer.Deserialize(stream);
                    // Item becomes a single tcCompNfse when the reply has an nfdok element,
                    // otherwise a message list with code E00 holding the whole reply.
                    ConsultarNfseRpsResposta consultarResposta = ConverteConsultarNfseRpsResposta(obj, response, numero, serie, tipo, emissao, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
                    stream = new MemoryStream(512000);
                    XmlSerializer serializerResposta = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
                    serializerResposta.Serialize(stream, consultarResposta);
                    stream.Seek(0, SeekOrigin.Begin);
                    data = new Byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);
                    resposta = Encoding.UTF8.GetString(data);
                    //
                    if (gsNumeroNota != "") {
                        // The raw reply is saved only when ConverteNfse found a note number.
                        GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                    }
                }//if (erro.Equals(""))
            } catch (Exception e) {
                // Failures are reported as a lot-consultation reply with Situacao 3 and code E99,
                // the same shape used for a recorded error above.
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<Situacao>3</Situacao>" + 
                    "<ListaMensagemRetorno>" + 
                    "<MensagemRetorno>" + 
                    "<Codigo>E99</Codigo>" + 
                    "<Mensagem>" + e.Message + "</Mensagem>" + 
                    "</MensagemRetorno>" + 
                    "</ListaMensagemRetorno>" + 
                    "</ConsultarLoteRpsResposta>";
            } //
        } // BeltaroConsultarNfseRps()
        //
        //
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta) {
            // Consults one note by the start of the requested range. The rest of the range is not
            // read. The note file written at the end of a successful lot consultation provides the
            // receipt.
            Log.WriteLine("plugin_smarapd BeltaroConsultarNfse " + VERSAO);
            gsNumeroNota = "";
            // Only the last six characters of the number are kept. "202300000123" becomes
            // "000123", and long.Parse turns it into "123", matching the file name built from
            // gsNumeroNota.
            string numeroNota = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            if (numeroNota.Length > 6) {
                numeroNota = numeroNota.Substring(numeroNota.Length - 6);
            }
            try {
                // For CpfCnpj "123" and note 123 the file read is "lotes\123.123".
                string numeroNotaArquivo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + long.Parse(numeroNota);
                //
                // Extrai dados da Nota
                //
                StreamReader fl = new StreamReader("lotes\\" + numeroNotaArquivo);
                string numero = fl.ReadLine();
                string serie = fl.ReadLine();
                string tipo = fl.ReadLine();
                string emissao = fl.ReadLine();
                string recibo = fl.ReadLine();
                fl.Close();
                //
                Log.WriteLine("ENVIO recibo\r\n" + recibo);
                //
                // Transmite e pega resposta.
                //
                DadosComunicacao com = new DadosComunicacao();
                com.certificado = certificado;
                com.usuario = envio.Credenciais.Usuario;
                com.hash = HashSenha(envio.Credenciais.Senha);
                com.operacao = "nfdSaida";
                if (!url.EndsWith("/")) {
                    url = url + "/";
                }
                com.url = url + "WSSaida";
                com.im = envio.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
                com.recibo = recibo;
                // The query is the same nfdSaida receipt query the lot consultation uses. The
                // receipt alone identifies the note to the service.
                string response = Transmite(com, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                Log.WriteLine("RESPOSTA\r\n" + response);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(response);
                XmlNodeList list = doc.GetElementsByTagName("nfdSaidaResponse", "*");
                response = list[0].InnerText;
                Log.WriteLine("RESPOSTA selecionada\r\n" + response);
                // Kept so the raw reply can be stored once a note number is known.
                gsXmlPrefeitura = response;
                //
                // Converte a Resposta
                //
                Stream stream = new MemoryStream(512000);
                byte[] data = System.Text.Encoding.UTF8.GetBytes(response);
                stream.Write(data, 0, data.Length);
                stream.Seek(0, SeekOrigin.Begin);
                XmlSerializer serializer = new XmlSerializer(typeof(tbnfd));
                tbnfd obj = (tbnfd)serializer.Deserialize(stream);
                // On success the reply holds one note in ListaNfse. Otherwise it holds an E00
                // message with the whole reply. No Situacao is set for this response type.
                ConsultarNfseFaixaResposta consultarResposta = ConverteConsultarNfseResposta(obj, response, numero, serie, tipo, emissao, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                stream = new MemoryStream(512000);
                XmlSerializer serializerResposta = new XmlSerializer(typeof(ConsultarNfseFaixaResposta));
                serializerResposta.Serialize(stream, consultarResposta);
                stream.Seek(0, SeekOrigin.Begin);
                data = new Byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                resposta = Encoding.UTF8.GetString(data);
                //
                if (gsNumeroNota != "") {
                    // Stored only when ConverteNfse found a NumeroNota element.
                    GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }
            } catch (Exception e) {
                // Errors here use code 99 and have no Situacao element, matching the
                // range-consultation response type.
                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno>" +
                    "<MensagemRetorno>" +
                    "<Codigo>99</Codigo>" +
                    "<Mensagem>" + e.Message + "</Mensagem>" +
                    "</MensagemRetorno>" +
                    "</ListaMensagemRetorno>" +
                    "</ConsultarNfseFaixaResposta>";
            } //
        } // BeltaroConsultarNfse()
        //
        //
        //
        private tbnfd ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio) 
        {
            // Builds the nfd for the service from the first RPS of the lot only. Services,
            // observations and the tomador's city and state registration come from the
            // Complemento* arrays of envio rather than from the ABRASF service block.
            tcInfRps trps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            tcInfDeclaracaoPrestacaoServico idps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            tcDadosServico srv = idps.Servico;
            // 
            tbnfd dest = new tbnfd(); 
            dest.nfd = new nfse_smarapd.nfd();

            dest.nfd.numeronfd = "0"; //0 incluir; 1 alterar; e 2 excluir.
            dest.nfd.codseriedocumento = "7"; //NF-e 

           // Maps ExigibilidadeISS to the service's nature code: 1 and 4 give "1", 2 and 3 give
           // "3", 5 gives "4", 6 gives "5", and 7 gives "6". Any other value leaves
           // codnaturezaoperacao as the new nfd left it.
           switch (srv.ExigibilidadeISS) {
               case 1:   //Exigivel
               case 4:   //Exigibilidade Suspensa por Liminar em Mandado de Segurança
                   dest.nfd.codnaturezaoperacao = "1"; // Tributação no Município
                   break;
               case 2:   // Nao Incidencia 
               case 3:   // Isenção
                   dest.nfd.codnaturezaoperacao = "3"; //Isento
                   break;
               case 5:   // Imune ao ISS
                   dest.nfd.codnaturezaoperacao = "4"; // Imunidade
                   break;
               case 6:   //Exportação
                   dest.nfd.codnaturezaoperacao = "5"; //Exportação
                   break;
               case 7:  //ISSQN retido dos demais retenedores (SUP)
                   dest.nfd.codnaturezaoperacao = "6"; //ISSQN Retido
                   break;
           }
            //
            // Demais dados.
            //
            dest.nfd.codigocidade = "3"; //Código IBGE
            dest.nfd.inscricaomunicipalemissor = orig.LoteRps.InscricaoMunicipal;

            Log.WriteLine("LAYOUT CARIACICA: " + usaLayoutCariacica);

            // Both layouts stamp the current date in dd/MM/yyyy. The RPS DataEmissao is not used.
            // The Cariacica layout also needs dataemissaort.
            if (usaLayoutCariacica == true) {
                dest.nfd.dataemissao = DateTime.Now.ToString("dd/MM/yyyy");
                dest.nfd.dataemissaort = DateTime.Now.ToString("dd/MM/yyyy");
            } 
            else {
                dest.nfd.dataemissao = DateTime.Now.ToString("dd/MM/yyyy");
            }

            // Tomador
            tcDadosTomador tm;
            // Without a tomador, none of the tomador fields are filled.
            if (idps.Tomador != null) {
                tm = idps.Tomador;
                dest.nfd.razaotomador = tm.RazaoSocial;
                dest.nfd.nomefantasiatomador = "";
                if (tm.Endereco != null) {
                    dest.nfd.enderecotomador = tm.Endereco.Endereco;
                    dest.nfd.numeroendereco = tm.Endereco.Numero;
                    // The city name comes from the first RPS complement, because the ABRASF
                    // address carries only a municipality code.
                    if (envio.ComplementoRps != null && envio.ComplementoRps.Length > 0) dest.nfd.cidadetomador = envio.ComplementoRps[0].NomeMunicipioTomador;
                    else dest.nfd.cidadetomador = "";
                    dest.nfd.estadotomador = tm.Endereco.Uf;
                    dest.nfd.ceptomador = tm.Endereco.Cep;
                    dest.nfd.bairrotomador = tm.Endereco.Bairro;
                } else {
                    dest.nfd.enderecotomador = "";
                    dest.nfd.numeroendereco = "";
                    dest.nfd.cidadetomador = "";
                    dest.nfd.estadotomador = "";
                    dest.nfd.ceptomador = "";
                    dest.nfd.bairrotomador = "";
                }
                // The country code is fixed for every tomador.
                dest.nfd.paistomador = "1058";
                if (tm.Contato != null) {
                    dest.nfd.fonetomador = tm.Contato.Telefone;
                    dest.nfd.emailtomador = tm.Contato.Email;
                } else {
                    dest.nfd.fonetomador = "";
                    dest.nfd.emailtomador = "";
                }
                dest.nfd.faxtomador = "";
                if (tm.IdentificacaoTomador != null) {
                    // A Cnpj identifier marks a legal entity ("J"). Any other identifier is
                    // treated as an individual ("F").
                    dest.nfd.tppessoa = tm.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? "J" : "F";
                    dest.nfd.cpfcnpjtomador = tm.IdentificacaoTomador.CpfCnpj.Item;
                    if (envio.ComplementoRps != null && envio.ComplementoRps.Length > 0) dest.nfd.inscricaoestadualtomador = envio.ComplementoRps[0].InscricaoEstadualTomador;
                    else dest.nfd.inscricaoestadualtomador = "";
                    dest.nfd.inscricaomunicipaltomador = tm.IdentificacaoTomador.InscricaoMunicipal;
                }
            }

            // tagItemServico
            dest.nfd.tbfatura = null;
            // 
            // rateio de outras despesas
            string gsOutrasDespesas = "";
            // gvServBase ends up as the RPS service total plus the other expenses. gvResSob sums
            // the item values after apportionment. gvPercSob is the share of the other expenses
            // per unit of service value.
            decimal gvPercSob       = 0;
            decimal gvServBase      = 0;
            decimal gvResSob        = 0;
            //
            gsOutrasDespesas = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "OutrasDespesas", trps.IdentificacaoRps.Numero, trps.IdentificacaoRps.Serie, trps.IdentificacaoRps.Tipo);
            //
            if (envio.ComplementoServicos != null && envio.ComplementoServicos.Length > 0) {
                // One servico is created per ComplementoServicos entry. With no entries, tbservico
                // stays unset and the apportionment below does not run.
                dest.nfd.tbservico = new servico[envio.ComplementoServicos.Length];
                for (int i = 0; i < envio.ComplementoServicos.Length; i++) {
                    tcComplementoServico srv1 = envio.ComplementoServicos[i];
                    dest.nfd.tbservico[i] = new servico();

                    //
                    // Se há desconto preenchemos o item pelo valor do serviço, pois no padrao coloca a quantidade e no prefeitura se multiplica e na hora de calcular o imposto da o erro
                    //
                    if (srv1.Servico.Valores.DescontoCondicionado > 0 || srv1.Servico.Valores.DescontoIncondicionado > 0)
                    {
                        dest.nfd.tbservico[i].quantidade = "1";
                        dest.nfd.tbservico[i].valorunitario = srv1.Servico.Valores.ValorServicos;
                    } else
                    {
                        decimal gsQtdServ  = srv1.Quantidade;
                        decimal gsVlrUnit  = srv1.ValorUnitario;
                        // When the configurator enables the check and quantity × unit price
                        // differs from the item total, the item is sent as 1 × total. For example,
                        // 3 × 33.33 = 99.99 against 100.00 becomes 1 × 100.00.
                        if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "ValidaQuantidadeValorUnitario").ToLower() == "sim")
                        {
                            if (gsQtdServ * gsVlrUnit != srv1.Servico.Valores.ValorServicos)
                            {
                                gsQtdServ  = 1;
                                gsVlrUnit  = srv1.Servico.Valores.ValorServicos;
                            }
                        }

                        //
                        // Solicitação da Prefeitura de Venda Nova do Imigrante - ES, a Inclusão do parametro para usar o ponto
                        // para Inscriçaõ Municipal Venda Nova do Imigrante ES = 3534708
                        //
                        if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "TrocaPontoPorVirgulaQuantidade").ToLower() == "sim" || envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == 3534708) {
                            // decimal.ToString follows the current culture. The replace therefore
                            // only changes the text when that culture writes a point, for example
                            // 1.5 becoming "1,5".
                            dest.nfd.tbservico[i].quantidade = gsQtdServ.ToString().Replace(".", ",");
                        } else { 
                            dest.nfd.tbservico[i].quantidade = gsQtdServ.ToString();
                        }
                        dest.nfd.tbservico[i].valorunitario = gsVlrUnit;
                    }


                    //
                    if ( gsOutrasDespesas != "" ) {
                        // Positive other expenses override quantity and unit price. Each item is
                        // sent as one unit of its own value plus its share. With a total of 200.00
                        // and expenses of 20.00, the share is 0.10, so an item of 150.00 goes out
                        // as 165.00 and one of 50.00 as 55.00.
                        if (decimal.Parse(gsOutrasDespesas) > 0) {
                            // Reset to the RPS service total on every pass. The expenses are added
                            // once, after the loop.
                            gvServBase = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos;
                            //
                            // rateio das outras despesas
                            dest.nfd.tbservico[i].quantidade = "1";
                            gvPercSob = RateioOutrasDespesas( decimal.Parse(gsOutrasDespesas), gvServBase);
                            // The share per item is rounded to two decimals before it is added.
                            // This is why the item values can miss the total by a few cents.
                            dest.nfd.tbservico[i].valorunitario = srv1.Servico.Valores.ValorServicos + decimal.Parse(String.Format("{0:0.00}", (srv1.Servico.Valores.ValorServicos * gvPercSob)));

                            // The sum is compared with gvServBase after the loop.
                            gvResSob += dest.nfd.tbservico[i].valorunitario;
                        }
                    }

                    //
                    dest.nfd.tbservico[i].descricao = Funcoes.FunGenericas.AlfaTamanhoMax(srv1.Servico.Discriminacao, 254);
                    // A missing municipal tax code is sent as an empty string instead of being
                    // left out.
                    if (srv1.Servico.CodigoTributacaoMunicipio != null) dest.nfd.tbservico[i].codatividade = srv1.Servico.CodigoTributacaoMunicipio;
                    else dest.nfd.tbservico[i].codatividade = "";
                    dest.nfd.tbservico[i].aliquota = srv1.Servico.Valores.Aliquota;
                    // bool.ToString gives "True" only when IssRetido is 1. Every other value gives
                    // "False".
                    dest.nfd.tbservico[i].impostoretido = (srv1.Servico.IssRetido == 1).ToString();
                }

                // Only now are the other expenses added, so gvServBase becomes the full amount the
                // items should sum to. If nothing was apportioned, both values stay equal and no
                // adjustment follows.
                if (gsOutrasDespesas != "") {
                    gvServBase += decimal.Parse(gsOutrasDespesas);
                }
                // The rounding difference is moved to the first item. Take a total of 100.00,
                // expenses of 10.00 and items of 33.33, 33.33 and 33.34. The items become 36.66,
                // 36.66 and 36.67, which sum to 109.99 against 110.00, so 0.01 is added to the
                // first item.
                if ( gvResSob != gvServBase ) {
                    Log.WriteLine("VALOR TOTAL DA NOTA " + gvServBase);
                    Log.WriteLine("VALOR TOTAL RATEADO " + gvResSob);
                    if ( gvResSob < gvServBase ) {
                        decimal gsAjuPrm = gvServBase - gvResSob;
                        Log.WriteLine("VALOR FALTANTE DO RATEIO " + gsAjuPrm + " SERÁ INCLUÍDO NO PRIMEIRO ITEM");
                        dest.nfd.tbservico[0].valorunitario += gsAjuPrm;  // ajusta o primeiro item do rateio
                    } else { 
                        decimal gsAjuSob = gvResSob - gvServBase;
                        Log.WriteLine("VALOR SOBRA DO RATEIO " + gsAjuSob + " SERÁ RETIRADO NO PRIMEIRO ITEM");
                        dest.nfd.tbservico[0].valorunitario -= gsAjuSob;  // ajusta o primeiro item do rateio
                    }
                }
            }
            //
            // Reposta na linha abaixo atribuimos os itens de observação caso enviados pelo cliente.
            //
            if (envio.ComplementoRps != null && envio.ComplementoRps.Length > 0) {
                // A complement without Observacao leaves observacao unset. Only when no complement
                // exists at all is it set to an empty string. Text longer than 254 characters is
                // cut by AlfaTamanhoMax.
                if (envio.ComplementoRps[0].Observacao != null) {
                    dest.nfd.observacao = Funcoes.FunGenericas.AlfaTamanhoMax(envio.ComplementoRps[0].Observacao, 254);
                }
            } else {
                dest.nfd.observacao = "";
            }
            //
            dest.nfd.razaotransportadora = null;
            dest.nfd.cpfcnpjtransportadora = null;
            dest.nfd.enderecotransportadora = null;
            //
            dest.nfd.pis = srv.Valores.ValorPis;
            dest.nfd.pisSpecified = srv.Valores.ValorPisSpecified;
            dest.nfd.cofins = srv.Valores.ValorCofins;
            dest.nfd.cofinsSpecified = srv.Valores.ValorCofinsSpecified;
            dest.nfd.csll = srv.Valores.ValorCsll;
            dest.nfd.csllSpecified = srv.Valores.ValorCsllSpecified;
            dest.nfd.irrf = srv.Valores.ValorIr;
            dest.nfd.irrfSpecified = srv.Valores.ValorIrSpecified;
            dest.nfd.inss = srv.Valores.ValorInss;
            dest.nfd.inssSpecified = srv.Valores.ValorInssSpecified;
            //
            dest.nfd.descdeducoesconstrucaoSpecified = false;
            dest.nfd.totaldeducoesconstrucaoSpecified = false;
            //
            dest.nfd.tributadonomunicipio = true;
            // The service counts as taxed in the municipality unless the service municipality
            // differs from the prestador's address municipality. If the prestador's address is not
            // available, it stays true.
            if (envio.ComplementoLote != null && envio.ComplementoLote.DadosPrestador != null && envio.ComplementoLote.DadosPrestador.Endereco != null) {
                if (srv.CodigoMunicipio != envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                    dest.nfd.tributadonomunicipio = false;
            }
            //
            dest.nfd.numerort = trps.IdentificacaoRps.Numero;
            dest.nfd.codigoseriert = trps.IdentificacaoRps.Serie;
            return dest;
        }
        //
        private nfse_smara_cancel.nfd ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio envio) 
        {
            // Builds the cancellation nfd. The reason is fixed and the date is today's, in
            // dd/MM/yyyy.
            tcInfPedidoCancelamento ped = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento;
            //
            nfse_smara_cancel.nfd dest = new nfse_smara_cancel.nfd();
            dest.inscricaomunicipalemissor = ped.IdentificacaoNfse.InscricaoMunicipal;
            //
            String gsNumeracaoABRASF = Funcoes.FunGenericas.BuscaComplementosConfigurador(ped.IdentificacaoNfse.CpfCnpj.Item, "NumeracaoABRASF").ToLower();
            // With NumeracaoABRASF set to "sim" the note number is sent unchanged. Otherwise its
            // first four characters are dropped, so "9999000123" becomes "000123".
            if (gsNumeracaoABRASF == "sim") {
                dest.numeronf = ped.IdentificacaoNfse.Numero;
            } else {
                dest.numeronf = ped.IdentificacaoNfse.Numero.Substring(4);
            }
            //
            dest.motivocancelamento = "Erro Digitação";
            dest.datacancelamento = DateTime.Now.ToString("dd/MM/yyyy");
            return dest;
        }
        //
        //
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(tbnfd orig, string resp, string numero, string serie, string tipo, string emissao, string psCnpj) {
            XmlDocument docResp = new XmlDocument();
            docResp.XmlResolver = null;
            docResp.LoadXml(resp);
            ConsultarLoteRpsResposta dest = new ConsultarLoteRpsResposta();
            XmlNodeList nfdOk = docResp.GetElementsByTagName("nfdok", "*");
            if (nfdOk != null && nfdOk.Count > 0) {
                dest.Situacao = 4;
                ConsultarLoteRpsRespostaListaNfse listaDest = new ConsultarLoteRpsRespostaListaNfse();
                listaDest.CompNfse = new tcCompNfse[1];
                listaDest.CompNfse[0] = new tcCompNfse();
                listaDest.CompNfse[0].Nfse = new tcNfse();
                // The note is declared as version "2.00", the same version the other two
                // converters use.
                listaDest.CompNfse[0].Nfse.versao = "2.00";
                listaDest.CompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                ConverteNfse(docResp, numero, serie, tipo, emissao, listaDest.CompNfse[0].Nfse.InfNfse, psCnpj);
                dest.Item = listaDest;
            } else {
                // Se houve algum erro, devolvo o erro para o Cliente.
                dest.Situacao = 3;
                ListaMensagemRetorno listaErro = new ListaMensagemRetorno();
                listaErro.MensagemRetorno = new tcMensagemRetorno[1];
                listaErro.MensagemRetorno[0] = new tcMensagemRetorno();
                listaErro.MensagemRetorno[0].Codigo = "E00";
                listaErro.MensagemRetorno[0].Mensagem = resp;
                dest.Item = listaErro;
            }
            return dest;
        }

        /// <summary>
        /// Fills the fields the ABRASF note types require with fixed values, and copies the RPS
        /// identity and emission date from the lines of the note file. Only DataEmissao, NumeroNota
        /// and ChaveValidacao are taken from the city reply, each from the first matching element
        /// in any namespace. A missing element leaves the matching field unset.
        /// </summary>
        private void ConverteNfse(XmlDocument docResp, string numero, string serie, string tipo, string emissao, nfsetipos.tcInfNfse nfseDest, string psCnpj) {
            nfseDest.ValoresNfse = new tcValoresNfse();
            nfseDest.ValoresNfse.ValorLiquidoNfse = 0;
            nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
            nfseDest.OrgaoGerador = new tcIdentificacaoOrgaoGerador();
            nfseDest.OrgaoGerador.CodigoMunicipio = 1234567;
            nfseDest.OrgaoGerador.Uf = "XX";
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = 0;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.IssRetido = 2;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = "X";
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = "X";
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = 1234567;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 2;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = 2;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal = 2;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = numero;
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = serie;
            // Both type and emission come from the note file. A file with fewer lines passes null
            // here, and the exception reaches the caller's catch.
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = sbyte.Parse(tipo);
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = ConverteData(emissao);
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status = 1;
            // Competence is the RPS emission date, not the note's own date.
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            XmlNodeList nds = docResp.GetElementsByTagName("DataEmissao", "*");
            if (nds != null && nds.Count > 0) {
                // The service may send either day-first or ISO dates. ConverteData accepts both.
                nfseDest.DataEmissao = ConverteData(nds[0].InnerText);
            }
            XmlNodeList numNota = docResp.GetElementsByTagName("NumeroNota", "*");
            if (numNota != null && numNota.Count > 0) {
                nfseDest.Numero = numNota[0].InnerText;
                // The raw number is kept before VerificaNumeroNfseParam adjusts it. Callers use
                // the raw value for file names and for saving the reply.
                gsNumeroNota = nfseDest.Numero;
                nfseDest.Numero = Funcoes.FunGenericas.VerificaNumeroNfseParam(psCnpj, nfseDest.Numero);
            }
            XmlNodeList verif = docResp.GetElementsByTagName("ChaveValidacao", "*");
            if (verif != null && verif.Count > 0) {
                nfseDest.CodigoVerificacao = verif[0].InnerText;
            }
        }

        /// <summary>
        /// Works like the lot converter but wraps the note in a range-consultation list. No
        /// Situacao exists on this type, so failure is signalled only by the E00 message.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(tbnfd orig, string resp, string numero, string serie, string tipo, string emissao, string psCnpj) {
            XmlDocument docResp = new XmlDocument();
            docResp.XmlResolver = null;
            docResp.LoadXml(resp);
            ConsultarNfseFaixaResposta dest = new ConsultarNfseFaixaResposta();
            XmlNodeList nfdOk = docResp.GetElementsByTagName("nfdok", "*");
            if (nfdOk != null && nfdOk.Count > 0) {
                ConsultarNfseFaixaRespostaListaNfse listaDest = new ConsultarNfseFaixaRespostaListaNfse();
                listaDest.CompNfse = new tcCompNfse[1];
                listaDest.CompNfse[0] = new tcCompNfse();
                listaDest.CompNfse[0].Nfse = new tcNfse();
                listaDest.CompNfse[0].Nfse.versao = "2.00";
                listaDest.CompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                ConverteNfse(docResp, numero, serie, tipo, emissao, listaDest.CompNfse[0].Nfse.InfNfse, psCnpj);
                dest.Item = listaDest;
            } else {
                ListaMensagemRetorno listaErro = new ListaMensagemRetorno();
                listaErro.MensagemRetorno = new tcMensagemRetorno[1];
                listaErro.MensagemRetorno[0] = new tcMensagemRetorno();
                listaErro.MensagemRetorno[0].Codigo = "E00";
                listaErro.MensagemRetorno[0].Mensagem = resp;
                dest.Item = listaErro;
            }
            return dest;
        }

        /// <summary>
        /// Here Item is the single tcCompNfse itself rather than a list. Otherwise it is the same
        /// E00 message list used by the other converters.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(tbnfd orig, string resp, string numero, string serie, string tipo, string emissao, string psCnpj) {
            XmlDocument docResp = new XmlDocument();
            docResp.XmlResolver = null;
            docResp.LoadXml(resp);
            ConsultarNfseRpsResposta dest = new ConsultarNfseRpsResposta();
            XmlNodeList nfdOk = docResp.GetElementsByTagName("nfdok", "*");
            if (nfdOk != null && nfdOk.Count > 0) {
                tcCompNfse nfse = new tcCompNfse();
                nfse.Nfse = new tcNfse();
                nfse.Nfse.versao = "2.00";
                nfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                ConverteNfse(docResp, numero, serie, tipo, emissao, nfse.Nfse.InfNfse, psCnpj);
                dest.Item = nfse;
            } else {
                ListaMensagemRetorno listaErro = new ListaMensagemRetorno();
                listaErro.MensagemRetorno = new tcMensagemRetorno[1];
                listaErro.MensagemRetorno[0] = new tcMensagemRetorno();
                listaErro.MensagemRetorno[0].Codigo = "E00";
                listaErro.MensagemRetorno[0].Mensagem = resp;
                dest.Item = listaErro;
            }
            return dest;
        }
        //
        public string ConverteCancelarNfseRespostaOrig(string respPref, BeltaroCancelarNfseEnvio envio) {
            string resposta = "";
            try {
                if (!respPref.ToUpper().Contains("SUCESSO")) {
                    Log.WriteLine("Cancelamento com Erros !");
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">";
                    resposta = resposta + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(respPref) + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                } else {
                    Log.WriteLine("Cancelamento efetivado com sucesso !");
                    //
                    // Dados de Cabeçalho
                    //
                    string nnf = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                    string cpfCnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                    string im = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                    string cdCidade = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString();
                    string agora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    //
                    // Numero para pegar o XML da Prefeitura nn_envio
                    //
                    gsNumeroNota = nnf;
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao Id=\"\"><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse>";
                    resposta = resposta + "<Numero>" + nnf + "</Numero>";
                    // Identifiers of up to 11 characters after trimming are written as Cpf, and
                    // longer ones as Cnpj.
                    resposta = resposta + "<CpfCnpj>" + (cpfCnpj.Trim().Length <= 11 ? "<Cpf>" + cpfCnpj + "</Cpf>" : "<Cnpj>" + cpfCnpj + "</Cnpj>");
                    // The confirmation always reports cancellation code 2, with DataHora as the
                    // local current time in ISO form.
                    resposta = resposta + "</CpfCnpj><InscricaoMunicipal>" + im + "</InscricaoMunicipal><CodigoMunicipio>" + cdCidade + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + agora + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                }
            } catch (Exception e) {
                Log.WriteLine("Nota com erro 2: catch");
                // An exception here, for example from a missing part of the request, returns E99
                // with the exception text in Correcao.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_smarapd</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return resposta;
        }
        // 
        public static string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio) {
            //
            // Dados de Cabeçalho
            //
            XmlDocument resp = new XmlDocument();
            // Reads a cancellation reply and copies the first Numero, Cnpj, InscricaoMunicipal and
            // DataHora found anywhere in it into a version 2.01 RetCancelamento. CodigoMunicipio
            // comes from the request. There is no try block, so a reply missing any of these
            // elements throws to the caller. xmlns="" makes the fragment use no default namespace.
            resp.XmlResolver = null;
            resp.LoadXml(respPrefeitura);
            XmlNodeList cnpj = resp.GetElementsByTagName("Cnpj", "*");
            XmlNodeList dhn = resp.GetElementsByTagName("DataHora", "*");
            XmlNodeList nnf = resp.GetElementsByTagName("Numero", "*");
            XmlNodeList inscrMunicipal = resp.GetElementsByTagName("InscricaoMunicipal", "*");
            string resp1 = "<RetCancelamento xmlns=\"\">";
            resp1 = resp1 + "<NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + nnf[0].InnerText + "</Numero><CpfCnpj><Cnpj>" + cnpj[0].InnerText + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + inscrMunicipal[0].InnerText + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio></IdentificacaoNfse></InfPedidoCancelamento></Pedido><DataHora>" + dhn[0].InnerText + "</DataHora></Confirmacao></NfseCancelamento>";
            resp1 = resp1 + "</RetCancelamento>";
            //
            return resp1;
        }
        //
        private static IEnumerable<string> ChunksUpto(string str, int maxChunkSize) {
            // Splits lazily into pieces of at most maxChunkSize characters. "abcdefg" with size 3
            // gives "abc", "def" and "g". An empty string yields nothing.
            for (int i = 0; i < str.Length; i += maxChunkSize)
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
        }
        //
        public decimal RateioOutrasDespesas(decimal outrasDespesas, decimal vServicos) {
            // Returns the other expenses as a fraction of the service value, rounded to two
            // decimals through a format and parse round trip. 20.00 over 200.00 gives 0.10. A
            // service value of zero throws DivideByZeroException.
            return decimal.Parse(string.Format("{0:0.00}", (outrasDespesas / vServicos)));
        }
        //
        private class DadosComunicacao {
            /// <summary>
            /// Carries everything Transmite needs to build and post one envelope.
            /// idtEnvioCancelamento stays "E" unless set to "C", which selects the cancellation
            /// envelope for the nfdEntrada operation.
            /// </summary>
            public X509Certificate2 certificado;
            public string usuario;
            public string hash;
            //
            public string url;      // -> Caminho do WS (Producao/Homologacao)
            public string operacao; // -> Operacao do WS
            public string xml;      // -> Conteudo xml a ser enviado no Post Soap
            public string recibo;
            public string im;
            //
            public string idtEnvioCancelamento = "E";
        }
        private string MontaEnvelopeSoapWsEntrada(DadosComunicacao com) {
            // The nfd XML travels as text inside the nfd element, so its angle brackets are
            // escaped. com.xml itself is overwritten, so building the envelope twice from the same
            // object would escape it twice.
            com.xml = com.xml.Replace("<", "&lt;")
                             .Replace(">", "&gt;");
            // The operation name in com.operacao becomes the body element. codigoMunicipio is
            // fixed at 3, the same value as the nfd's codigocidade.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"+
                   "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">"+
                   "<soap:Body>"+
                   "<" + com.operacao + " xmlns=\"http://webservices.sil.com/\">"+
                   "<cpfUsuario xmlns=\"\">" + com.usuario + "</cpfUsuario>"+
                   "<hashSenha xmlns=\"\">" + com.hash + "</hashSenha>"+
                   "<codigoMunicipio xmlns=\"\">3</codigoMunicipio>"+
                   "<nfd xmlns=\"\">" + com.xml + "</nfd>"+
                   "</" + com.operacao + ">"+
                   "</soap:Body>"+
                   "</soap:Envelope>";
        }
        private string MontaEnvelopeSoapWsEntrada_Canc(DadosComunicacao com) {
            // Same escaping and overwrite of com.xml as the send envelope. The body element is
            // always nfdEntradaCancelar, and there is no codigoMunicipio element.
            com.xml = com.xml.Replace("<", "&lt;")
                             .Replace(">", "&gt;");
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"+
                   "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">"+
                   "<soap:Body>"+
                   "<nfdEntradaCancelar xmlns=\"http://webservices.sil.com/\">"+
                   "<cpfUsuario xmlns=\"\">" + com.usuario + "</cpfUsuario>"+
                   "<hashSenha xmlns=\"\">" + com.hash + "</hashSenha>"+
                   "<nfd xmlns=\"\">" + com.xml + "</nfd>"+
                   "</nfdEntradaCancelar>"+
                   "</soap:Body>"+
                   "</soap:Envelope>";
        }
        private string MontaEnvelopeSoapWsSaida(DadosComunicacao com) {
            // The consultation envelope needs no escaping step because the receipt is wrapped in
            // CDATA. User and hash are inserted as they are.
            return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:web=\"http://webservices.sil.com/\">" +
                   "<soapenv:Header/>" +
                   "<soapenv:Body>" +
                   "<web:nfdSaida>" + 
                   "<cpfUsuario>" + com.usuario + "</cpfUsuario>"+
                   "<hashSenha>" + com.hash + "</hashSenha>" +
                   "<inscricaoMunicipal>" + com.im + "</inscricaoMunicipal>" +
                   "<recibo><![CDATA[" + com.recibo + "]]></recibo>" +
                   "</web:nfdSaida>" +
                   "</soapenv:Body>" +
                   "</soapenv:Envelope>";

        }
        private string Transmite(DadosComunicacao com, string cnpj) {
            string soapMsg = "";
            // Only "nfdEntrada" uses the entry envelopes, choosing the cancellation form when
            // idtEnvioCancelamento is "C". Every other operation, including "nfdSaida", gets the
            // WSSaida envelope.
            if (com.operacao == "nfdEntrada") {
                if (com.idtEnvioCancelamento == "C") {
                    soapMsg = MontaEnvelopeSoapWsEntrada_Canc(com);
                } else {
                    soapMsg = MontaEnvelopeSoapWsEntrada(com);
                }
            } else {
                soapMsg = MontaEnvelopeSoapWsSaida(com);
            }
            string soapLog = soapMsg;
            // The logged copy replaces the password hash with "***". The envelope that is sent
            // keeps the real hash.
            if (!String.IsNullOrEmpty(com.hash)) {
                soapLog = soapLog.Replace(com.hash, "***");
            }
            Log.WriteLine("SOAP: \n" + soapLog);
            //
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            //
            //
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(com.url);
            // The client certificate is attached only for https addresses. With plain http the
            // certificate is never read, so it may be null.
            if (com.url.ToLower().StartsWith("https")) {
                Log.WriteLine("certificado versao: " + com.certificado.Version);
                Log.WriteLine("certificado expira :" + com.certificado.GetExpirationDateString());
                req.ClientCertificates.Add(com.certificado);
            }
            //
            int timeOut = 0;
            // The configurator's Timeout value is in milliseconds, as HttpWebRequest.Timeout
            // expects. Empty, non-numeric, zero or negative values keep the request's default of
            // 100000 ms.
            int.TryParse(Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim(), out timeOut);
            if (timeOut > 0) {
                Log.WriteLine("Timeout original: " + req.Timeout + "; alterado para: " + timeOut);
                req.Timeout = timeOut;
            }
            //
            req.Method          = "POST";
            req.ContentType     = "text/xml; charset=UTF-8";
            // Each call opens a fresh connection instead of reusing one.
            req.KeepAlive       = false;
            //
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] dados = encoding.GetBytes(soapMsg);
            // ContentLength must be the UTF-8 byte count, not the string length, because accented
            // characters take more than one byte.
            req.ContentLength   = dados.Length;
            Stream newStream    = req.GetRequestStream();
            newStream.Write(dados, 0, dados.Length);
            newStream.Close();

            // GetResponse throws WebException for error statuses and timeouts. Each caller's catch
            // turns that into its own error reply.
            WebResponse webResponse = req.GetResponse();
            StreamReader sr = new StreamReader(webResponse.GetResponseStream());
            // The whole body is returned as text. Callers parse it and extract the
            // nfdSaidaResponse content.
            string resposta = sr.ReadToEnd();
            sr.Close();
            return resposta;
        }
        //
        //
    }// public class plugin_smarapd : IPluginSolucao
}
