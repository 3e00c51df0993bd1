namespace proxy_entrada {
	[System.CodeDom.Compiler.GeneratedCodeAttribute("SharpDevelop", "4.4.2.9749-39bf891c")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name="WSEntradaPortBinding", Namespace="http://webservices.sil.com/")]
	public class WSEntradaService : System.Web.Services.Protocols.SoapHttpClientProtocol {
		
		public WSEntradaService() {
			this.Url = "http://203.0.113.44:8080/tbw/services/WSEntrada";
		}
		
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://webservices.sil.com/", ResponseNamespace="http://webservices.sil.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: System.Xml.Serialization.XmlElementAttribute("return", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string nfdEntrada([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string cpfUsuario, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string hashSenha, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] int codigoMunicipio, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string nfd) {
			object[] results = this.Invoke("nfdEntrada", new object[] {
						cpfUsuario,
						hashSenha,
						codigoMunicipio,
						nfd});
			return ((string)(results[0]));
		}
		
		public System.IAsyncResult BeginnfdEntrada(string cpfUsuario, string hashSenha, int codigoMunicipio, string nfd, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("nfdEntrada", new object[] {
						cpfUsuario,
						hashSenha,
						codigoMunicipio,
						nfd}, callback, asyncState);
		}
		
		public string EndnfdEntrada(System.IAsyncResult asyncResult) {
			object[] results = this.EndInvoke(asyncResult);
			return ((string)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://webservices.sil.com/", ResponseNamespace="http://webservices.sil.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: System.Xml.Serialization.XmlElementAttribute("return", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string consultarAtividades([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string cpfUsuario, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string hashSenha, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string inscricaoMunicipal, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] int codigoMunicipio) {
			object[] results = this.Invoke("consultarAtividades", new object[] {
						cpfUsuario,
						hashSenha,
						inscricaoMunicipal,
						codigoMunicipio});
			return ((string)(results[0]));
		}
		
		public System.IAsyncResult BeginconsultarAtividades(string cpfUsuario, string hashSenha, string inscricaoMunicipal, int codigoMunicipio, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("consultarAtividades", new object[] {
						cpfUsuario,
						hashSenha,
						inscricaoMunicipal,
						codigoMunicipio}, callback, asyncState);
		}
		
		public string EndconsultarAtividades(System.IAsyncResult asyncResult) {
			object[] results = this.EndInvoke(asyncResult);
			return ((string)(results[0]));
		}
		
		[System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="http://webservices.sil.com/", ResponseNamespace="http://webservices.sil.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: System.Xml.Serialization.XmlElementAttribute("return", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string nfdEntradaCancelar([System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string cpfUsuario, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string hashSenha, [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)] string nfd) {
			object[] results = this.Invoke("nfdEntradaCancelar", new object[] {
						cpfUsuario,
						hashSenha,
						nfd});
			return ((string)(results[0]));
		}
		
		public System.IAsyncResult BeginnfdEntradaCancelar(string cpfUsuario, string hashSenha, string nfd, System.AsyncCallback callback, object asyncState) {
			return this.BeginInvoke("nfdEntradaCancelar", new object[] {
						cpfUsuario,
						hashSenha,
						nfd}, callback, asyncState);
		}
		
		public string EndnfdEntradaCancelar(System.IAsyncResult asyncResult) {
			object[] results = this.EndInvoke(asyncResult);
			return ((string)(results[0]));
		}
	}
}
