/*
 * Declares fourteen operations for implementations to supply. Eight take a wbsLoginItem first.
 * Three are asynchronous: GetParaLogin yields a wbsLoginItem from a file name, WriteParaLogin
 * accepts one, and UploadFile2 completes with an int.
 */
using System.Threading.Tasks;

namespace ClockIn
{
    public interface FuncInterface
    {    
        object LoginFlag(wbsLoginItem owbsLoginItem);
        string GetXmlData(wbsLoginItem owbsLoginItem, string sFunc, object[] wParams, bool bUco, string sProgID);
        /// <summary>
        /// Same parameters as GetXmlData, but the result is typed object rather than string.
        /// </summary>
        object GetXmlData2(wbsLoginItem owbsLoginItem, string sFunc, object[] wParams, bool bUco, string sProgID);
        /// <summary>
        /// Callers may omit the last two arguments, which then default to an empty sort and a fetch
        /// count of zero.
        /// </summary>
        string GetQueryData(wbsLoginItem owbsLoginItem, string sFunc, string sWhere, string sSort = "", int iFetchCount = 0);
        Task<wbsLoginItem> GetParaLogin(string sFileName);
        Task WriteParaLogin(wbsLoginItem wPara);
        string GetCurrentCultureInfo();
        long GetFileSize(string sFilePath);
        Task<int> UploadFile2(wbsLoginItem owbsLoginItem, string sFilePath, string sGUID, string sUploadPath, string sFileName, int Offset);
        string DoAccessory(wbsLoginItem owbsLoginItem, string sGUID, string sUploadPath, string sFileName, long lInternalId, string sFileType);
        void SaveLog(wbsLoginItem owbsLoginItem, string sLog);
        object ChangePassword(wbsLoginItem owbsLoginItem, object[] wParams);
        string GetIPAddress();
        string GetSSID();
    }
}
