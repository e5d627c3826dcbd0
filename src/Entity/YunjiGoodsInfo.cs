/*
 * Holds one goods line of a Yunji order as a plain record with no behaviour. Each property is a
 * settable auto-property, so every instance starts with nulls for strings and zeros for numbers
 * until something fills it.
 */
namespace Torvoza.Kingshop.Entity.Yunji
{
    /// <summary>
    /// 云集订单商品
    /// </summary>
    public class YunjiGoodsInfo
    {
        public string modify_time { get; set; }
        public string create_time { get; set; }
        public string trade_order_detail_id { get; set; }
        public string status { get; set; }
        public string refund_status { get; set; }
        public string item_id { get; set; }
        public string spu_code { get; set; }
        public string item_name { get; set; }
        public string vsku_no { get; set; }
        public string bar_code { get; set; }
        /// <summary>
        /// Only item_price, total_price and logistic_price are decimal, and count is int. The other
        /// amounts stay strings, so any sum or comparison on them needs a conversion first.
        /// </summary>
        public decimal item_price { get; set; }
        public int count { get; set; }
        public string area_code { get; set; }
        public decimal total_price { get; set; }
        public string pay_money { get; set; }
        public string received_price { get; set; }
        public string coupon { get; set; }
        public string yunji_coupon { get; set; }
        public string shop_coupon { get; set; }
        public string merge_price { get; set; }
        public string meet_subtract { get; set; }
        public string subtract { get; set; }
        public string yunji_currency { get; set; }
        public decimal logistic_price { get; set; }
        public string tax_price { get; set; }
        public string correct_price { get; set; }
    }
}
