/*
 * Holds one Yunji order as a plain record: receiver name, address and mobile fields, order
 * amounts, status and time stamps. Its goods lines sit in goodsList as YunjiGoodsInfo objects, so
 * one instance carries a whole order.
 */
using System.Collections.Generic;

namespace Torvoza.Kingshop.Entity.Yunji
{
    /// <summary>
    /// 云集订单
    /// </summary>
    public class YunjiOrderInfo
    {
        public string shop_name { get; set; }
        public string order_id { get; set; }
        public string receiver_name { get; set; }
        public string receiver_province { get; set; }
        public string receiver_city { get; set; }
        public string receiver_area { get; set; }
        public string receiver_street { get; set; }
        public string receiver_address { get; set; }
        public string receiver_mobile { get; set; }
        /// <summary>
        /// Next to receiver_mobile, a second mobile field; the two are separate properties, and
        /// nothing here keeps them in step.
        /// </summary>
        public string receiver_mobileMingwen { get; set; }
        /// <summary>
        /// total_price and logistic_price are decimal, while item_price and the other amounts are
        /// strings here, though item_price is decimal on the goods line.
        /// </summary>
        public decimal total_price { get; set; }
        public string item_price { get; set; }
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
        public string status { get; set; }
        /// <summary>
        /// Every time stamp is a string, so ordering or filtering by time needs parsing first.
        /// </summary>
        public string order_time { get; set; }
        public string pay_time { get; set; }
        public string create_time { get; set; }
        public string modify_time { get; set; }
        public string delivery_time { get; set; }
        public string receipt_time { get; set; }
        public string buyer_message { get; set; }
        /// <summary>
        /// goodsList stays null until it is set, so code that walks it must allow for null as well
        /// as for an empty list.
        /// </summary>
        public List<YunjiGoodsInfo> goodsList { get; set; }
    }
}
