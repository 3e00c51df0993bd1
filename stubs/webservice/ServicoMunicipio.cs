// Stand-in for the municipality's SOAP web service: WSEntrada (nfdEntrada, nfdEntradaCancelar, consultarAtividades)
// and WSSaida (nfdSaida), on HttpListener. Written from the plug-in's and the generated clients' calls; it keeps what
// it receives in memory for the run. Every refusal is a text that begins "Erro:".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace webservice {
    public class Nota {
        public string Emissor;
        public long Numero;
        public string Nfd;
        public decimal Valor;
        public DateTime Emissao;
        public bool Cancelada;
        public string CancelamentoRecebido;
    }

    public class ServicoMunicipio {
        const string Ns = "http://webservices.sil.com/";
        readonly HttpListener listener = new HttpListener();
        readonly XmlDocument dados = new XmlDocument();
        public readonly List<Nota> Notas = new List<Nota>();

        public ServicoMunicipio(int porta, string arquivoDados) {
            dados.Load(arquivoDados);
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/tbw/services/");
        }

        public void Inicia() {
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para() {
            listener.Close();
        }

        void Atende() {
            while (true) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                string operacao = "", resposta;
                try {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(ctx.Request.InputStream);
                    XmlElement op = (XmlElement)envelope.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].SelectSingleNode("*");
                    operacao = op.LocalName;
                    resposta = Executa(operacao, ctx.Request.Url.AbsolutePath.EndsWith("/WSSaida"), op);
                } catch (Exception e) {
                    resposta = "Erro: " + e.Message;
                }
                byte[] corpo = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<ns2:" + operacao + "Response xmlns:ns2=\"" + Ns + "\"><return>" + SecurityElement.Escape(resposta) + "</return></ns2:" + operacao + "Response>" +
                    "</soap:Body></soap:Envelope>");
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = corpo.Length;
                ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
                ctx.Response.Close();
            }
        }

        static string Param(XmlNode no, string nome) {
            XmlNode filho = no.SelectSingleNode("*[local-name()='" + nome + "']");
            return filho == null ? "" : filho.InnerText;
        }

        string Executa(string operacao, bool saida, XmlElement op) {
            if ((operacao == "nfdSaida") != saida) return "Erro: operação " + operacao + " desconhecida neste serviço";
            if (!UsuarioValido(Param(op, "cpfUsuario"), Param(op, "hashSenha"))) return "Erro: usuário ou senha inválidos";
            switch (operacao) {
                case "nfdEntrada": return NfdEntrada(Param(op, "nfd"));
                case "nfdSaida": return NfdSaida(Param(op, "inscricaoMunicipal"), Param(op, "recibo"));
                case "nfdEntradaCancelar": return NfdEntradaCancelar(Param(op, "nfd"));
                case "consultarAtividades": return ConsultarAtividades(Param(op, "inscricaoMunicipal"));
            }
            return "Erro: operação " + operacao + " desconhecida";
        }

        // The password's hash as the plug-in's HashSenha computes it: SHA-1 of the password in capitals, in Base64.
        bool UsuarioValido(string cpf, string hash) {
            foreach (XmlElement u in dados.DocumentElement.SelectNodes("usuario")) {
                if (u.GetAttribute("cpf") == cpf) {
                    byte[] sha = SHA1.Create().ComputeHash(Encoding.Default.GetBytes(u.GetAttribute("senha").ToUpper()));
                    return Convert.ToBase64String(sha) == hash;
                }
            }
            return false;
        }

        XmlElement Contribuinte(string inscricao) {
            foreach (XmlElement c in dados.DocumentElement.SelectNodes("contribuinte")) {
                if (c.GetAttribute("inscricaoMunicipal") == inscricao) return c;
            }
            return null;
        }

        static decimal Decimal(string valor) {
            return decimal.Parse(valor.Replace(',', '.'), CultureInfo.InvariantCulture);
        }

        Nota BuscaNota(string emissor, long numero) {
            return Notas.Find(n => n.Emissor == emissor && n.Numero == numero);
        }

        string NfdEntrada(string xml) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode nfd = doc.SelectSingleNode("/tbnfd/nfd");
            if (nfd == null) return "Erro: nfd não informada";
            string emissor = Param(nfd, "inscricaomunicipalemissor");
            XmlElement contribuinte = Contribuinte(emissor);
            if (contribuinte == null) return "Erro: emissor " + emissor + " não cadastrado";
            XmlNodeList servicos = nfd.SelectNodes("tbservico/servico");
            if (servicos.Count == 0) return "Erro: nota sem serviço";
            decimal valor = 0;
            foreach (XmlNode s in servicos) {
                string atividade = Param(s, "codatividade");
                bool permitida = false;
                foreach (XmlElement a in contribuinte.SelectNodes("atividade")) permitida |= a.GetAttribute("codigo") == atividade;
                if (!permitida) return "Erro: atividade " + atividade + " não permitida ao emissor " + emissor;
                valor += Decimal(Param(s, "quantidade")) * Decimal(Param(s, "valorunitario"));
            }
            Nota nota = new Nota { Emissor = emissor, Numero = Notas.FindAll(n => n.Emissor == emissor).Count + 1, Nfd = xml, Valor = valor, Emissao = DateTime.Now };
            Notas.Add(nota);
            return "<recibo><inscricaomunicipal>" + emissor + "</inscricaomunicipal><numeronota>" + nota.Numero + "</numeronota></recibo>";
        }

        string NfdSaida(string inscricao, string recibo) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(recibo);
            Nota nota = Param(doc.DocumentElement, "inscricaomunicipal") != inscricao ? null : BuscaNota(inscricao, long.Parse(Param(doc.DocumentElement, "numeronota")));
            if (nota == null) return "Erro: recibo não encontrado para o emissor " + inscricao;
            byte[] sha = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(nota.Emissor + "|" + nota.Numero + "|" + nota.Valor.ToString(CultureInfo.InvariantCulture) + "|" + nota.Emissao.Ticks));
            return "<tbnfd><nfdok numeronfd=\"" + nota.Numero + "\"><NumeroNota>" + nota.Numero + "</NumeroNota>" +
                   "<ChaveValidacao>" + BitConverter.ToString(sha, 0, 8).Replace("-", "") + "</ChaveValidacao>" +
                   "<DataEmissao>" + nota.Emissao.ToString("dd/MM/yyyy HH:mm:ss") + "</DataEmissao></nfdok></tbnfd>";
        }

        string NfdEntradaCancelar(string xml) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            string numero = Param(doc.DocumentElement, "numeronf");
            Nota nota = BuscaNota(Param(doc.DocumentElement, "inscricaomunicipalemissor"), long.Parse(numero));
            if (nota == null) return "Erro: nota " + numero + " não encontrada";
            if (nota.Cancelada) return "Erro: nota " + numero + " já cancelada";
            nota.Cancelada = true;
            nota.CancelamentoRecebido = xml;
            return "Nota " + nota.Numero + " cancelada com sucesso";
        }

        string ConsultarAtividades(string inscricao) {
            XmlElement contribuinte = Contribuinte(inscricao);
            if (contribuinte == null) return "Erro: contribuinte " + inscricao + " não cadastrado";
            StringBuilder sb = new StringBuilder("<atividades>");
            foreach (XmlElement a in contribuinte.SelectNodes("atividade")) {
                sb.Append("<atividade><codigo>" + a.GetAttribute("codigo") + "</codigo><descricao>" + SecurityElement.Escape(a.GetAttribute("descricao")) +
                          "</descricao><aliquota>" + a.GetAttribute("aliquota") + "</aliquota></atividade>");
            }
            return sb.Append("</atividades>").ToString();
        }
    }
}
