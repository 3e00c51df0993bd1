/*
 * Runs each plug-in job through IPluginSolucao against ServicoMunicipio, a local HTTP service
 * started once per test class on a free loopback port. Requests come from sample XML files beside
 * the test binary and are deserialized fresh, so a test can change them, and the replies are read
 * back into ABRASF types. What the plug-in actually sent is checked through the service's recorded
 * notes, with Ultima being the last one. The service and its note list live across all tests of
 * the class, while each test still gets a new working folder. The last tests call the service
 * through the generated SOAP clients instead of the plug-in.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using webservice;
using Xunit;

/// <summary>
/// xUnit creates this once for JobTests and disposes it after the last test, so the service
/// outlives individual tests.
/// </summary>
public class ServicoFixture : IDisposable {
    public readonly ServicoMunicipio Servico;
    public readonly string Url;

    public ServicoFixture() {
        // Binding to port 0 lets the system pick a free port; the listener is stopped right away
        // so the service can bind that same port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Servico = new ServicoMunicipio(porta, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados.xml"));
        Servico.Inicia();
        Url = "http://127.0.0.1:" + porta + "/tbw/services";
    }

    public void Dispose() {
        // Stops the service once every test of the class has run.
        Servico.Para();
    }
}

// Each job through IPluginSolucao, as the example gateway joins it, against the web service stand-in.
public class JobTests : IClassFixture<ServicoFixture> {
    const string Cnpj = "11222333000181";
    /// <summary>
    /// Held as the interface, so calls go through the same entry points a gateway would use.
    /// </summary>
    readonly IPluginSolucao plugin = new plugins.plugin_smarapd();
    readonly ServicoFixture ws;

    public JobTests(ServicoFixture ws) {
        this.ws = ws;
        PastaDeTrabalho.Nova();
    }

    /// <summary>
    /// Reads samples/&lt;nome&gt;.xml from the output folder; each call deserializes a new object.
    /// </summary>
    static T Amostra<T>(string nome) {
        using (FileStream fs = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", nome + ".xml")))
            return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
    }

    static T Le<T>(string xml) {
        // XmlSerializer throws InvalidOperationException when the reply does not match T, which
        // fails the test.
        return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
    }

    Nota Ultima { get { return ws.Servico.Notas[ws.Servico.Notas.Count - 1]; } }

    /// <summary>
    /// Nfd holds the XML the service received for the last note. caminho is an XPath such as
    /// /tbnfd/nfd/pis, and a missing node ends in a NullReferenceException.
    /// </summary>
    string Recebido(string caminho) {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(Ultima.Nfd);
        return doc.SelectSingleNode(caminho).InnerText;
    }

    string Envia(BeltaroEnviarLoteRpsEnvio envio) {
        string resposta = "";
        // The plug-in writes its reply into resposta through the ref parameter.
        plugin.BeltaroEnviarLoteRps(envio, ws.Url, null, ref resposta);
        return resposta;
    }

    /// <summary>
    /// The sample's password is replaced so a test can send a wrong one.
    /// </summary>
    ConsultarLoteRpsResposta ConsultaLote(string senha = "senha123") {
        BeltaroConsultarLoteRpsEnvio envio = Amostra<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
        envio.Credenciais.Senha = senha;
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(envio, ws.Url, null, ref resposta);
        return Le<ConsultarLoteRpsResposta>(resposta);
    }

    string NumeroNfse(ConsultarLoteRpsResposta r) {
        // The cast throws when Item holds an error list instead of notes.
        return ((ConsultarLoteRpsRespostaListaNfse)r.Item).CompNfse[0].Nfse.InfNfse.Numero;
    }

    /// <summary>
    /// Mirrors the plug-in's default numbering: city note 7 becomes the current year followed by
    /// 00000000007.
    /// </summary>
    string NumeroAbrasf { get { return DateTime.Now.Year + Ultima.Numero.ToString("00000000000"); } }

    string Cancela(string numero) {
        BeltaroCancelarNfseEnvio envio = Amostra<BeltaroCancelarNfseEnvio>("CancelarNfse");
        envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
        string resposta = "";
        plugin.BeltaroCancelarNfse(envio, ws.Url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void EnviarLoteRpsDaProtocoloEEnviaDecimaisComVirgula() {
        // The protocol comes back as 1.A, and amounts reach the city with a decimal comma and two
        // places.
        Assert.Contains("<Protocolo>1.A</Protocolo>", Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps")));
        Assert.Equal("1,95", Recebido("/tbnfd/nfd/pis"));
        Assert.Equal("100,00", Recebido("/tbnfd/nfd/tbservico/servico[1]/valorunitario"));
        Assert.Equal("2,00", Recebido("/tbnfd/nfd/tbservico/servico[1]/aliquota"));
    }

    [Fact]
    public void ConsultarLoteRpsDaSituacao4ComONumeroDaNfse() {
        Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
        ConsultarLoteRpsResposta r = ConsultaLote();
        Assert.Equal(4, r.Situacao);
        Assert.Equal(NumeroAbrasf, NumeroNfse(r));
    }

    [Fact]
    public void ConsultarNfseRpsDaANfseDaRps() {
        Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(Amostra<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps"), ws.Url, null, ref resposta);
        tcInfNfse inf = ((tcCompNfse)Le<ConsultarNfseRpsResposta>(resposta).Item).Nfse.InfNfse;
        Assert.Equal(NumeroAbrasf, inf.Numero);
        Assert.NotEmpty(inf.CodigoVerificacao);
    }

    [Fact]
    public void ConsultarNfseAchaPeloNumeroAsNotasQueAConsultaDoLoteGravou() {
        Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
        // ConsultaLote runs first because the search is expected to find the notes that the lote
        // consultation recorded.
        ConsultaLote();
        BeltaroConsultarNfseEnvio envio = Amostra<BeltaroConsultarNfseEnvio>("ConsultarNfse");
        envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = NumeroAbrasf;
        string resposta = "";
        plugin.BeltaroConsultarNfse(envio, ws.Url, null, ref resposta);
        ConsultarNfseFaixaRespostaListaNfse lista = (ConsultarNfseFaixaRespostaListaNfse)Le<ConsultarNfseFaixaResposta>(resposta).Item;
        Assert.Equal(NumeroAbrasf, lista.CompNfse[0].Nfse.InfNfse.Numero);
    }

    [Fact]
    public void EnviarLoteRpsSincronoDaALoteProcessado() {
        string resposta = "";
        // The synchronous job sends and then consults in one call and hands back a lote reply,
        // which must already show situation 4.
        plugin.BeltaroEnviarLoteRpsSincrono(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"), ws.Url, null, 3, 1, ref resposta);
        ConsultarLoteRpsResposta r = Le<ConsultarLoteRpsResposta>(resposta);
        Assert.Equal(4, r.Situacao);
        Assert.Equal(NumeroAbrasf, NumeroNfse(r));
    }

    [Fact]
    public void CancelarNfseCancelaANotaComONumeroSemOAno() {
        Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
        ConsultaLote();
        Assert.Contains("<RetCancelamento>", Cancela(NumeroAbrasf));
        Assert.True(Ultima.Cancelada);
        // The plug-in strips the year from the ABRASF number, so the city receives the note number
        // padded to 11 digits.
        Assert.Contains("<numeronf>" + Ultima.Numero.ToString("00000000000") + "</numeronf>", Ultima.CancelamentoRecebido);
    }

    [Fact]
    public void ComNumeracaoAbrasfONumeroDaNfseEOCancelamentoUsamONumeroDaPrefeitura() {
        // The settings file lives in the per-test working folder, so NumeracaoABRASF=sim affects
        // only this test. With it, the NFS-e number is the city's number as is, unpadded and
        // without the year, and the cancel sends it unchanged.
        Directory.CreateDirectory("configurador");
        File.WriteAllText(Path.Combine("configurador", Cnpj + ".txt"), "NumeracaoABRASF=sim\n");
        Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
        string numero = Ultima.Numero.ToString();
        Assert.Equal(numero, NumeroNfse(ConsultaLote()));
        Assert.Contains("<RetCancelamento>", Cancela(numero));
        Assert.Contains("<numeronf>" + numero + "</numeronf>", Ultima.CancelamentoRecebido);
    }

    [Fact]
    public void ExigibilidadeIssDefineANaturezaDaOperacao() {
        BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
        // Pairs by index: ExigibilidadeISS 1 and 4 give nature 1, 2 and 3 give 3, and 5, 6 and 7
        // give 4, 5 and 6.
        sbyte[] exigibilidade = { 1, 4, 2, 3, 5, 6, 7 };
        string[] natureza = { "1", "1", "3", "3", "4", "5", "6" };
        for (int i = 0; i < exigibilidade.Length; i++) {
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = exigibilidade[i];
            // The same request object is resent on each pass; every send records a new note, so
            // Recebido reads the one just sent.
            Envia(envio);
            Assert.Equal(natureza[i], Recebido("/tbnfd/nfd/codnaturezaoperacao"));
        }
    }

    [Fact]
    public void OutrasDespesasSaoRateadasEOArredondamentoVaiAoPrimeiroItem() {
        // 10 over 300: 3% a service (206,00 and 103,00 = 309,00); the 1,00 left goes to the first item.
        BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
        envio.ComplementoRps[0].OutrasDespesas = 10m;
        Envia(envio);
        Assert.Equal("207,00", Recebido("/tbnfd/nfd/tbservico/servico[1]/valorunitario"));
        // With quantity 1, the unit value carries the item's whole share plus the leftover,
        // 207,00.
        Assert.Equal("1", Recebido("/tbnfd/nfd/tbservico/servico[1]/quantidade"));
        Assert.Equal("103,00", Recebido("/tbnfd/nfd/tbservico/servico[2]/valorunitario"));
    }

    [Fact]
    public void AtividadeRecusadaVoltaComoSituacao3ComAMensagemDaPrefeituraAteONovoEnvio() {
        BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
        envio.ComplementoServicos[1].Servico.CodigoTributacaoMunicipio = "9999";
        // The city still accepts the lote and returns a protocol; the refusal of activity 9999
        // only shows at consultation, as situation 3 with the city's text.
        Assert.Contains("<Protocolo>1.A</Protocolo>", Envia(envio));
        ConsultarLoteRpsResposta r = ConsultaLote();
        Assert.Equal(3, r.Situacao);
        Assert.Equal("Erro: atividade 9999 não permitida ao emissor 123456", ((ListaMensagemRetorno)r.Item).MensagemRetorno[0].Mensagem);

        // A later send of the unchanged sample makes the next consultation succeed, so the earlier
        // refusal is not reported again.
        Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
        Assert.Equal(4, ConsultaLote().Situacao);
    }

    [Fact]
    public void SenhaErradaERecusadaPelaPrefeitura() {
        Envia(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"));
        // This first consultation, with the right password, saves the city XML in xmlprefeitura
        // under the CNPJ and the note number.
        ConsultaLote();
        ConsultarLoteRpsResposta r = ConsultaLote("outra");
        Assert.Equal(3, r.Situacao);
        Assert.Contains("senha", ((ListaMensagemRetorno)r.Item).MensagemRetorno[0].Mensagem);
        // The refusal is not kept as the city XML of the note consulted before.
        Assert.Contains("<NumeroNota>" + Ultima.Numero + "</NumeroNota>", File.ReadAllText(Path.Combine("xmlprefeitura", Cnpj + "." + Ultima.Numero + ".xml")));
    }

    // The generated SOAP clients, pointed at the stand-in.
    const string Cpf = "11144477735";
    /// <summary>
    /// Base64 of the SHA-1 digest of the password bytes, passed as the second argument of every
    /// client call.
    /// </summary>
    static readonly string Hash = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.Default.GetBytes("SENHA123")));
    /// <summary>
    /// A new client object is built on every access.
    /// </summary>
    proxy_entrada.WSEntradaService Entrada { get { return new proxy_entrada.WSEntradaService { Url = ws.Url + "/WSEntrada" }; } }

    string EntradaPeloCliente() {
        return Entrada.nfdEntrada(Cpf, Hash, 3, "<tbnfd><nfd><inscricaomunicipalemissor>123456</inscricaomunicipalemissor><tbservico><servico>" +
            "<quantidade>2</quantidade><valorunitario>50,00</valorunitario><codatividade>1705</codatividade></servico></tbservico></nfd></tbnfd>");
    }

    [Fact]
    public void ClienteNfdEntradaDaRecibo() {
        // Arguments are evaluated left to right, so Notas.Count is read before the entry call adds
        // a note, and the receipt must carry the next number.
        Assert.Contains("<numeronota>" + (ws.Servico.Notas.Count + 1) + "</numeronota>", EntradaPeloCliente());
    }

    [Fact]
    public void ClienteNfdSaidaDaANotaDoRecibo() {
        string recibo = EntradaPeloCliente();
        // The receipt string returned by nfdEntrada is passed back unchanged to fetch the note it
        // refers to.
        string nota = new proxy_saida.WSSaidaService { Url = ws.Url + "/WSSaida" }.nfdSaida(Cpf, Hash, "123456", recibo);
        Assert.Contains("<NumeroNota>" + Ultima.Numero + "</NumeroNota>", nota);
    }

    [Fact]
    public void ClienteNfdEntradaCancelarCancelaANota() {
        EntradaPeloCliente();
        string r = Entrada.nfdEntradaCancelar(Cpf, Hash, "<nfd><inscricaomunicipalemissor>123456</inscricaomunicipalemissor><numeronf>" + Ultima.Numero + "</numeronf></nfd>");
        Assert.Contains("sucesso", r);
    }

    [Fact]
    public void ClienteConsultarAtividadesListaAsDoContribuinte() {
        // 1705 is the activity code that EntradaPeloCliente sends for emissor 123456.
        Assert.Contains("<codigo>1705</codigo>", Entrada.consultarAtividades(Cpf, Hash, "123456", 3));
    }
}
