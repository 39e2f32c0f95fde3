// Web Reference "CAP": the client proxy of the HR server's CAPInteropService.asmx, laid out as
// wsdl.exe lays out a generated proxy (SOAP 1.1, document/literal, wrapped, http://tempuri.org/).
// It holds only the four operations GetWebServiceData calls; Url and Dispose are inherited.
#pragma warning disable 1591

namespace ClockIn.Droid.CAP
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name = "CAPInteropServiceSoap", Namespace = "http://tempuri.org/")]
    [XmlIncludeAttribute(typeof(object[]))]
    public partial class CAPInteropService : SoapHttpClientProtocol
    {
        public CAPInteropService()
        {
            this.Url = "http://localhost/WebService/CAPInteropService.asmx";
        }

        /// <summary>Signs in: true for a known database, account and password; msg says why not.</summary>
        [SoapDocumentMethodAttribute("http://tempuri.org/ValidateUser", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool ValidateUser(string dbName, string lang, string account, [XmlElementAttribute(DataType = "base64Binary")] byte[] password, out string msg)
        {
            object[] results = this.Invoke("ValidateUser", new object[] { dbName, lang, account, password });
            msg = ((string)(results[1]));
            return ((bool)(results[0]));
        }

        /// <summary>Runs the server procedure progId.funcName with its parameters; the reply is a
        /// string, a bool or an object[], as the procedure answers.</summary>
        [SoapDocumentMethodAttribute("http://tempuri.org/ExecuteProc", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public object ExecuteProc(string dbName, string lang, string account, [XmlElementAttribute(DataType = "base64Binary")] byte[] password, string progId, string funcName, object[] parameters, bool uco, int timeout)
        {
            object[] results = this.Invoke("ExecuteProc", new object[] { dbName, lang, account, password, progId, funcName, parameters, uco, timeout });
            return ((object)(results[0]));
        }

        /// <summary>Reads the rows of funcName that match whereClause, in sortOrder, at most
        /// fetchCount of them.</summary>
        [SoapDocumentMethodAttribute("http://tempuri.org/GetQueryData", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetQueryData(string dbName, string lang, string account, [XmlElementAttribute(DataType = "base64Binary")] byte[] password, string dataLang, string funcName, int tableIndex, string fields, string whereClause, string sortOrder, int fetchCount, bool withCaption, out string errMsg)
        {
            object[] results = this.Invoke("GetQueryData", new object[] { dbName, lang, account, password, dataLang, funcName, tableIndex, fields, whereClause, sortOrder, fetchCount, withCaption });
            errMsg = ((string)(results[1]));
            return ((System.Data.DataTable)(results[0]));
        }

        /// <summary>Changes the password: 1 done, 0 refused with msg.</summary>
        [SoapDocumentMethodAttribute("http://tempuri.org/ChangePassword", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int ChangePassword(string dbName, string lang, string account, [XmlElementAttribute(DataType = "base64Binary")] byte[] oldPassword, [XmlElementAttribute(DataType = "base64Binary")] byte[] newPassword, int mode, out string msg)
        {
            object[] results = this.Invoke("ChangePassword", new object[] { dbName, lang, account, oldPassword, newPassword, mode });
            msg = ((string)(results[1]));
            return ((int)(results[0]));
        }
    }
}
#pragma warning restore 1591
