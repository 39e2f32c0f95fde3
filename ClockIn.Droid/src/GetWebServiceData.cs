/*
 * Each service method builds a new CAPInteropService proxy at the login item's Url plus the fixed
 * asmx path, sends the account's UTF-8 password bytes and a language code taken from the UI
 * culture, and disposes the proxy in finally. Exceptions caught around a service call become
 * return values (false flags, -1, or a string starting with " Error! "), and most are also
 * reported through SaveLog, which makes a further service call and swallows its own errors.
 * GetParaLogin and WriteParaLogin keep login settings as XML and share the static storeLocation
 * and xPara fields, so GetParaLogin must run first. UploadFile2 sends a file one chunk per call
 * under a GUID, and DoAccessory sends a later procedure call with the same GUID, upload path and
 * file name.
 */
using ClockIn.Droid.CAP;

using System;
using System.Data;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

[assembly: Xamarin.Forms.Dependency(typeof(ClockIn.Droid.GetWebServiceData))]

namespace ClockIn.Droid
{
    public class GetWebServiceData : FuncInterface
    {
        /// <summary>
        /// Path of the settings file, set only by GetParaLogin; being static, it is shared by every
        /// instance, and WriteParaLogin writes to whatever path the last GetParaLogin computed.
        /// </summary>
        private static string storeLocation;
        /// <summary>
        /// Last settings object built by GetParaLogin, either read from the file or a fresh item
        /// with PassKeep set; shared statically across instances.
        /// </summary>
        private static wbsLoginItem xPara;

        /// <summary>
        /// Returns object[3]: [0] whether ValidateUser accepted the account, [1] whether the
        /// service call finished without throwing, [2] the service message or, on an exception, its
        /// full text. A rejected login gives false, true and the message; an unreachable server
        /// gives false, false and the exception text.
        /// </summary>
        public object LoginFlag(wbsLoginItem oLogin)
        {
            bool bOK;
            bool bConn;
            string sMsg;
            object[] oRtn = new object[3] { false, false, "" };
            CAPInteropService oCAP = new CAPInteropService();
            try
            {
                oCAP.Url = oLogin.Url + "/WebService/CAPInteropService.asmx";
                // A null or empty password is sent as a zero-length byte array instead of reaching
                // GetBytes, which throws on a null string.
                byte[] password = Encoding.UTF8.GetBytes(string.Empty);
                if (oLogin.Password != "" && oLogin.Password != null)
                {
                    password = Encoding.UTF8.GetBytes(oLogin.Password);
                }
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                // Only zh-TW and zh-CN are told apart; every other UI culture, such as en-US, is
                // sent as zh-CHT. The code is written into the caller's oLogin.Lang, so the item
                // leaves this call changed.
                switch (culture)
                {
                    case "zh-TW":
                        oLogin.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        oLogin.Lang = "zh-CHS";
                        break;
                    default:
                        oLogin.Lang = "zh-CHT";
                        break;
                }
                bOK = oCAP.ValidateUser(oLogin.DBName, oLogin.Lang, oLogin.Account, password, out sMsg);
                oRtn[0] = bOK;
                bConn = true;
                oRtn[1] = bConn;
                // An empty or null message leaves the initial empty string in slot [2].
                if (sMsg != "" && sMsg != null)
                {
                    oRtn[2] = sMsg;
                }
            }
            catch (Exception ex)
            {
                oRtn[0] = false;
                oRtn[1] = false;
                oRtn[2] = ex.ToString();
                // 寫入Log檔
                SaveLog(oLogin, "LoginFlag_" + oLogin.Account + " : " + ex.Message);
            }
            finally
            {
                oCAP.Dispose();
            }
            return oRtn;
        }

        /// <summary>
        /// Runs procedure sFunc of program sProgID with wParams and returns the result as a string;
        /// on an exception the string starts with " Error! ", so callers must check that prefix to
        /// tell failure from data. The last ExecuteProc argument is 0 here and 5 in GetXmlData2.
        /// </summary>
        public string GetXmlData(wbsLoginItem owbsLoginItem, string sFunc, object[] wParams, bool bUco, string sProgID)
        {
            string sRtn = string.Empty;
            CAPInteropService oCAP = new CAPInteropService();
            try
            {
                oCAP.Url = owbsLoginItem.Url + "/WebService/CAPInteropService.asmx";
                // There is no empty-password guard here as in LoginFlag: a null Password makes
                // GetBytes throw, and the catch turns that into the error string.
                byte[] password = Encoding.UTF8.GetBytes(owbsLoginItem.Password);
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                // Same culture-to-language mapping as LoginFlag, again stored on the caller's
                // item.
                switch (culture)
                {
                    case "zh-TW":
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        owbsLoginItem.Lang = "zh-CHS";
                        break;
                    default:
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                }
                // Convert.ToString turns a null procedure result into an empty string.
                sRtn = Convert.ToString(oCAP.ExecuteProc(owbsLoginItem.DBName, owbsLoginItem.Lang, owbsLoginItem.Account, password, sProgID, sFunc, wParams, bUco, 0));
            }
            catch (Exception ex)
            {
                sRtn = " Error! " + ex.Message;
                // 寫入Log檔
                SaveLog(owbsLoginItem, "GetXmlData_" + sFunc + "_" + owbsLoginItem.Account + " : " + ex.Message);
            }
            finally
            {
                oCAP.Dispose();
            }
            return sRtn;
        }

        /// <summary>
        /// Same call as GetXmlData but returns ExecuteProc's result object unconverted, with 5 as
        /// the last argument; on failure it returns a string starting with " Error! ", so callers
        /// get either the service's object or that string.
        /// </summary>
        public object GetXmlData2(wbsLoginItem owbsLoginItem, string sFunc, object[] wParams, bool bUco, string sProgID)
        {
            object sRtn;
            CAPInteropService oCAP = new CAPInteropService();
            try
            {
                oCAP.Url = owbsLoginItem.Url + "/WebService/CAPInteropService.asmx";
                byte[] password = Encoding.UTF8.GetBytes(owbsLoginItem.Password);
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                switch (culture)
                {
                    case "zh-TW":
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        owbsLoginItem.Lang = "zh-CHS";
                        break;
                    default:
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                }
                sRtn = oCAP.ExecuteProc(
                    owbsLoginItem.DBName,
                    owbsLoginItem.Lang,
                    owbsLoginItem.Account,
                    password,
                    sProgID,
                    sFunc,
                    wParams,
                    bUco,
                    5
                );
            }
            catch (Exception ex)
            {
                sRtn = " Error! " + ex.Message;
                // 寫入Log檔
                SaveLog(owbsLoginItem, "GetXmlData2_" + sFunc + "_" + owbsLoginItem.Account + " : " + ex.Message);
            }
            finally
            {
                oCAP.Dispose();
            }
            return sRtn;
        }


        /// <summary>
        /// Queries sFunc with all columns ("*"), the given filter, sort and iFetchCount (default
        /// 0), then returns the DataTable serialized by WriteXml as one XML string. The language
        /// code is passed twice, as the language and as a later argument.
        /// </summary>
        public string GetQueryData(wbsLoginItem owbsLoginItem, string sFunc, string sWhere, string sSort = "", int iFetchCount = 0)
        {
            string sRtn = string.Empty;
            CAPInteropService oCAP = new CAPInteropService();
            try
            {
                oCAP.Url = owbsLoginItem.Url + "/WebService/CAPInteropService.asmx";
                byte[] password = Encoding.UTF8.GetBytes(owbsLoginItem.Password);
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                switch (culture)
                {
                    case "zh-TW":
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        owbsLoginItem.Lang = "zh-CHS";
                        break;
                    default:
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                }
                string errMsg = "";
                // A null table makes dt.WriteXml throw, which the catch turns into the " Error! "
                // string.
                DataTable dt = oCAP.GetQueryData(owbsLoginItem.DBName, owbsLoginItem.Lang, owbsLoginItem.Account, password, owbsLoginItem.Lang, sFunc, 0, "*", sWhere, sSort, iFetchCount, true, out errMsg);
                StringWriter sw = new StringWriter();
                dt.WriteXml(sw);
                sRtn = sw.ToString();
            }
            catch (Exception ex)
            {
                sRtn = " Error! " + ex.Message;
                // 寫入Log檔
                SaveLog(owbsLoginItem, "GetQueryData_" + owbsLoginItem.Account + " : " + ex.Message);
            }
            finally
            {
                oCAP.Dispose();
            }
            return sRtn;
        }


        /// <summary>
        /// Computes the settings path, stores it and the result in the static fields, and returns
        /// the deserialized item, or a new one with PassKeep true when no file exists yet. All work
        /// is synchronous; the returned Task is already complete.
        /// </summary>
        public async Task<wbsLoginItem> GetParaLogin(string sFileName)
        {
            storeLocation = DatabaseFilePath(sFileName);
            xPara = new wbsLoginItem();
            if (File.Exists(storeLocation))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(wbsLoginItem));
                // Nothing here catches errors, so a file whose XML does not match wbsLoginItem
                // makes Deserialize throw out of this method.
                using (FileStream fs = new FileStream(storeLocation, FileMode.Open))
                {
                    xPara = (wbsLoginItem)serializer.Deserialize(fs);
                }
            }
            else
            {
                xPara.PassKeep = true;
            }
            return await Task.FromResult<wbsLoginItem>(xPara);
        }

        /// <summary>
        /// Serializes wPara as XML to storeLocation, creating or overwriting the file; it needs an
        /// earlier GetParaLogin because storeLocation is only set there. Runs synchronously despite
        /// the async signature.
        /// </summary>
        public async Task WriteParaLogin(wbsLoginItem wPara)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(wbsLoginItem));
            using (StreamWriter wr = new StreamWriter(storeLocation))
            {
                serializer.Serialize(wr, wPara);
            }
        }

        public string DatabaseFilePath(string sFileName)
        {
            // Joins the file name to the Personal special folder; no existence check is made.
            string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), sFileName);
            return path;
        }

        //取得目前culture語系
        public string GetCurrentCultureInfo()
        {
            string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            return culture;
        }

        /// <summary>
        /// Hex-encodes each byte as two uppercase digits, so {0x0A, 0xFF} becomes "0AFF" and the
        /// text is twice the byte count; null gives an empty string.
        /// </summary>
        public string bytesToString(byte[] bt)
        {
            string strT = string.Empty;
            if (bt != null)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < bt.Length; i++)
                {
                    sb.Append(bt[i].ToString("X2"));
                }
                strT = sb.ToString();
            }
            return strT;
        }


        /// <summary>
        /// Sends one chunk of up to 64 KB from Offset to the EipAppInfo UploadStream procedure as
        /// hex text and returns the next offset, or -1 if the service answers false or anything
        /// throws. For a 100,000-byte file, a call at 0 reads 65,536 bytes and returns 65536; the
        /// next call at 65536 reads 34,464 and returns 100000.
        /// </summary>
        public async Task<int> UploadFile2(wbsLoginItem owbsLoginItem, string sFilePath, string sGUID, string sUploadPath, string sFileName, int Offset)
        {
            // The stream is opened before the try, so a missing file throws to the caller instead
            // of returning -1; FileShare.Read lets other readers keep the file open.
            FileStream fs = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            int iRtn = 0;
            bool blRtn;
            CAPInteropService oCAP = new CAPInteropService();
            try
            {
                fs.Position = Offset;
                int iChunkSize = 1024 * 64;
                byte[] buffer = new byte[iChunkSize];
                oCAP.Url = owbsLoginItem.Url + "/WebService/CAPInteropService.asmx";
                byte[] password = Encoding.UTF8.GetBytes(owbsLoginItem.Password);
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                switch (culture)
                {
                    case "zh-TW":
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        owbsLoginItem.Lang = "zh-CHS";
                        break;
                    default:
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                }
                int iReadCount = fs.Read(buffer, 0, iChunkSize);
                // A short read near the end of the file shrinks the buffer to just the bytes read,
                // so the unfilled zero bytes are not sent. At end of file the count is 0 and an
                // empty string is sent.
                if (iReadCount != buffer.Length)
                {
                    iChunkSize = iReadCount;
                    byte[] SendBuffer = new byte[iReadCount];
                    Array.Copy(buffer, SendBuffer, iReadCount);
                    buffer = SendBuffer;
                }
                object[] o = new object[] { sGUID, sUploadPath, sFileName, bytesToString(buffer), Offset };
                blRtn = Convert.ToBoolean(oCAP.ExecuteProc(owbsLoginItem.DBName, owbsLoginItem.Lang, owbsLoginItem.Account, password, "EipAppInfo", "UploadStream", o, true, 0));
                // Success advances the offset by the bytes actually read, so a call at end of file
                // returns the same Offset.
                if (blRtn)
                    iRtn = Offset + iReadCount;
                else
                    iRtn = -1;
            }
            catch (Exception ex)
            {
                iRtn = -1;
                // 寫入Log檔
                SaveLog(owbsLoginItem, "UploadFile2_" + owbsLoginItem.Account + " : " + ex.Message);
            }
            finally
            {
                // The file and proxy are released even when the read or service call failed.
                fs.Close();
                fs.Dispose();
                oCAP.Dispose();
            }
            return iRtn;
        }

        /// <summary>
        /// Calls the EipAppInfo UploadFile procedure with the GUID, upload path and name,
        /// lInternalId and sFileType in a fixed 10-item array. It returns "OK" whatever the
        /// procedure answers, since that result is not read; only an exception gives the " Error! "
        /// string.
        /// </summary>
        public string DoAccessory(wbsLoginItem owbsLoginItem, string sGUID, string sUploadPath, string sFileName, long lInternalId, string sFileType)
        {
            string sRtn = string.Empty;
            CAPInteropService oCAP = new CAPInteropService();
            try
            {
                oCAP.Url = owbsLoginItem.Url + "/WebService/CAPInteropService.asmx";
                byte[] password = Encoding.UTF8.GetBytes(owbsLoginItem.Password);
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                switch (culture)
                {
                    case "zh-TW":
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        owbsLoginItem.Lang = "zh-CHS";
                        break;
                    default:
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                }
                object[] o = new object[] { sGUID, 0, sUploadPath, sFileName, "hrmPunchTime", lInternalId, -1, -1, sFileType, "" };
                oCAP.ExecuteProc(owbsLoginItem.DBName, owbsLoginItem.Lang, owbsLoginItem.Account, password, "EipAppInfo", "UploadFile", o, true, 0);
                sRtn = "OK";
            }
            catch (Exception ex)
            {
                sRtn = " Error! " + ex.Message;
                // 寫入Log檔
                SaveLog(owbsLoginItem, "DoAccessory_" + owbsLoginItem.Account + " : " + ex.Message);
            }
            finally
            {
                oCAP.Dispose();
            }
            return sRtn;
        }

        /// <summary>
        /// Returns object[2]: [0] the int from the service's ChangePassword (0 on an exception) and
        /// [1] the first line of its message or the exception text. wParams[0] is the old and
        /// wParams[1] the new password; empty or null values become zero-length byte arrays.
        /// </summary>
        public object ChangePassword(wbsLoginItem oLogin, object[] wParams)
        {
            object[] oRtn = new object[] { 0, "" };
            CAPInteropService oCAP = new CAPInteropService();
            oCAP.Url = oLogin.Url + "/WebService/CAPInteropService.asmx";
            Byte[] password = Encoding.UTF8.GetBytes(string.Empty);
            if (oLogin.Password != "" && oLogin.Password != null)
            {
                password = Encoding.UTF8.GetBytes(oLogin.Password);
            }
            try
            {
                string oldPassword = Convert.ToString(wParams[0]);
                string newPassword = Convert.ToString(wParams[1]);
                Byte[] oldP = Encoding.UTF8.GetBytes(string.Empty);
                if (oldPassword != "" && oldPassword != null)
                {
                    oldP = Encoding.UTF8.GetBytes(oldPassword);
                }
                Byte[] newP = Encoding.UTF8.GetBytes(string.Empty);
                if (newPassword != "" && newPassword != null)
                {
                    newP = Encoding.UTF8.GetBytes(newPassword);
                }
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                switch (culture)
                {
                    case "zh-TW":
                        oLogin.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        oLogin.Lang = "zh-CHS";
                        break;
                    default:
                        oLogin.Lang = "zh-CHT";
                        break;
                }
                int ret = oCAP.ChangePassword(oLogin.DBName, oLogin.Lang, oLogin.Account, oldP, newP, 0, out string sMsg);
                oRtn[0] = ret;
                if (sMsg != "" && sMsg != null)
                {
                    // Splits on each newline character and keeps the text before the first one, so
                    // "Failed\nDetail" returns "Failed".
                    string[] messageArray = sMsg.Split(Environment.NewLine.ToCharArray());
                    oRtn[1] = messageArray[0];
                }
            }
            catch (Exception ex)
            {
                oRtn[0] = 0;
                oRtn[1] = ex.ToString();
                // 寫入Log檔
                SaveLog(oLogin, "ChangePassword_" + oLogin.Account + " : " + ex.Message);
            }
            finally
            {
                oCAP.Dispose();
            }
            return oRtn;
        }

        /// <summary>
        /// Sends sLog tagged "ClockIn" to the EipAppInfo SaveLog procedure with the same account
        /// and URL as the failed call; any exception here is swallowed, so logging never fails a
        /// caller or leads to another SaveLog.
        /// </summary>
        public void SaveLog(wbsLoginItem owbsLoginItem, string sLog)
        {
            CAPInteropService oCAP = new CAPInteropService();
            try
            {
                oCAP.Url = owbsLoginItem.Url + "/WebService/CAPInteropService.asmx";
                byte[] password = Encoding.UTF8.GetBytes(owbsLoginItem.Password);
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                switch (culture)
                {
                    case "zh-TW":
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                    case "zh-CN":
                        owbsLoginItem.Lang = "zh-CHS";
                        break;
                    default:
                        owbsLoginItem.Lang = "zh-CHT";
                        break;
                }
                object[] o = new object[] { "ClockIn", sLog };
                oCAP.ExecuteProc(owbsLoginItem.DBName, owbsLoginItem.Lang, owbsLoginItem.Account, password, "EipAppInfo", "SaveLog", o, false, 0);
            }
            catch (Exception)
            {
            }
            finally
            {
                oCAP.Dispose();
            }
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the path does not exist.
        /// </summary>
        public long GetFileSize(string sFilePath)
        {
            return new FileInfo(sFilePath).Length;
        }

        // get local ip address
        public string GetIPAddress()
        {
            // Takes the first address the resolver lists for this device's host name; whether it
            // is IPv4 or IPv6 depends on that order.
            System.Net.IPAddress[] addrs = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            if ((addrs == null) || (addrs[0] == null))
            {
                return null;
            }
            return addrs[0].ToString();
        }

        /// <summary>
        /// Returns "ssid,bssid" for the connected access point, or the literal text "Null" when
        /// there is no WifiManager or the BSSID is empty or blank. It reads
        /// MainActivity.currentActivity, which OnCreate sets.
        /// </summary>
        public string GetSSID()
        {

            Android.Net.Wifi.WifiManager wifi = (Android.Net.Wifi.WifiManager)MainActivity.currentActivity.ApplicationContext.GetSystemService(Android.Content.Context.WifiService);
            if (wifi != null)
            {
                if (string.IsNullOrEmpty(wifi.ConnectionInfo.BSSID))
                {
                    return "Null";
                }
                    string macAddress = wifi.ConnectionInfo.BSSID; // MAC Address
                    string ssid = wifi.ConnectionInfo.SSID; // WIFI名稱
                if (macAddress.Trim().Length == 0)
                {
                    return "Null";
                }
                return string.Format("{0},{1}", ssid, macAddress);
            }
            return "Null";
        }
    }
}
