// Stands in for the company HR server that the app talks to: the IIS site with the
// /WebService/CAPInteropService.asmx SOAP 1.1 web service and its /Upload/ folder, on loopback.
// mono CAPInteropService.exe [--port N] [--data FILE] [--now "yyyy-MM-dd HH:mm:ss"]
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CAPInteropService
{
    /// <summary>
    /// Main reads its options, loads the Store and builds one XmlSerializer pair per operation from
    /// the "name:type" strings in BuildOps, then serves each HttpListener request on the thread
    /// pool. Soap picks the operation from the name of the first element inside soap:Body and never
    /// reads the SOAPAction header, unlike ASMX, which routes by that header by default. Only the
    /// SOAP 1.1 envelope namespace is read. A GET on the .asmx path gets 404 here, where ASMX would
    /// return a help page or, with ?WSDL, the service description. Dispatch runs under a lock on
    /// the Store, so calls change shared data one at a time. Any failure goes back as a soap:Fault
    /// with HTTP 500.
    /// </summary>
    public static class Program
    {
        const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        const string Ns = "http://tempuri.org/";
        static readonly Dictionary<string, XmlSerializer[]> Ops = new Dictionary<string, XmlSerializer[]>();
        static Store store;

        public static int Main(string[] args)
        {
            int port = 8080;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            DateTime? now = null;
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(v, CultureInfo.InvariantCulture); i++; break;
                    case "--data": data = v; i++; break;
                    case "--now": now = DateTime.ParseExact(v, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); i++; break;
                    default:
                        Console.Error.WriteLine("usage: CAPInteropService.exe [--port N] [--data FILE] [--now \"yyyy-MM-dd HH:mm:ss\"]");
                        return 2;
                }
            }
            store = Store.Load(data, now);
            BuildOps();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("CAPInteropService on http://127.0.0.1:{0}/WebService/CAPInteropService.asmx, data {1}{2}",
                port, data, now.HasValue ? ", clock fixed at " + now.Value.ToString("yyyy-MM-dd HH:mm:ss") : "");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        // The four operations: request members, then response members ("name:type" each).
        static void BuildOps()
        {
            const string cred = "dbName:s lang:s account:s password:b ";
            var ops = new[]
            {
                new[] { "ValidateUser", cred, "ValidateUserResult:bool msg:s" },
                new[] { "ExecuteProc", cred + "progId:s funcName:s parameters:objs uco:bool timeout:int", "ExecuteProcResult:obj" },
                new[] { "GetQueryData", cred + "dataLang:s funcName:s tableIndex:int fields:s whereClause:s sortOrder:s fetchCount:int withCaption:bool", "GetQueryDataResult:table errMsg:s" },
                new[] { "ChangePassword", "dbName:s lang:s account:s oldPassword:b newPassword:b mode:int", "ChangePasswordResult:int msg:s" },
            };
            var types = new Dictionary<string, Type> { { "s", typeof(string) }, { "b", typeof(byte[]) }, { "bool", typeof(bool) }, { "int", typeof(int) },
                { "obj", typeof(object) }, { "objs", typeof(object[]) }, { "table", typeof(DataTable) } };
            var importer = new XmlReflectionImporter(Ns);
            importer.IncludeType(typeof(object[]));
            var maps = new List<XmlMapping>();
            foreach (var op in ops)
                for (int k = 1; k <= 2; k++)
                {
                    var members = op[k].Trim().Split(' ').Select(m => m.Split(':'))
                        .Select(m => new XmlReflectionMember { MemberName = m[0], MemberType = types[m[1]] }).ToArray();
                    maps.Add(importer.ImportMembersMapping(k == 1 ? op[0] : op[0] + "Response", Ns, members, true));
                }
            XmlSerializer[] sers = XmlSerializer.FromMappings(maps.ToArray());
            for (int i = 0; i < ops.Length; i++) Ops[ops[i][0]] = new[] { sers[2 * i], sers[2 * i + 1] };
        }

        static void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (ctx.Request.HttpMethod == "POST" && path.Equals("/WebService/CAPInteropService.asmx", StringComparison.OrdinalIgnoreCase))
                    Soap(ctx);
                else if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/Upload/", StringComparison.OrdinalIgnoreCase))
                {
                    string key = Uri.UnescapeDataString(path.Substring("/Upload/".Length));
                    byte[] file;
                    lock (store) file = store.GetFile(key);
                    if (file == null) Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                    else Reply(ctx, 200, key.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg", file);
                }
                else Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not Found"));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("request failed: " + ex);
                try { ctx.Response.Abort(); } catch { }
            }
        }

        static void Soap(HttpListenerContext ctx)
        {
            var body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            body.Position = 0;
            string op = null;
            try
            {
                // Read from the stream itself: an XmlNodeReader would drop the xsi:type of the
                // object[] items.
                var reader = XmlReader.Create(body, new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit });
                reader.MoveToContent();
                if (!reader.ReadToDescendant("Body", SoapNs)) throw new ServiceException("找不到 soap:Body");
                do reader.Read(); while (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement && !reader.EOF);
                op = reader.LocalName;
                if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != Ns || !Ops.ContainsKey(op))
                    throw new ServiceException("伺服器無法辨識要求的作業 '" + op + "'");
                var p = (object[])Ops[op][0].Deserialize(reader);
                object[] result;
                lock (store) result = Dispatch(op, p);
                var ms = new MemoryStream();
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    StartEnvelope(w);
                    Ops[op][1].Serialize(w, result);
                    w.WriteEndDocument();
                }
                Reply(ctx, 200, "text/xml; charset=utf-8", ms.ToArray());
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException && ex.InnerException != null) ex = ex.InnerException;
                if (!(ex is ServiceException)) Console.Error.WriteLine("{0} failed: {1}", op, ex);
                var ms = new MemoryStream();
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    StartEnvelope(w);
                    w.WriteStartElement("soap", "Fault", SoapNs);
                    w.WriteElementString("faultcode", "soap:Server");
                    w.WriteElementString("faultstring", ex.Message);
                    w.WriteElementString("detail", "");
                    w.WriteEndDocument();
                }
                Reply(ctx, 500, "text/xml; charset=utf-8", ms.ToArray());
            }
        }

        static void StartEnvelope(XmlWriter w)
        {
            w.WriteStartDocument();
            w.WriteStartElement("soap", "Envelope", SoapNs);
            w.WriteAttributeString("xmlns", "xsi", null, XmlSchema.InstanceNamespace);
            w.WriteAttributeString("xmlns", "xsd", null, XmlSchema.Namespace);
            w.WriteStartElement("soap", "Body", SoapNs);
        }

        static object[] Dispatch(string op, object[] p)
        {
            string db = (string)p[0], lang = (string)p[1], account = (string)p[2];
            switch (op)
            {
                case "ValidateUser":
                    {
                        string msg = store.Validate(db, account, Text(p[3]));
                        return new object[] { msg == "", msg };
                    }
                case "ChangePassword":
                    {
                        string msg = store.ChangePassword(db, account, Text(p[3]), Text(p[4]));
                        return new object[] { msg == "" ? 1 : 0, msg };
                    }
                case "ExecuteProc":
                    {
                        var s = store.Session(db, lang, account, Text(p[3]));
                        return new object[] { new Procs(store, s).Execute((string)p[4], (string)p[5], (object[])p[6] ?? new object[0]) };
                    }
                default:
                    {
                        var s = store.Session(db, lang, account, Text(p[3]));
                        DataTable t = Query.Run(store, s, (string)p[5], (string)p[8], (string)p[9], (int)p[10]);
                        return new object[] { t, "" };
                    }
            }
        }

        static string Text(object bytes) => bytes == null ? "" : Encoding.UTF8.GetString((byte[])bytes);

        static void Reply(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }

    /// <summary>A refusal the caller is meant to see: it goes back as the soap:Fault text.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(string message) : base(message) { }
    }
}
