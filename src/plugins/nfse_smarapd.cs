/*
 * Plain classes whose public fields XmlSerializer turns into the municipality's XML: a tbnfd
 * wrapper around one nfd note with its servico lines, and a separate four-field nfd for
 * cancellation. The element names are the field names exactly as written, so renaming a field
 * changes the XML that is sent. The fields a plug-in leaves null are left out of the output. Each
 * decimal paired with an XmlIgnore'd bool named <field>Specified is written only when that flag is
 * true.
 */
using System.Xml.Serialization;

// The note as the municipality's web service takes it (nfdEntrada) and gives it back (nfdSaida).
namespace nfse_smarapd {
    /// <summary>
    /// Serializing this gives &lt;tbnfd&gt;&lt;nfd&gt;…&lt;/nfd&gt;&lt;/tbnfd&gt;, so the note is
    /// always one level below the root.
    /// </summary>
    public class tbnfd {
        public nfd nfd;
    }

    /// <summary>
    /// Dates, codes and document numbers are plain strings, so their text format is whatever the
    /// converter puts in them; only the tax amounts and the two deductions are decimals, which
    /// XmlSerializer writes with a point as separator.
    /// </summary>
    public class nfd {
        public string numeronfd;
        public string codseriedocumento;
        public string codnaturezaoperacao;
        public string codigocidade;
        public string inscricaomunicipalemissor;
        public string dataemissao;
        public string dataemissaort;
        public string razaotomador;
        public string nomefantasiatomador;
        public string enderecotomador;
        public string numeroendereco;
        public string cidadetomador;
        public string estadotomador;
        public string paistomador;
        public string fonetomador;
        public string faxtomador;
        public string ceptomador;
        public string bairrotomador;
        public string emailtomador;
        public string tppessoa;
        public string cpfcnpjtomador;
        public string inscricaoestadualtomador;
        public string inscricaomunicipaltomador;
        /// <summary>
        /// Typed as object: a null value leaves the element out, while a non-null value is written
        /// with an xsi:type naming its runtime type.
        /// </summary>
        public object tbfatura;
        /// <summary>
        /// With no XmlArrayItem, each entry is written as &lt;servico&gt; (its type name) inside
        /// &lt;tbservico&gt;.
        /// </summary>
        public servico[] tbservico;
        public string razaotransportadora;
        public string cpfcnpjtransportadora;
        public string enderecotransportadora;
        public decimal pis;
        /// <summary>
        /// With pisSpecified false, pis is omitted entirely, even if nonzero; with it true, a value
        /// of 0 is written as 0. The five other *Specified pairs below work the same way.
        /// </summary>
        [XmlIgnore] public bool pisSpecified;
        public decimal cofins;
        [XmlIgnore] public bool cofinsSpecified;
        public decimal csll;
        [XmlIgnore] public bool csllSpecified;
        public decimal irrf;
        [XmlIgnore] public bool irrfSpecified;
        public decimal inss;
        [XmlIgnore] public bool inssSpecified;
        public string observacao;
        public decimal descdeducoesconstrucao;
        [XmlIgnore] public bool descdeducoesconstrucaoSpecified;
        public decimal totaldeducoesconstrucao;
        [XmlIgnore] public bool totaldeducoesconstrucaoSpecified;
        /// <summary>
        /// There is no Specified flag here, so this is always written, as true or false.
        /// </summary>
        public bool tributadonomunicipio;
        public string numerort;
        public string codigoseriert;
    }

    public class servico {
        public string quantidade;
        public string descricao;
        public string codatividade;
        public decimal valorunitario;
        public decimal aliquota;
        public string impostoretido;
    }
}

// The cancellation request of nfdEntradaCancelar.
namespace nfse_smara_cancel {
    /// <summary>
    /// The root element is &lt;nfd&gt; in both classes, but this one carries only the four
    /// cancellation fields.
    /// </summary>
    public class nfd {
        public string inscricaomunicipalemissor;
        public string numeronf;
        public string motivocancelamento;
        public string datacancelamento;
    }
}
