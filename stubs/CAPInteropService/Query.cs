// Stands in for the HR server's query engine behind GetQueryData: it builds the caller's rows of
// a function (hrmPunchTime, HrmChkAttRpt) and applies the caller's where and sort text, all fields
// ("*"). The where text is parsed here as the app writes it (column = 'literal' or whole number,
// joined by AND; the "A." alias names the table) and evaluated on the rows, its values kept as
// data: nothing is handed on as query text.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CAPInteropService
{
    public static class Query
    {
        public static DataTable Run(Store st, Session s, string func, string where, string sort, int fetchCount)
        {
            DataTable t;
            if (func == "hrmPunchTime") t = Punches(st, s.User);
            else if (func == "HrmChkAttRpt") t = Report(st, s.User);
            else throw new ServiceException(string.Format(s.Chs ? "无法获取'{0}'的数据源模型" : "無法獲取'{0}'的數據源模型", func));
            var power = st.Power(s.User, func);
            if (power == null || !power.Contains("Browse")) throw new ServiceException("無'" + func + "'的瀏覽權限");
            var rows = Filter(t, where).ToList();
            rows = Sort(t, rows, sort);
            if (fetchCount > 0) rows = rows.Take(fetchCount).ToList();
            var result = t.Clone();
            result.TableName = "Master";
            foreach (var r in rows) result.ImportRow(r);
            return result;
        }

        public static DataTable NewTable(string name, string columns)
        {
            var t = new DataTable(name);
            foreach (var c in columns.Split(' '))
                t.Columns.Add(c.TrimEnd('#'), c.EndsWith("#") ? typeof(long) : typeof(string));
            return t;
        }

        static DataTable Punches(Store st, User u)
        {
            var t = NewTable("hrmPunchTime", "InternalId# FOrgId CompanyId PersonId ClockDate ClockTime Duty# Addr Latitude Longitude ReasonId");
            foreach (var p in st.PunchesOf(u))
                t.Rows.Add(p.Id, st.D.OrgId, st.D.OrgId, u.PersonId, p.Date, p.Time, p.Duty, p.Addr, p.Lat, p.Lon, p.Reason);
            return t;
        }

        /// <summary>One row a day with punches: the first on-duty and the last off-duty time (-1
        /// when missing); ChkState 1 when one is missing, late or early, else 0.</summary>
        static DataTable Report(Store st, User u)
        {
            var t = NewTable("HrmChkAttRpt", "FOrgId CompanyId PersonId ChkDate ClassName OnDutyTime OffDutyTime ChkState");
            foreach (var day in st.PunchesOf(u).GroupBy(p => p.Date))
            {
                string on = day.Where(p => p.Duty == 0).Select(p => p.Time).OrderBy(x => x).FirstOrDefault() ?? "-1";
                string off = day.Where(p => p.Duty == 1).Select(p => p.Time).OrderBy(x => x).LastOrDefault() ?? "-1";
                bool bad = on == "-1" || off == "-1" || string.CompareOrdinal(on, u.Start) > 0 || string.CompareOrdinal(off, u.End) < 0;
                t.Rows.Add(st.D.OrgId, st.D.OrgId, u.PersonId, day.Key, u.ClassName, on, off, bad ? "1" : "0");
            }
            return t;
        }

        public static IEnumerable<DataRow> Filter(DataTable t, string where)
        {
            if (string.IsNullOrWhiteSpace(where)) return t.Rows.Cast<DataRow>();
            var p = new Parser(t, where);
            Func<DataRow, bool> test = p.And();
            if (!p.AtEnd) throw p.Error();
            return t.Rows.Cast<DataRow>().Where(test).ToList();
        }

        static List<DataRow> Sort(DataTable t, List<DataRow> rows, string sort)
        {
            if (string.IsNullOrWhiteSpace(sort)) return rows;
            IOrderedEnumerable<DataRow> sorted = null;
            foreach (var part in sort.Split(','))
            {
                var w = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 1 || w.Length > 2 || (w.Length == 2 && !Regex.IsMatch(w[1], "^(?i)(asc|desc)$")))
                    throw new ServiceException("排序語法錯誤: " + part.Trim());
                string col = Column(t, w[0]);
                bool desc = w.Length == 2 && w[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                var cmp = Comparer<object>.Create(Compare);
                sorted = sorted == null
                    ? (desc ? rows.OrderByDescending(r => r[col], cmp) : rows.OrderBy(r => r[col], cmp))
                    : (desc ? sorted.ThenByDescending(r => r[col], cmp) : sorted.ThenBy(r => r[col], cmp));
            }
            return sorted.ToList();
        }

        /// <summary>The table's column an identifier names, with or without the "A." alias.</summary>
        static string Column(DataTable t, string name)
        {
            string n = name.StartsWith("A.", StringComparison.OrdinalIgnoreCase) ? name.Substring(2) : name;
            if (!t.Columns.Contains(n) || n.Contains(".")) throw new ServiceException("無效的資料行名稱 '" + name + "'。");
            return t.Columns[n].ColumnName;
        }

        /// <summary>Numbers compare as numbers, other text ordinally; null sorts first.</summary>
        static int Compare(object a, object b)
        {
            bool na = a == null || a is DBNull, nb = b == null || b is DBNull;
            if (na || nb) return na == nb ? 0 : na ? -1 : 1;
            string x = Store.Str(a), y = Store.Str(b);
            if (decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out var dx) &&
                decimal.TryParse(y, NumberStyles.Number, CultureInfo.InvariantCulture, out var dy))
                return dx.CompareTo(dy);
            return string.CompareOrdinal(x, y);
        }

        static bool IsNull(object o) => o == null || o is DBNull;

        class Parser
        {
            readonly DataTable t;
            readonly string text;
            readonly List<string> toks = new List<string>();
            int i;

            public Parser(DataTable table, string where)
            {
                t = table;
                text = where;
                var m = Regex.Matches(where, @"\s*('(?:[^']|'')*'|[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?|-?\d+|=)");
                int end = 0;
                foreach (Match x in m)
                {
                    if (x.Index != end) break;
                    toks.Add(x.Groups[1].Value);
                    end = x.Index + x.Length;
                }
                if (where.Substring(end).Trim() != "") throw new ServiceException("條件語法錯誤，位置 " + end + ": " + where);
            }

            public bool AtEnd => i >= toks.Count;
            public ServiceException Error() => new ServiceException("條件語法錯誤" + (AtEnd ? "，條件不完整" : "，靠近 '" + toks[i] + "'") + ": " + text);
            string Peek => AtEnd ? "" : toks[i];
            bool Is(string w) => string.Equals(Peek, w, StringComparison.OrdinalIgnoreCase);
            bool Eat(string w) { if (!Is(w)) return false; i++; return true; }
            void Need(string w) { if (!Eat(w)) throw Error(); }

            public Func<DataRow, bool> And()
            {
                var a = Equal();
                while (Eat("and")) { var x = a; var y = Equal(); a = r => x(r) && y(r); }
                return a;
            }

            Func<DataRow, bool> Equal()
            {
                var left = Operand();
                Need("=");
                var right = Operand();
                return r => !IsNull(left(r)) && !IsNull(right(r)) && Compare(left(r), right(r)) == 0;
            }

            Func<DataRow, object> Operand()
            {
                if (AtEnd) throw Error();
                string tok = toks[i++];
                if (tok.StartsWith("'"))
                {
                    string v = tok.Substring(1, tok.Length - 2).Replace("''", "'");
                    return r => v;
                }
                if (char.IsDigit(tok[0]) || tok[0] == '-')
                {
                    decimal d = decimal.Parse(tok, CultureInfo.InvariantCulture);
                    return r => d;
                }
                if (!char.IsLetter(tok[0]) && tok[0] != '_') { i--; throw Error(); }
                string col = Column(t, tok);
                return r => r[col];
            }
        }
    }
}
