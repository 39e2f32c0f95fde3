// Stands in for the HR server's procedures behind ExecuteProc (EipAppInfo, hrmPunchTime,
// hrmPunchOnLine, X_hrmAddrChangeBill): each reply is computed from the call and the data, in
// the shape the app reads it (XML of a NewDataSet, object[] by position, JSON for addresses).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CAPInteropService
{
    public class Procs
    {
        readonly Store st;
        readonly Session s;
        User U => s.User;
        Data D => st.D;
        static readonly string[] Programs = { "EipAppInfo", "hrmPunchTime", "hrmPunchOnLine", "X_hrmAddrChangeBill" };
        static int billSeq;

        public Procs(Store store, Session session) { st = store; s = session; }

        string NoModel(string progId) => string.Format(s.Chs ? "无法获取'{0}'的数据源模型" : "無法獲取'{0}'的數據源模型", progId);

        public object Execute(string progId, string func, object[] p)
        {
            if (!Programs.Contains(progId)) throw new ServiceException(NoModel(progId));
            Func<object[], object> f;
            switch (progId + "." + func)
            {
                case "EipAppInfo.CheckAppVersion": f = CheckAppVersion; break;
                case "EipAppInfo.GetXmlDataEx": f = GetXmlDataEx; break;
                case "EipAppInfo.GetPsnPic": f = _ => U.Photo ?? ""; break;
                case "EipAppInfo.GetPowerList_A": f = GetPowerList; break;
                case "EipAppInfo.GetAccessoryId": f = GetAccessoryId; break;
                case "EipAppInfo.UploadStream": f = UploadStream; break;
                case "EipAppInfo.UploadFile": f = UploadFile; break;
                case "EipAppInfo.DownLoadAccessory": f = DownLoadAccessory; break;
                case "EipAppInfo.SaveLog": f = SaveLog; break;
                case "hrmPunchTime.GetClassInfo": f = GetClassInfo; break;
                case "hrmPunchTime.GetPlace": f = GetPlace; break;
                case "hrmPunchTime.GetWIFIMAC": f = GetWifiMac; break;
                case "hrmPunchOnLine.DoAutoPunchWIFI": f = PunchWifi; break;
                case "hrmPunchOnLine.DoAutoPunch_APP": f = PunchApp; break;
                case "hrmPunchOnLine.DoAutoPunchRec_APP": f = PunchRec; break;
                case "X_hrmAddrChangeBill.QueryData": f = AddrQuery; break;
                case "X_hrmAddrChangeBill.AddNewBill": f = AddrAdd; break;
                case "X_hrmAddrChangeBill.DeleteBill": f = AddrDelete; break;
                default: throw new ServiceException("'" + progId + "'沒有'" + func + "'方法");
            }
            return f(p);
        }

        // ---- helpers ----

        static void Need(object[] p, int n)
        {
            if (p.Length < n) throw new ServiceException("參數數目不符：需要 " + n + " 個，收到 " + p.Length + " 個");
        }

        static int Int(object o)
        {
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            catch (Exception) { throw new ServiceException("參數格式錯誤: '" + Store.Str(o) + "' 不是整數"); }
        }

        /// <summary>A row element: Row("PsnInfo", "A B", a, b) gives &lt;PsnInfo&gt;&lt;A&gt;a&lt;/A&gt;&lt;B&gt;b&lt;/B&gt;&lt;/PsnInfo&gt;.</summary>
        static XElement Row(string name, string fields, params object[] values) =>
            new XElement(name, fields.Split(' ').Select((f, i) => new XElement(f, values[i] ?? "")));

        static string DataSet(IEnumerable<XElement> rows) => new XElement("NewDataSet", rows).ToString();

        bool Can(string progId, string flag) => st.Power(U, progId)?.Contains(flag) == true;

        static string Hm(string hhmmss) => hhmmss.Substring(0, 2) + ":" + hhmmss.Substring(2, 2);
        string ClassText => U.ClassName + " " + Hm(U.Start) + "~" + Hm(U.End);

        // ---- EipAppInfo ----

        object CheckAppVersion(object[] p)
        {
            Need(p, 1);
            return new object[] { "CI" + D.ServerBuild, D.SystemVersion, D.Formal, D.Latest, D.Formal ? "" : D.VersionMessage ?? "" };
        }

        object GetXmlDataEx(object[] p)
        {
            Need(p, 1);
            string table = Store.Str(p[0]);
            if (table == "EipAppParam")
                return DataSet(new[] { Row("EipAppParam", "X_IsChangeAddr", D.ChangeAddr) });
            if (table == "X_hrmTwhrGroupParam")
                return DataSet(new[] { Row("X_hrmTwhrGroupParamQuery", "MaxAddress", D.MaxAddress) });
            throw new ServiceException(NoModel(table));
        }

        object GetPowerList(object[] p)
        {
            Need(p, 1);
            string prog = Store.Str(p[0]);
            var f = st.Power(U, prog);
            if (f == null) throw new ServiceException(NoModel(prog));
            bool files = prog == "hrmPunchTime";
            return DataSet(new[] { Row("tbPowerList",
                "FilePath FileType ProgId OrgId OrgName TypeId TypeName BizAttr CompanyId PersonId CondString Use AddNew Browse Accessory A_Browse A_AddNew FOrgId",
                files ? D.FilePath : "", files ? D.FileType : "", prog, D.OrgId, D.OrgName, "", "", "", D.OrgId, U.PersonId, "",
                f.Contains("Use"), f.Contains("AddNew"), f.Contains("Browse"), f.Contains("Accessory"), f.Contains("A_Browse"), f.Contains("A_AddNew"), D.OrgId) });
        }

        /// <summary>The caller's punches named in the table XML, with their attachment counts,
        /// then the attachment rows that pass the filter.</summary>
        object GetAccessoryId(object[] p)
        {
            Need(p, 3);
            List<long> ids;
            try
            {
                ids = XDocument.Parse(Store.Str(p[0])).Descendants("InternalId")
                    .Select(e => long.Parse(e.Value, CultureInfo.InvariantCulture)).Distinct().ToList();
            }
            catch (Exception) { throw new ServiceException("打卡資料格式錯誤"); }
            var punches = ids.Select(id => st.PunchesOf(U).FirstOrDefault(x => x.Id == id)).Where(x => x != null).ToList();
            var t = Query.NewTable("Accessory", "AccessoryId# AccessoryName FuncInternalId# FuncTableIndex# RowCode# RowId#");
            foreach (var a in D.Accessories.Where(a => punches.Any(x => x.Id == a.Punch)))
                t.Rows.Add(a.Id, a.Name, a.Punch, -1, 1, 1);
            var acc = Query.Filter(t, Store.Str(p[2])).ToList();
            var rows = punches.Select(x => Row("hrmPunchTime", "ClockDate ClockTime Latitude Longitude InternalId Addr Accessorys",
                x.Date, x.Time, x.Lat, x.Lon, x.Id, x.Addr, acc.Count(r => (long)r["FuncInternalId"] == x.Id))).ToList();
            if (Can("hrmPunchTime", "A_Browse"))
                rows.AddRange(acc.Select(r => Row("AccessoryDetail", "AccessoryId AccessoryName FuncInternalId",
                    r["AccessoryId"], r["AccessoryName"], r["FuncInternalId"])));
            return DataSet(rows);
        }

        /// <summary>One hex chunk of an upload, written at its offset; false when refused.</summary>
        object UploadStream(object[] p)
        {
            Need(p, 5);
            string guid = Store.Str(p[0]), path = Store.Str(p[1]), name = Store.Str(p[2]), hex = Store.Str(p[3]);
            int offset = Int(p[4]);
            if (!Can("hrmPunchTime", "A_AddNew") || guid == "" || name == "" || hex.Length % 2 != 0) return false;
            if (!st.Uploads.TryGetValue(guid, out var up))
                st.Uploads[guid] = up = new Upload { Account = U.Account, Path = path, Name = name };
            if (up.Account != U.Account || up.Path != path || up.Name != name) return false;
            if (offset < 0 || offset > up.Bytes.Length || offset + hex.Length / 2 > 10 << 20) return false;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                if (!byte.TryParse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i])) return false;
            up.Bytes.Position = offset;
            up.Bytes.Write(bytes, 0, bytes.Length);
            return true;
        }

        /// <summary>Attaches a finished upload to one of the caller's punches.</summary>
        object UploadFile(object[] p)
        {
            Need(p, 9);
            string guid = Store.Str(p[0]), name = Store.Str(p[3]), table = Store.Str(p[4]);
            if (!st.Uploads.TryGetValue(guid, out var up) || up.Account != U.Account || up.Name != name)
                throw new ServiceException("找不到上傳的檔案 " + name);
            if (table != "hrmPunchTime") throw new ServiceException(NoModel(table));
            if (!Can("hrmPunchTime", "A_AddNew")) throw new ServiceException("無新增附件的權限");
            long id;
            try { id = Convert.ToInt64(p[5], CultureInfo.InvariantCulture); } catch (Exception) { id = 0; }
            var punch = st.PunchesOf(U).FirstOrDefault(x => x.Id == id);
            if (punch == null) throw new ServiceException("找不到打卡資料 " + Store.Str(p[5]));
            D.Accessories.Add(new Accessory
            {
                Id = D.Accessories.Count == 0 ? 5001 : D.Accessories.Max(a => a.Id) + 1,
                Punch = punch.Id, Name = name, Type = Store.Str(p[8]), Bytes = up.Bytes.ToArray()
            });
            st.Uploads.Remove(guid);
            return true;
        }

        /// <summary>Puts one of the caller's attachments at /Upload/path/AccessoryId/name, the path
        /// being the one the caller sends.</summary>
        object DownLoadAccessory(object[] p)
        {
            Need(p, 3);
            string path = Store.Str(p[0]).Trim('/'), id = Store.Str(p[1]), name = Store.Str(p[2]);
            var a = D.Accessories.FirstOrDefault(x => x.Id.ToString(CultureInfo.InvariantCulture) == id && x.Name == name);
            if (a == null || !Can("hrmPunchTime", "A_Browse") || !st.PunchesOf(U).Any(x => x.Id == a.Punch))
                throw new ServiceException("找不到附件 " + id + "/" + name);
            st.PutFile(path + "/" + id + "/" + name, a.Bytes);
            return true;
        }

        object SaveLog(object[] p)
        {
            Need(p, 2);
            Console.WriteLine("[{0:yyyy-MM-dd HH:mm:ss}] log {1} {2}: {3}", st.Now, U.Account, Store.Str(p[0]), Store.Str(p[1]));
            return true;
        }

        // ---- hrmPunchTime ----

        object GetClassInfo(object[] p) =>
            DataSet(new[] { Row("PsnInfo", "DeptName PersonId PersonName ClassDate WorkAttr ClassTypeName",
                U.Dept, U.PersonId, U.Name, st.Today, U.WorkAttr, ClassText) });

        int ClockInType => U.ClockInType ?? D.ClockInType;
        int WifiRule => U.WifiRule ?? D.WifiRule;

        object GetPlace(object[] p) => new object[] { ClockInType, DataSet(D.Places.Select(x =>
            Row("GetPlace", "AddrName Longitude Latitude Range", x.Name, x.Lon, x.Lat, x.Range.ToString(CultureInfo.InvariantCulture)))) };

        object GetWifiMac(object[] p) => new object[] { WifiRule, DataSet(D.Wifi.Select(x => Row("GetWIFIMAC", "AddrName MacAddr", x.Name, x.Mac))) };

        // ---- hrmPunchOnLine ----

        object PunchWifi(object[] p)
        {
            Need(p, 4);
            string mac = Store.Str(p[0]);
            switch (WifiRule)
            {
                case 1: break;
                case 3:
                    if (!D.Wifi.Any(w => string.Equals(w.Mac, mac, StringComparison.OrdinalIgnoreCase)))
                        return new object[] { "此WiFi (" + mac + ") 不在允許打卡的清單內" };
                    break;
                case 0: return new object[] { "未開放WiFi打卡" };
                default: return new object[] { "WiFi打卡設定錯誤，請洽系統管理員" };
            }
            return Punch(Int(p[3]), Store.Str(p[1]), "", "");
        }

        object PunchApp(object[] p)
        {
            Need(p, 4);
            string lat = Store.Str(p[1]), lon = Store.Str(p[2]);
            int type = ClockInType;
            if (type == 2) return new object[] { "此帳號限WiFi打卡" };
            if (type == 4) return new object[] { "此帳號限Beacon打卡" };
            if (type != 0)
            {
                if (!double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out double la) ||
                    !double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out double lo))
                    return new object[] { "無法取得定位，請開啟定位後再打卡" };
                var near = D.Places.Select(x => new { x, d = Distance(la, lo, x) }).OrderBy(x => x.d).FirstOrDefault();
                if (near == null || near.d > near.x.Range)
                    return new object[] { near == null ? "未設定打卡地點" : string.Format(CultureInfo.InvariantCulture,
                        "目前位置不在打卡範圍內（距離{0} {1:0} 公尺，範圍 {2:0} 公尺）", near.x.Name != "" ? near.x.Name : "打卡地點", near.d, near.x.Range) };
            }
            return Punch(Int(p[3]), Store.Str(p[0]), lat, lon);
        }

        /// <summary>Metres between a position and a place, on a sphere of radius 6371 km.</summary>
        static double Distance(double lat, double lon, Place pl)
        {
            double la2 = double.Parse(pl.Lat, CultureInfo.InvariantCulture), lo2 = double.Parse(pl.Lon, CultureInfo.InvariantCulture);
            double r = Math.PI / 180, dLa = (la2 - lat) * r, dLo = (lo2 - lon) * r;
            double h = Math.Sin(dLa / 2) * Math.Sin(dLa / 2) + Math.Cos(lat * r) * Math.Cos(la2 * r) * Math.Sin(dLo / 2) * Math.Sin(dLo / 2);
            return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        /// <summary>Records a punch now ({InternalId, yyyyMMdd, HHmmss}), or holds an off-duty
        /// punch before the class ends ({message, TbD1, TbD2, hold key}), or refuses ({message}).</summary>
        object Punch(int duty, string addr, string lat, string lon)
        {
            if (!Can("hrmPunchOnLine", "Use") || !Can("hrmPunchOnLine", "AddNew")) return new object[] { "無打卡權限，請洽系統管理員" };
            if (duty != 0 && duty != 1) return new object[] { "打卡類別錯誤: " + duty };
            string date = st.Today, time = st.Now.ToString("HHmmss");
            if (duty == 1 && string.CompareOrdinal(time, U.End) < 0)
            {
                string key = Guid.NewGuid().ToString("N");
                st.HeldPunches[key] = new Held { Account = U.Account, Date = date, Time = time, Duty = duty, Addr = addr, Lat = lat, Lon = lon };
                string tb1 = DataSet(new[] { "WorkAtt", ClassText, "ClockDate", date, "ClockTime", time, "Duty", "1", "HoldId", key }
                    .Select((v, i) => new { v, i }).GroupBy(x => x.i / 2).Select(g => Row("Table1", "sKey sValue", g.First().v, g.Last().v)));
                string tb2 = DataSet(D.Reasons.Select(r => Row("Table1", "sKey sValue", r.Key, r.Name)));
                return new object[] { "未到下班時間 " + Hm(U.End) + "，請選擇原因", tb1, tb2, key };
            }
            var rec = st.Record(U, date, time, duty, addr, lat, lon, "");
            return new object[] { rec.Id, rec.Date, rec.Time };
        }

        /// <summary>Records the held punch the TbD1 XML names, with the chosen reason.</summary>
        object PunchRec(object[] p)
        {
            Need(p, 5);
            string key = null;
            try
            {
                key = XDocument.Parse(Store.Str(p[1])).Descendants("Table1")
                    .Where(e => (string)e.Element("sKey") == "HoldId").Select(e => (string)e.Element("sValue")).FirstOrDefault();
            }
            catch (Exception) { }
            if (key == null || !st.HeldPunches.TryGetValue(key, out var h) || h.Account != U.Account)
                return new object[] { "找不到待補登的打卡資料" };
            string reason = Store.Str(p[2]);
            if (!D.Reasons.Any(r => r.Key == reason)) return new object[] { "原因代碼錯誤: " + reason };
            st.HeldPunches.Remove(key);
            var rec = st.Record(U, h.Date, h.Time, h.Duty, h.Addr, h.Lat, h.Lon, reason);
            return new object[] { rec.Id, rec.Date, rec.Time };
        }

        // ---- X_hrmAddrChangeBill ----

        /// <summary>Why the caller may not use the address bills for this person, or null.</summary>
        string AddrRefusal(object[] p, int n)
        {
            Need(p, n);
            if (!D.ChangeAddr || !Can("X_hrmAddrSet", "Use")) return "無常用地址變更權限";
            if (n > 1 && (Store.Str(p[0]) != D.OrgId || Store.Str(p[1]) != U.PersonId)) return "只能查詢或變更本人的常用地址";
            return null;
        }

        static string AddrJson(string name, IEnumerable<AddrRow> rows) => JsonConvert.SerializeObject(new
        {
            name,
            rows = rows.Select((r, i) => new { RowNo = r.RowNo ?? (i + 1).ToString(), r.AddrName, r.Addr, r.IsMainAddr, BillNo = r.BillNo ?? "" })
        });

        object AddrQuery(object[] p)
        {
            string no = AddrRefusal(p, 2);
            if (no != null) return new object[] { "1", no, null, null };
            if (U.Addresses.Count == 0 && U.Bill == null)
                return new object[] { "1", s.Chs ? "未建立常用地址设定" : "未建立常用地址設定", null, null };
            return new object[] { "0", "", U.Addresses.Count > 0 ? AddrJson("X_hrmAddrSet", U.Addresses) : null,
                U.Bill != null ? AddrJson("X_hrmAddrChangeBillSub", U.Bill.Rows) : null };
        }

        object AddrAdd(object[] p)
        {
            string no = AddrRefusal(p, 3);
            if (no != null) return new object[] { "1", no };
            if (U.Bill != null) return new object[] { "1", "已有待審核的地址變更單 " + U.Bill.BillNo + "，請先取消" };
            List<AddrRow> rows;
            try
            {
                rows = ((JArray)JObject.Parse(Store.Str(p[2]))["rows"]).Select(r => new AddrRow
                {
                    AddrName = (string)r["AddrName"], Addr = (string)r["Addr"], IsMainAddr = (bool?)r["IsMainAddr"] ?? false
                }).ToList();
            }
            catch (Exception) { return new object[] { "1", "地址資料格式錯誤" }; }
            var errors = new List<string>();
            if (rows.Count == 0) errors.Add("無資料不允許變更");
            if (rows.Count > D.MaxAddress) errors.Add(string.Format("常用地址上限數量為{0}", D.MaxAddress));
            if (rows.Count(r => r.IsMainAddr) > 1) errors.Add("主要地址只允許一筆");
            for (int i = 0; i < rows.Count; i++)
                if (string.IsNullOrWhiteSpace(rows[i].AddrName) || string.IsNullOrWhiteSpace(rows[i].Addr))
                    errors.Add(string.Format("地址{0}: 地址名稱及地址都須填寫", i + 1));
            if (errors.Count > 0) return new object[] { "1", string.Join("；", errors) };
            string billNo = "AC" + st.Today + (++billSeq).ToString("000");
            for (int i = 0; i < rows.Count; i++) { rows[i].RowNo = (i + 1).ToString(); rows[i].BillNo = billNo; }
            U.Bill = new Bill { BillNo = billNo, Rows = rows };
            return new object[] { "0", "地址變更單 " + billNo + " 已送出，待審核" };
        }

        object AddrDelete(object[] p)
        {
            string no = AddrRefusal(p, 1);
            if (no != null) return new object[] { "1", no };
            if (U.Bill == null || U.Bill.BillNo != Store.Str(p[0])) return new object[] { "1", "查無此地址變更單: " + Store.Str(p[0]) };
            U.Bill = null;
            return new object[] { "0", "" };
        }
    }
}
