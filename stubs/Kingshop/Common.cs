// Stand-in for the Kingshop host's libraries: Torvoza.Kingshop.Api.Common, the helpers the host gives every plug-in.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;

namespace Torvoza.Kingshop.Api.Common
{
    public class Common
    {
        public ApiInfo GetApiInfo(string KSCustomer_ID)
        {
            DataRow row = HostData.Select("KS2_Customer", r => ConvertService.ConvertToString(r["KSCustomer_ID"]) == KSCustomer_ID).Rows.Cast<DataRow>().FirstOrDefault();
            if (row == null) return null;
            return new ApiInfo
            {
                PlatformID = ConvertService.ConvertToInt(row["PlatformID"]),
                AppKey = ConvertService.ConvertToString(row["AppKey"]),
                AppSecret = ConvertService.ConvertToString(row["AppSecret"]),
                SessionKey = ConvertService.ConvertToString(row["SessionKey"]),
                RealUserId = ConvertService.ConvertToString(row["RealUserId"]),
                SellerNo = ConvertService.ConvertToString(row["SellerNo"])
            };
        }

        public void StockInventoryBeforeDownOrder(BaseOrder order, string KSCustomer_ID)
        {
            order.KSCustomer_ID = KSCustomer_ID;
            order.Download(null, null, null);
        }

        public static void CallApiSuccess(string sellerNo, string platformName, string method)
        {
            Log.Instance.SaveLog(platformName + "接口调用", sellerNo + " " + method);
        }
    }

    public static class CommonGlobal
    {
        private static readonly Dictionary<string, int> stockProgressDic = new Dictionary<string, int>();

        public static void AddOrUpdateStockProgressDic(string guid, int progress)
        {
            lock (stockProgressDic) stockProgressDic[guid] = progress;
        }

        public static void RemoveStockProgressDic(string guid)
        {
            lock (stockProgressDic) stockProgressDic.Remove(guid);
        }
    }
}
