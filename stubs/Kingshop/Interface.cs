// Stand-in for the Kingshop host's libraries: Torvoza.Kingshop.Api.Interface, the contracts the host calls the plug-in through.
using System;
using System.Data;
using System.Linq;
using Torvoza.Core;
using Torvoza.Kingshop.Dal;

namespace Torvoza.Kingshop.Api.Interface
{
    public class ApiInfo
    {
        public int PlatformID { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SessionKey { get; set; }
        public string RealUserId { get; set; }
        public string SellerNo { get; set; }
    }

    public class ApiResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
    }

    public class DeliveryInfo
    {
        public string RetailOrderID { get; set; }
        public string EOrderID { get; set; }
        public string LogisticsID { get; set; }
        public string ExpressNo { get; set; }
        public bool IsForceDeliver { get; set; }
    }

    public interface IApiClient
    {
        string GetOrderList(DateTime startTime, DateTime endTime, string status, int page, int page_size);
        string GetRealTimeOrderList(DateTime startTime, DateTime endTime, int page, int page_size);
        string GetGoodsList(string status, int pageSize, int pageIndex);
        string GetGoodsPriceDetail(string vsku_nos);
        string GetGoodsQuantityDetail(string vsku_no);
        string UpdateSkuStock(string item_id, string vsku_no, int qty);
        string UpdateGoodsStatus(string item_ids, string type);
        string Delivery(string PostData);
        string GetToken();
        string GetDecodePhone(string Token, string PostData);
        string GetDecodePhoneList(string Token, string PostData);
    }

    public interface IGoods
    {
        string KSCustomer_ID { get; set; }
        ApiResult DownLoadGoods(DataTable dtBarcode, string extendJson);
        void DownLoadGoods();
        ApiResult DownLoadGoodsRelate(string extendJson);
        void DownLoadO2oGoods(string O2oCustomerID);
        ApiResult Upload(DataTable dtGoods);
    }

    public interface IStock
    {
        string KSCustomer_ID { get; set; }
        void UpLoadStock(DataTable dtBarcode);
        void UpO2oLoadStock(string O2oCustomerID, DataTable dtBarcode);
    }

    public interface IDelivery
    {
        string KSCustomer_ID { get; set; }
        ApiResult DeliverySend(DeliveryInfo info, bool Auto, bool isReSend = false);
        void WaybillSend(DeliveryInfo info);
        ApiResult WholeOrderDelivery(DeliveryInfo info, bool Auto, bool isReSend = false);
    }

    public abstract class BaseOrder
    {
        public string KSCustomer_ID { get; set; }

        public abstract int PlatformID { get; set; }

        public abstract void Download(DateTime? startTime, DateTime? endTime, string status);

        public virtual int ConvertNoteType(string noteType) { return 0; }

        public virtual int ConvertPaymentType(string paymentType) { return 0; }

        public virtual int ConvertInvoiceType(string invoiceType) { return 0; }

        public virtual void GetTraderates(DateTime? startTime, DateTime? endTime) { }

        public virtual void O2oDownload(string O2oCustomerID, DateTime? startTime, DateTime? endTime) { }

        public virtual void Download(string EOrderID) { }

        protected int ConvertOrderStatusID(string status)
        {
            return ConvertService.ConvertToInt(MappedStatus("Order", status));
        }

        protected string ConvertRefundStatus(string status)
        {
            return MappedStatus("Refund", status);
        }

        // The host's status mapping: one row per platform, kind ("Order" or "Refund") and platform value.
        private string MappedStatus(string kind, string status)
        {
            DataRow row = HostData.Select("KS2_StatusMapping", r => ConvertService.ConvertToInt(r["PlatformID"]) == PlatformID
                && ConvertService.ConvertToString(r["Kind"]) == kind && ConvertService.ConvertToString(r["PlatformStatus"]) == status).Rows.Cast<DataRow>().FirstOrDefault();
            return row == null ? null : ConvertService.ConvertToString(row["Status"]);
        }
    }
}
