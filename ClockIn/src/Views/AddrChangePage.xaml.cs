/*
 * A Xamarin.Forms page lets the user edit a grouped list of saved addresses passed in by the
 * caller and submit them as a change request. Each group holds one address row at index 0, and
 * every handler reads and writes only that row. Before adding a row, the page checks a server-side
 * maximum fetched through the FuncInterface dependency service. Saving validates names, addresses
 * and the one-main-address rule, serializes the rows to JSON, posts them, and returns to the root
 * page on success.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Xml;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;

namespace ClockIn.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddrChangePage : ContentPage
    {
        /// <summary>
        /// The caller's collection is stored by reference, not copied, so adds and removes made
        /// here also change the caller's list.
        /// </summary>
        ObservableCollection<GroupAddrClassRow> groupAddrClassRow;
        wbsLoginItem oLogin = new wbsLoginItem();
        string OrgId = string.Empty;
        string PersonId = string.Empty;

        public AddrChangePage(wbsLoginItem owbsLoginItem, string tmpOrgId, string tmpPersonId, ObservableCollection<GroupAddrClassRow> tmpGroupAddrClassRow)
        {
            groupAddrClassRow = tmpGroupAddrClassRow;
            oLogin = owbsLoginItem;
            OrgId = tmpOrgId;
            PersonId = tmpPersonId;
            InitializeComponent();
            listView.ItemsSource = groupAddrClassRow;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
        }

        void listView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection at once keeps a tapped row from staying highlighted.
            listView.SelectedItem = null;
        }

        async void btnAddNewProd_Clicked(object sender, EventArgs e)
        {
            #region 限制上限數量int
            // GetMaxAddr returns 0 when the query fails or has no number, and then 0 >= 0 blocks
            // every add. With a maximum of 3 and three groups, the alert reports the limit of 3.
            int tmpMaxAddr = GetMaxAddr();

            if (groupAddrClassRow.Count >= tmpMaxAddr)
            {
                await DisplayAlert(string.Format("常用地址上限數量為{0}，不允許新增", tmpMaxAddr), null, "OK");
                return;
            }
            #endregion



            int newRowNo = 99;

            // The new number is one past the last group's RowNo, so a last RowNo of "4" gives "5".
            // If that RowNo fails to parse, TryParse sets 0 and the new row becomes "1". An empty
            // list also starts at 1.
            if (groupAddrClassRow.Count > 0)
            {
                int.TryParse(groupAddrClassRow[groupAddrClassRow.Count - 1].RowNo, out newRowNo);
                newRowNo = newRowNo + 1;
            }
            else
            {
                newRowNo = 1;
            }
            GroupAddrClassRow newGroup = new GroupAddrClassRow(newRowNo.ToString());
            AddrClassRow newAddr = new AddrClassRow { RowNo = newRowNo.ToString()};
            newGroup.Add(newAddr);

            groupAddrClassRow.Add(newGroup);
            listView.ItemsSource = groupAddrClassRow;
            // Scrolls to the first row of the new group so the blank entry is visible.
            listView.ScrollTo(groupAddrClassRow[groupAddrClassRow.Count - 1][0], ScrollToPosition.MakeVisible, true);

        }

        async void btnDelete_Clicked(object sender, EventArgs e)
        {
            GroupAddrClassRow data = (sender as Button).CommandParameter as GroupAddrClassRow;


            groupAddrClassRow.Remove(data);

            listView.ItemsSource = groupAddrClassRow;

            // Count - 1 > 0 means two or more groups remain; with one or none left, no scroll
            // happens.
            if (groupAddrClassRow.Count - 1 > 0)
            {
                listView.ScrollTo(groupAddrClassRow[groupAddrClassRow.Count - 1][0], ScrollToPosition.MakeVisible, true);
            }
        }

        async void chkIsMainAddr_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Only checking a box, not unchecking it, clears the flag on the other groups, matched
            // by RowNo, so at most one main address stays checked.
            if (e.Value == true && (sender as CheckBox)?.BindingContext is AddrClassRow tmpAddrClassRow)
            {
                if (tmpAddrClassRow.IsMainAddr == true)
                {
                    foreach (var item in groupAddrClassRow)
                    {
                        if (item[0].RowNo != tmpAddrClassRow.RowNo)
                        {
                            item[0].IsMainAddr = false;
                        }
                    }
                }
            }
        }

        async void btnSave_Clicked(object sender, EventArgs e)
        {

            ReturnAddrClass jsonData = new ReturnAddrClass();

            jsonData.name = "X_hrmAddrChangeBillSub";
            jsonData.rows = new List<ReturnAddrRow>();

            // Rows are sent renumbered from 1 in list order, apart from the displayed RowNo, so
            // groups "2" and "5" go out as "1" and "2".
            int RowNo_AddrChange = 1;
            int mainAddrCount = 0;
            string ValueErrorMsg = string.Empty;

            if (groupAddrClassRow.Count == 0)
            {
                await DisplayAlert("無資料不允許變更", null, "OK");
                return;
            }

            foreach (var item in groupAddrClassRow)
            {
                if (item[0].IsMainAddr)
                {
                    mainAddrCount++;
                }

                if (item[0].AddrName == string.Empty || item[0].AddrName == null)
                {
                    // Errors cite the group's RowNo, the number the user sees on screen.
                    ValueErrorMsg += string.Format("地址{0}:[地址名稱]未填 \n", item.RowNo);
                }

                if (item[0].Addr == string.Empty || item[0].Addr == null)
                {
                    ValueErrorMsg += string.Format("地址{0}:[地址]未填 \n", item.RowNo);
                }

                ReturnAddrRow tmpRow = new ReturnAddrRow();
                tmpRow.RowNo = RowNo_AddrChange + "";
                tmpRow.Addr = item[0].Addr;
                tmpRow.AddrName = item[0].AddrName;
                tmpRow.IsMainAddr = item[0].IsMainAddr;

                jsonData.rows.Add(tmpRow);
                RowNo_AddrChange++;
            }

            // More than one main address puts this message first; having no main address is
            // allowed.
            if (mainAddrCount > 1)
            {
                ValueErrorMsg = "主要地址只允許一筆。 \n" + ValueErrorMsg;
            }

            if (ValueErrorMsg == string.Empty)
            {
                string sJson = JsonConvert.SerializeObject(jsonData);

                object[] tmpParams = new object[] { OrgId, PersonId, sJson };


                // The org, person and JSON go to AddNewBill. A first element of "1" means failure:
                // its second element is shown and the page stays open.
                object[] aReturn = (object[])DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "AddNewBill", tmpParams, false, "X_hrmAddrChangeBill");

                if (aReturn[0].ToString() == "1")
                {
                    await DisplayAlert(aReturn[1].ToString(), null, "OK");
                    return;
                }
                await Navigation.PopToRootAsync();
            }
            else
            {
                await DisplayAlert(ValueErrorMsg, null, "OK");
                return;
            }
        }

        public int GetMaxAddr()
        {
            int tmpValue = 0;
            object[] obj_Params = new object[] { "X_hrmTwhrGroupParam", 0, "*", "", "", "", false, 1 };
            // Reads MaxAddress from the X_hrmTwhrGroupParam query returned as an XML string.
            var oGroupParam = DependencyService.Get<FuncInterface>().GetXmlData2(oLogin, "GetXmlDataEx", obj_Params, false, "EipAppInfo");
            if (oGroupParam != null)
            {
                string queryResult = oGroupParam.ToString();
                if (queryResult != string.Empty)
                {
                    XmlDocument doc = new XmlDocument();
                    // A null XmlResolver stops external resources from being resolved while the
                    // server string is parsed.
                    doc.XmlResolver = null;
                    doc.LoadXml(queryResult);
                    XmlNode QryNode = doc.SelectSingleNode("//NewDataSet/X_hrmTwhrGroupParamQuery/MaxAddress");
                    if (QryNode != null)
                    {
                        // A missing node or non-numeric text leaves the result at 0.
                        int.TryParse(QryNode.InnerText,out tmpValue);
                    }
                }
            }

            return tmpValue;
        }
    }
}
