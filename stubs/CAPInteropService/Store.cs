// Stands in for the HR server's database: the company settings, the accounts with their persons,
// classes, permissions and addresses, the punches and their attachments, read from the data file
// at start and then changed in memory only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CAPInteropService
{
    public class Data
    {
        public string Database, ServerBuild, SystemVersion, VersionMessage, OrgId, OrgName, FilePath, FileType;
        public bool Formal, Latest, ChangeAddr;
        public int MaxAddress, ClockInType, WifiRule;
        public List<Place> Places = new List<Place>();
        public List<Wifi> Wifi = new List<Wifi>();
        public List<ReasonRow> Reasons = new List<ReasonRow>();
        public Dictionary<string, string> Power = new Dictionary<string, string>();
        public List<User> Accounts = new List<User>();
        public List<Punch> Punches = new List<Punch>();
        public List<Accessory> Accessories = new List<Accessory>();
    }

    public class Place { public string Name, Lat, Lon; public double Range; }
    public class Wifi { public string Name, Ssid, Mac; }
    public class ReasonRow { public string Key, Name; }

    public class User
    {
        public string Account, Password, MustChange, PersonId, Name, Dept, WorkAttr, ClassName, Start, End, Photo;
        public int? ClockInType, WifiRule;
        public Dictionary<string, string> Power = new Dictionary<string, string>();
        public List<AddrRow> Addresses = new List<AddrRow>();
        public Bill Bill;
    }

    public class AddrRow { public string RowNo, AddrName, Addr, BillNo; public bool IsMainAddr; }
    public class Bill { public string BillNo; public List<AddrRow> Rows; }

    public class Punch
    {
        public long Id;
        public string Account, Date, Time, Addr = "", Lat = "", Lon = "", Reason = "";
        public int DaysAgo, Duty;
    }

    public class Accessory
    {
        public long Id, Punch;
        public string Name, File, Type;
        [JsonIgnore] public byte[] Bytes;
    }

    /// <summary>The signed-in caller of one request.</summary>
    public class Session { public User User; public string Lang; public bool Chs => Lang == "zh-CHS"; }

    /// <summary>A punch waiting for its reason (DoAutoPunchRec_APP).</summary>
    public class Held { public string Account, Date, Time, Addr, Lat, Lon; public int Duty; }

    public class Upload { public string Account, Path, Name; public MemoryStream Bytes = new MemoryStream(); }

    public class Store
    {
        public Data D;
        readonly DateTime? fixedNow;
        public readonly Dictionary<string, Held> HeldPunches = new Dictionary<string, Held>();
        public readonly Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
        /// <summary>What GET /Upload/ serves, by the path under /Upload/.</summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public DateTime Now => fixedNow ?? DateTime.Now;
        public string Today => Now.ToString("yyyyMMdd");

        Store(DateTime? now) { fixedNow = now; }

        public static Store Load(string path, DateTime? now)
        {
            var s = new Store(now);
            s.D = JsonConvert.DeserializeObject<Data>(File.ReadAllText(path));
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (var p in s.D.Punches.Where(p => p.Date == null))
                p.Date = s.Now.Date.AddDays(-p.DaysAgo).ToString("yyyyMMdd");
            foreach (var a in s.D.Accessories)
                a.Bytes = File.ReadAllBytes(Path.Combine(dir, a.File));
            foreach (var u in s.D.Accounts.Where(u => !string.IsNullOrEmpty(u.Photo)))
                s.files["comGroupPerson/" + u.Photo] = File.ReadAllBytes(Path.Combine(dir, u.Photo));
            return s;
        }

        public byte[] GetFile(string key) => files.TryGetValue(key, out var b) ? b : null;
        public void PutFile(string key, byte[] bytes) => files[key] = bytes;

        User Find(string account) =>
            D.Accounts.FirstOrDefault(u => string.Equals(u.Account, account, StringComparison.OrdinalIgnoreCase));

        static string NoDatabase(string db) => "無法開啟登入所要求的資料庫 \"" + db + "\"。登入失敗。";

        /// <summary>"" when the account may sign in, else why not.</summary>
        public string Validate(string db, string account, string password)
        {
            if (!string.Equals(db, D.Database, StringComparison.OrdinalIgnoreCase)) return NoDatabase(db);
            var u = Find(account);
            if (u == null || password == "" || u.Password != password) return "帳號或密碼錯誤，請重新輸入";
            if (u.MustChange == "PasswordRemindChangeException") return "PasswordRemindChangeException: 密碼已逾期，請變更密碼";
            if (u.MustChange == "InitialPasswordException") return "InitialPasswordException: 首次登入，請變更初始密碼";
            return "";
        }

        /// <summary>The caller of a data call; any refusal is a fault.</summary>
        public Session Session(string db, string lang, string account, string password)
        {
            string msg = Validate(db, account, password);
            if (msg != "") throw new ServiceException(msg);
            return new Session { User = Find(account), Lang = lang };
        }

        /// <summary>"" when changed, else why not.</summary>
        public string ChangePassword(string db, string account, string oldPw, string newPw)
        {
            if (!string.Equals(db, D.Database, StringComparison.OrdinalIgnoreCase)) return NoDatabase(db);
            var u = Find(account);
            if (u == null || oldPw == "" || u.Password != oldPw) return "舊密碼錯誤，密碼未變更";
            if (newPw.Trim() == "") return "新密碼不可空白";
            if (newPw == oldPw) return "新密碼不可與舊密碼相同";
            u.Password = newPw;
            u.MustChange = null;
            return "";
        }

        /// <summary>The caller's permission flags for a program, or null for an unknown program.</summary>
        public HashSet<string> Power(User u, string progId)
        {
            string flags = null;
            if (!u.Power.TryGetValue(progId, out flags) && !D.Power.TryGetValue(progId, out flags)) return null;
            return new HashSet<string>(flags.Split(',').Select(f => f.Trim()).Where(f => f != ""));
        }

        public IEnumerable<Punch> PunchesOf(User u) =>
            D.Punches.Where(p => string.Equals(p.Account, u.Account, StringComparison.OrdinalIgnoreCase));

        public Punch Record(User u, string date, string time, int duty, string addr, string lat, string lon, string reason)
        {
            var p = new Punch
            {
                Id = D.Punches.Count == 0 ? 1001 : D.Punches.Max(x => x.Id) + 1,
                Account = u.Account, Date = date, Time = time, Duty = duty,
                Addr = addr ?? "", Lat = lat ?? "", Lon = lon ?? "", Reason = reason ?? ""
            };
            D.Punches.Add(p);
            return p;
        }

        public static string Str(object o) => Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
    }
}
