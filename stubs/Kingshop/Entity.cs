// Stand-in for the Kingshop host's libraries: the entities of Torvoza.Kingshop.Entity that the plug-in fills.
using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Entity
{
    public enum OnlineGoodsStatus { Onsale, Instock }

    public class KS2_StockLog
    {
        public string KSCustomer_ID { get; set; }
        public string Barcode { get; set; }
        public string WebGoods_Name { get; set; }
        public string WebGoods_No { get; set; }
        public int OnlineQuantity { get; set; }
        public int UpdateQuantity { get; set; }
        public bool IsSuccess { get; set; }
        public string FailMessage { get; set; }
        public string SyncType { get; set; }
        public DateTime LastUpdateTime { get; set; }
    }

    public class KS2_RetailOrderInfo
    {
        public string KSCustomer_ID { get; set; }
        public int PlatformID { get; set; }
        public string EOrderID { get; set; }
        public int OrderStatusID { get; set; }
        public DateTime? RetailOrderDate { get; set; }
        public DateTime? PayTime { get; set; }
        public DateTime? Modi_Date { get; set; }
        public string BuyerRemark { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverState { get; set; }
        public string ReceiverCity { get; set; }
        public string ReceiverDistrict { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverMobileYJ { get; set; }
        public string ReceiverPhone { get; set; }
        public decimal PostFee { get; set; }
        public decimal PaymentAmount { get; set; }
        public List<KS2_RetailOrderGoodsInfo> KS2_RetailOrderGoods { get; set; }
    }

    public class KS2_RetailOrderGoodsInfo
    {
        public string EOrderGoodsID { get; set; }
        public string RefundStatus { get; set; }
        public string WebGoodsName { get; set; }
        public string BarCode { get; set; }
        public decimal DiscountPrice { get; set; }
        public int Quantity { get; set; }
        public decimal TotalFee { get; set; }
    }
}
