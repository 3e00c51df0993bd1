/*
 * Feeds canned municipality replies straight into the plug-in's conversion methods and checks the
 * ABRASF objects or XML strings they return, so no network is involved. Before each test the
 * constructor switches the process to a fresh temporary folder. The current directory is shared by
 * the whole process, so test parallelization is turned off for the assembly.
 */
using System;
using System.IO;
using nfsetipos;
using plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in's conversions of the municipality's replies, with no web service.
public class ConversaoTests {
    const string Cnpj = "11222333000181";
    readonly plugin_smarapd plugin = new plugin_smarapd();

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own plug-in and its own
    /// folder.
    /// </summary>
    public ConversaoTests() {
        PastaDeTrabalho.Nova();
    }

    [Fact]
    public void ConsultaLoteComNfdokDaSituacao4ComONumeroDoCliente() {
        string resp = "<tbnfd><nfdok numeronfd=\"7\"><NumeroNota>7</NumeroNota><ChaveValidacao>AB12CD</ChaveValidacao><DataEmissao>13/12/2026 10:20:30</DataEmissao></nfdok></tbnfd>";
        ConsultarLoteRpsResposta r = plugin.ConverteConsultarLoteRpsResposta(null, resp, "5", "A", "1", "12/12/2026 09:00:00", Cnpj);
        Assert.Equal(4, r.Situacao);
        tcInfNfse inf = ((ConsultarLoteRpsRespostaListaNfse)r.Item).CompNfse[0].Nfse.InfNfse;
        // The city's note number 7 becomes the current year followed by the number zero-padded to
        // 11 digits, fifteen characters in all.
        Assert.Equal(DateTime.Now.Year + "00000000007", inf.Numero);
        Assert.Equal("AB12CD", inf.CodigoVerificacao);
        Assert.Equal(new DateTime(2026, 12, 13, 10, 20, 30), inf.DataEmissao);
        // The RPS number comes from the third argument, not from the reply.
        Assert.Equal("5", inf.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
    }

    [Fact]
    public void ConsultaLoteSemNfdokDaSituacao3ComARespostaDaPrefeitura() {
        string resp = "<tbnfd><nfderro>recibo em processamento</nfderro></tbnfd>";
        ConsultarLoteRpsResposta r = plugin.ConverteConsultarLoteRpsResposta(null, resp, "5", "A", "1", "12/12/2026 09:00:00", Cnpj);
        Assert.Equal(3, r.Situacao);
        tcMensagemRetorno m = ((ListaMensagemRetorno)r.Item).MensagemRetorno[0];
        Assert.Equal("E00", m.Codigo);
        // With no nfdok element, the whole reply text, tags included, becomes the message under
        // code E00.
        Assert.Equal(resp, m.Mensagem);
    }

    /// <summary>
    /// Builds a minimal cancel request that carries only the note identification; ItemElementName
    /// tells XmlSerializer to write the choice as a Cnpj element.
    /// </summary>
    static BeltaroCancelarNfseEnvio Cancelamento() {
        tcIdentificacaoNfse id = new tcIdentificacaoNfse {
            Numero = "202600000000007", InscricaoMunicipal = "123456", CodigoMunicipio = 3201308,
            CpfCnpj = new tcCpfCnpj { Item = Cnpj, ItemElementName = ItemChoiceType.Cnpj }
        };
        return new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new CancelarNfseEnvio {
            Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { IdentificacaoNfse = id } } } };
    }

    [Fact]
    public void CancelamentoComSucessoDaRetCancelamentoQueMontaRetCancelamentoLe() {
        string r = plugin.ConverteCancelarNfseRespostaOrig("Nota 7 cancelada com sucesso", Cancelamento());
        Assert.Contains("<RetCancelamento>", r);
        Assert.Contains("<Numero>202600000000007</Numero><CpfCnpj><Cnpj>" + Cnpj + "</Cnpj>", r);
        Assert.DoesNotContain("ListaMensagemRetorno", r);

        // MontaRetCancelamento takes the conversion's output together with the same request, so it
        // runs second. It adds an empty namespace, the 2.01 version attribute and today's time.
        string ret = plugin_smarapd.MontaRetCancelamento(r, Cancelamento());
        Assert.StartsWith("<RetCancelamento xmlns=\"\"><NfseCancelamento versao=\"2.01\">", ret);
        Assert.Contains("<Numero>202600000000007</Numero><CpfCnpj><Cnpj>" + Cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>123456</InscricaoMunicipal><CodigoMunicipio>3201308</CodigoMunicipio>", ret);
        Assert.Contains("<DataHora>" + DateTime.Now.ToString("yyyy-MM-dd"), ret);
    }

    [Fact]
    public void CancelamentoComErroDaE99ComAMensagemDaPrefeitura() {
        string r = plugin.ConverteCancelarNfseRespostaOrig("Erro: nota 7 já cancelada", Cancelamento());
        // The city's text is copied verbatim into an E99 message, and no cancellation block is
        // produced.
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Erro: nota 7 já cancelada</Mensagem>", r);
        Assert.DoesNotContain("RetCancelamento", r);
    }
}

static class PastaDeTrabalho {
    // A fresh working folder: the plug-in keeps lotes\, the log and the settings there.
    public static void Nova() {
        // The Guid in N format has no hyphens, which gives a unique folder name per call; the
        // folders are left in place after the tests.
        string pasta = Path.Combine(Path.GetTempPath(), "smarapd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        Directory.SetCurrentDirectory(pasta);
    }
}
