namespace proxy_saida {
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.1.0.8000-736b5b66")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name="WSSaidaPortBinding", Namespace="http://webservices.sil.com/")]
	public class WSSaidaService : System.Web.Services.Protocols.SoapHttpClientProtocol {
		
		public WSSaidaService() {
			this.Url = "http://apps.municipio.example:8080/tbw/services/WSSaida";
		}
		
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://webservices.sil.com/", ResponseNamespace="http://webservices.sil.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: System.Xml.Serialization.XmlElementAttribute("return", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string nfdSaida([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string cpfUsuario, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string hashSenha, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string inscricaoMunicipal, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string recibo) {
			object[] results = this.Invoke("nfdSaida", new object[] {
						cpfUsuario,
						hashSenha,
						inscricaoMunicipal,
						recibo});
			return ((string)(results[0]));
		}
		
		public System.IAsyncResult BeginnfdSaida(string cpfUsuario, string hashSenha, string inscricaoMunicipal, string recibo, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("nfdSaida", new object[] {
						cpfUsuario,
						hashSenha,
						inscricaoMunicipal,
						recibo}, callback, asyncState);
		}
		
		public string EndnfdSaida(System.IAsyncResult asyncResult) {
			object[] results = this.EndInvoke(asyncResult);
			return ((string)(results[0]));
		}
	}
}
