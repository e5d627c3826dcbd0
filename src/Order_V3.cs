/*
 * Downloads one shop's orders from the Yunji platform API and stores them through the retail order
 * data layer. Download walks a time range in one-day windows. For each of four status codes it
 * reads the order count, fetches pages of 50 and decrypts masked receiver phones in one batch per
 * page. It then maps the JSON to Yunji entities and then to retail order entities, and stages them
 * in a temp table under one run GUID before saving. DownloadRealTimeOrder walks the range in
 * 30-minute windows and saves flat per-item rows instead. The shop settings and API client are
 * created lazily from KSCustomer_ID and reused for the object's lifetime.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Entity.Yunji;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Torvoza.Kingshop.Api.Yunji
{
    /// <summary>
    /// Yunji order adapter for one shop. Callers must set KSCustomer_ID before the first download,
    /// because the shop settings and API client are built from it on first use and then cached.
    /// </summary>
    public class Order_V3 : BaseOrder
    {
        /// <summary>
        /// One data-layer instance serves every staging insert, final save and real-time save made
        /// by this object.
        /// </summary>
        private readonly KS2_RetailOrderProcess _orderProcess = new KS2_RetailOrderProcess();

        private ApiInfo _apiInfo;
        private ApiClient_V3 _apiClient;

        /// <summary>
        /// The getter returns 33 and the setter discards any value, so this property cannot be
        /// changed. Mapped orders take their PlatformID from apiInfo instead.
        /// </summary>
        public override int PlatformID
        {
            get { return 33; }
            set { }
        }

        /// <summary>
        /// 店铺平台信息
        /// </summary>
        private ApiInfo apiInfo
        {
            get
            {
                // Loaded once per object, so a later change to KSCustomer_ID does not reload these
                // settings.
                if (_apiInfo == null)
                {
                    _apiInfo = new Common.Common().GetApiInfo(KSCustomer_ID);
                }
                return _apiInfo;
            }
        }

        /// <summary>
        /// Api客户端
        /// </summary>
        private ApiClient_V3 apiClient
        {
            get
            {
                // Built from apiInfo on first access, so touching the client also triggers the
                // shop settings load.
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient_V3(apiInfo);
                }
                return _apiClient;
            }
        }


        #region 下载订单
        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public override void Download(DateTime? startTime, DateTime? endTime, string status)
        {
            // One GUID per Download run. Every window and status stages its rows under it, and
            // each SaveByTemp call in this run receives the same value.
            string guid = Guid.NewGuid().ToString();
            //这里需要对每一个状态的单分别下载
            string[] statuses = "40,50,60,70".Split(',');
            //申请售后的状态与已完成状态同步下载，无法使用申请售后状态去下载退货退款单

            // 为确保数据同步，需将起始时间减去25分钟;
            DateTime dtStart = DateTime.Now.Date;
            if (startTime != null) dtStart = (DateTime)startTime;
            // The 25-minute overlap is applied after the default or caller value is chosen, so
            // even a default run starts at 23:35 the previous day.
            dtStart = dtStart.AddMinutes(-25);
            //结束时间
            DateTime dtEnd = DateTime.Now;
            if (endTime != null) dtEnd = (DateTime)endTime;

            StringBuilder downloadLog = new StringBuilder();
            downloadLog.AppendLine("[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]开始下载店铺[" + this.KSCustomer_ID + "]云集订单");
            try
            {
                Log.Instance.SaveLog("云集:下载订单", downloadLog.ToString());

                int total;
                int totalAll = 0;
                // Full one-day windows are taken while more than 24 hours remain. For example,
                // start Sun 23:35 and end Wed 12:00 gives windows ending Mon 23:35 and Tue 23:35,
                // leaving Tue 23:35 to Wed 12:00 for the tail below.
                while ((dtEnd - dtStart).TotalSeconds > 24 * 60 * 60)
                {
                    // Each window is queried once per status code, so a day window costs four
                    // count calls and four token calls before any page is read.
                    foreach (var orderStatus in statuses)
                    {
                        DownloadOnlineOrder(dtStart, dtStart.AddSeconds(24 * 60 * 60), orderStatus, guid, out total);
                        totalAll += total;
                    }
                    dtStart = dtStart.AddSeconds(24 * 60 * 60);
                }
                // Handles the remaining tail of up to 24 hours. If the end is at or before the
                // shifted start, nothing is downloaded and the logged count is 0.
                if (dtEnd > dtStart)
                {
                    foreach (var orderStatus in statuses)
                    {
                        DownloadOnlineOrder(dtStart, dtEnd, orderStatus, guid, out total);
                        totalAll += total;
                    }
                }
                Log.Instance.SaveLog("云集:下载订单", "成功下载订单数：" + totalAll.ToString());
            }
            catch (Exception ex)
            {
                //插入间隔日志
                Log.Instance.SaveLog("云集:下载订单出错(" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
                //根据错误信息,替换为友好提示语
                if(ex.Message.Contains(("用户认证失败")))
                {
                    // Replaces an authentication failure with a settings hint. The full original
                    // exception has already been written to the log above.
                    throw new Exception("请检查平台设置的AppKey、AppSecret、SessionKey是否有效!");
                }
                // Any other error is rethrown unchanged after logging.
                throw;
            }
        }

        /// <summary>
        /// 下载实时订单
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public void DownloadRealTimeOrder(DateTime? startTime, DateTime? endTime)
        {
            // 为确保数据同步，需将起始时间减去25分钟;
            DateTime dtStart = DateTime.Now.Date;
            if (startTime != null) dtStart = (DateTime)startTime;
            dtStart = dtStart.AddMinutes(-25);
            //结束时间
            DateTime dtEnd = DateTime.Now;
            if (endTime != null) dtEnd = (DateTime)endTime;

            StringBuilder downloadLog = new StringBuilder();
            downloadLog.AppendLine("[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]开始下载店铺[" + this.KSCustomer_ID + "]云集实时订单");
            try
            {
                Log.Instance.SaveLog("云集:下载实时订单", downloadLog.ToString());

                int total;
                int totalAll = 0;
                // Same windowing as Download, but in 30-minute steps and without a status split.
                // For example, a range of 2 hours 25 minutes yields four full windows and a
                // 25-minute tail.
                while ((dtEnd - dtStart).TotalSeconds > 30 * 60) //实时订单下载时间间隔30分钟
                {
                    DownloadRealTimeOrder(dtStart, dtStart.AddSeconds(30 * 60), out total);
                    totalAll += total;
                    dtStart = dtStart.AddSeconds(30 * 60);
                }
                if (dtEnd > dtStart)
                {
                    DownloadRealTimeOrder(dtStart, dtEnd, out total);
                    totalAll += total;
                }
                // The logged figure counts item rows, not orders, because the inner method totals
                // DataTable rows.
                Log.Instance.SaveLog("云集:下载实时订单", "成功下载实时订单数：" + totalAll.ToString());
            }
            catch (Exception ex)
            {
                //插入间隔日志
                Log.Instance.SaveLog("云集:下载实时订单出错(" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
                // As in Download, every error here is logged and then passed on to the caller.
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool DownloadOnlineOrder(DateTime startTime, DateTime endTime, string status, string guid, out int total)
        {
            // total counts the orders actually read from the pages. This can differ from
            // orderTotal if the platform's data changes between the count call and the page calls.
            total = 0;
            //获取订单总数
            int orderTotal = GetOrderTotal(startTime, endTime, status);
            // 获取总页数
            int pageTotal;
            // The page count is the ceiling of orderTotal / 50: 120 orders gives 3 pages, 100
            // gives exactly 2, and 0 gives none.
            int pageSize = 50;
            // 为避免刚好50的倍数而多一次查询,先计数
            if (orderTotal % pageSize == 0)
                pageTotal = orderTotal / pageSize;
            else
                pageTotal = orderTotal / pageSize + 1;
            List<YunjiOrderInfo> listOrder;
            //查询token
            string token = "";
            // A token is requested on every call, even when orderTotal is 0. It is used only by
            // GetOrderList for phone decryption. Success here is code "0", unlike the flag/code
            // check of the order endpoints.
            string result = apiClient.GetToken();
            JObject jsonRet = JsonConvert.DeserializeObject(result) as JObject;
            if (ConvertService.ConvertToString(jsonRet["code"]) == "0")
            {
                //成功获取token
                token = ConvertService.ConvertToString(jsonRet["data"]["token"]);
            }
            else
            {
                // A token failure propagates through the window loops and ends the whole Download
                // run.
                throw new Exception(ConvertService.ConvertToString(jsonRet["msg"]));
            }
            // Pages are read from the last one down to page 1, with pageTotal doubling as the page
            // index.
            while (pageTotal > 0)
            {
                listOrder = GetOrderList(startTime, endTime, status, pageTotal, pageSize, token);
                total += listOrder.Count;
                foreach (YunjiOrderInfo order in listOrder)
                {
                    // Each order is mapped with its items and staged individually under the run
                    // GUID.
                    KS2_RetailOrderInfo info = TransToEntity(order);
                    // 插入临时表
                    _orderProcess.InsertTempByEntity(info, guid);
                }
                pageTotal--;
            }
            // 插入订单主表
            if (orderTotal > 0)
            {
                // The save is skipped only when the count call reported no orders. Across several
                // windows and statuses, SaveByTemp runs once for each call that found orders, each
                // time with the shared run GUID.
                _orderProcess.SaveByTemp(guid, this.KSCustomer_ID);
            }
            return true;
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private bool DownloadRealTimeOrder(DateTime startTime, DateTime endTime, out int total)
        {
            total = 0;
            //获取订单总数
            int orderTotal = GetRealTimeOrderTotal(startTime, endTime);
            // 获取总页数
            int pageTotal;
            int pageSize = 50;
            // 为避免刚好50的倍数而多一次查询,先计数
            if (orderTotal % pageSize == 0)
                pageTotal = orderTotal / pageSize;
            else
                pageTotal = orderTotal / pageSize + 1;
            while (pageTotal > 0)
            {
                // As in DownloadOnlineOrder, pages are fetched from the highest index down to 1.
                DataTable dtOrder = GetRealTimeOrderList(startTime, endTime, pageTotal, pageSize);
                // total grows by item rows, so an order with three SKUs adds 3.
                total += dtOrder.Rows.Count;
                // A page whose orders were all skipped as status 60 produces an empty table and no
                // save call.
                if (dtOrder.Rows.Count > 0)
                {
                    // 插入订单主表
                    _orderProcess.SaveKS2_YunjiOrderOccupy(dtOrder);
                }
                pageTotal--;
            }
            return true;
        }

        /// <summary>
        /// 获取订单总数
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private int GetOrderTotal(DateTime startTime, DateTime endTime, string status)
        {
            int total = 0;
            // Asks for page 1 with page size 1 just to read data.total, so the count costs one
            // small request.
            string result = apiClient.GetOrderList(startTime, endTime, status, 1, 1);
            JObject jsonRet = JsonConvert.DeserializeObject(result) as JObject;
            // Order endpoints count as successful only when flag is "success" and code is "000".
            // Anything else throws with sub_message as the text.
            if (ConvertService.ConvertToString(jsonRet["flag"]) == "success"
                && ConvertService.ConvertToString(jsonRet["code"]) == "000")
            {
                total = ConvertService.ConvertToInt(jsonRet["data"]["total"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonRet["sub_message"]));
            }
            return total;
        }

        /// <summary>
        /// 获取实时订单总数
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private int GetRealTimeOrderTotal(DateTime startTime, DateTime endTime)
        {
            int total = 0;
            // Same count-only request as GetOrderTotal, sent to the real-time order endpoint.
            string result = apiClient.GetRealTimeOrderList(startTime, endTime, 1, 1);
            JObject jsonRet = JsonConvert.DeserializeObject(result) as JObject;
            if (ConvertService.ConvertToString(jsonRet["flag"]) == "success"
                && ConvertService.ConvertToString(jsonRet["code"]) == "000")
            {
                total = ConvertService.ConvertToInt(jsonRet["data"]["total"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonRet["sub_message"]));
            }
            return total;
        }


        /// <summary>
        /// 查询订单列表
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private List<YunjiOrderInfo> GetOrderList(DateTime startTime, DateTime endTime, string status, int pageIndex, int pageSize,string token)
        {
            // The token is not sent with the order query. It is used only for the phone decryption
            // call below.
            string result = apiClient.GetOrderList(startTime, endTime, status, pageIndex, pageSize);
            List<YunjiOrderInfo> listOrder = new List<YunjiOrderInfo>();
            JObject jsonRet = JsonConvert.DeserializeObject(result) as JObject;
            if (ConvertService.ConvertToString(jsonRet["flag"]) == "success"
                && ConvertService.ConvertToString(jsonRet["code"]) == "000")
            {
                //成功获取数据
                JToken datas = jsonRet["data"]["lists"];
                // Every entry in data.lists becomes one YunjiOrderInfo, goods included, through
                // MapAsOrder.
                foreach (JToken jtOrder in datas)
                {
                    listOrder.Add(MapAsOrder(jtOrder));
                }
                //批量解密收件人手机号
                List<string> phones = new List<string>();
                foreach(var item in listOrder)
                {
                    // Only mobiles carrying the YUNJI_ prefix are treated as encrypted. Others are
                    // left for TransOrderToEntity to use as they are.
                    if(!String.IsNullOrEmpty(item.receiver_mobile) && item.receiver_mobile.StartsWith("YUNJI_"))
                    {
                        //加密的收件人手机号加入批量解密。
                        phones.Add(item.receiver_mobile.Replace("YUNJI_", ""));
                    }
                }
                // The decryption call is made once per page, and only if at least one encrypted
                // mobile was found.
                if(phones.Count > 0)
                {
                    // Sends the values with the prefix stripped as a JSON body of the form
                    // {"phones":[...]}, together with the token.
                    string resultYJ = apiClient.GetDecodePhoneList(token, JsonConvert.SerializeObject(new { phones = phones }));
                    JObject jsonRetYJ = JsonConvert.DeserializeObject(resultYJ) as JObject;
                    // This endpoint signals success with code "yunji-001" rather than the "000" of
                    // the order endpoints.
                    if (ConvertService.ConvertToString(jsonRetYJ["code"]) == "yunji-001")
                    {
                        //解密成功
                        var datasYJ = jsonRetYJ["data"];
                        foreach(var jtOrder in datasYJ)
                        {
                            //更改对应订单收件人手机号
                            var order = listOrder.FirstOrDefault(i => i.receiver_mobile.Contains(ConvertService.ConvertToString(jtOrder["orderNo"])));
                            if(order != null)
                            {
                                order.receiver_mobileMingwen = ConvertService.ConvertToString(jtOrder["mobile"]);
                            }
                        }
                    }
                    else
                    {
                        // A failed decryption throws before this page is returned, so none of its
                        // orders get staged.
                        throw new Exception(ConvertService.ConvertToString(jsonRetYJ["msg"]));
                    }
                }
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonRet["sub_message"]));
            }
            return listOrder;
        }

        /// <summary>
        /// 查询实时订单
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private DataTable GetRealTimeOrderList(DateTime startTime, DateTime endTime, int pageIndex, int pageSize)
        {
            #region 建立DataTable,不受数据库影响
            // The table is built in code with four fixed columns, so its shape does not depend on
            // any database schema.
            DataTable table = new DataTable();
            table.Columns.Add("order_id", typeof(string));
            table.Columns.Add("bar_code", typeof(string));
            table.Columns.Add("count", typeof(int));
            table.Columns.Add("ksCustomer_ID", typeof(string));
            #endregion
            string result = apiClient.GetRealTimeOrderList(startTime, endTime, pageIndex, pageSize);
            JObject jsonRet = JsonConvert.DeserializeObject(result) as JObject;
            if (ConvertService.ConvertToString(jsonRet["flag"]) == "success"
                && ConvertService.ConvertToString(jsonRet["code"]) == "000")
            {
                //成功获取数据
                JToken datas = jsonRet["data"]["lists"];
                foreach (JToken jtOrder in datas)
                {
                    //无需下载
                    if (ConvertService.ConvertToString(jtOrder["status"]) == "60")
                    {
                        // Orders with status 60 are skipped entirely; all other statuses
                        // contribute their items.
                        continue;
                    }
                    // Writes one row per item line. An order with two SKUs becomes two rows that
                    // share the same order_id, each tagged with this shop's KSCustomer_ID.
                    foreach (JToken jtSku in jtOrder["orders"])
                    {
                        DataRow row = table.NewRow();
                        row["order_id"] = ConvertService.ConvertToString(jtOrder["order_id"]);
                        row["bar_code"] = ConvertService.ConvertToString(jtSku["bar_code"]);
                        row["count"] = ConvertService.ConvertToString(jtSku["count"]);
                        row["ksCustomer_ID"] = this.KSCustomer_ID;
                        table.Rows.Add(row);
                    }
                }
                // The table can be empty even when the page held orders, if all of them were
                // status 60.
                return table;
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonRet["sub_message"]));
            }
        }


        #region 实体转换
        /// <summary>
        /// 实体转换
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(YunjiOrderInfo order)
        {
            // The order header is mapped first; item entities are then appended to it in API
            // order.
            KS2_RetailOrderInfo ksOrder = TransOrderToEntity(order);
            foreach (YunjiGoodsInfo item in order.goodsList)
            {
                KS2_RetailOrderGoodsInfo goodsInfo = TransOrderGoodsToEntity(item);
                // The item list is created on the first item, so an order with no items never gets
                // one assigned here.
                if (ksOrder.KS2_RetailOrderGoods == null) ksOrder.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
                ksOrder.KS2_RetailOrderGoods.Add(goodsInfo);
            }
            return ksOrder;
        }

        /// <summary>
        /// 实体转换
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TransOrderToEntity(YunjiOrderInfo order)
        {
            KS2_RetailOrderInfo info = new KS2_RetailOrderInfo();
            //转换为时间
            info.RetailOrderDate = string.IsNullOrEmpty(order.order_time) ? (DateTime?)null : ConvertService.ConvertToDateTime(order.order_time);
            info.PayTime = string.IsNullOrEmpty(order.pay_time) ? (DateTime?)null : ConvertService.ConvertToDateTime(order.pay_time);
            info.Modi_Date = string.IsNullOrEmpty(order.modify_time) ? (DateTime?)null : ConvertService.ConvertToDateTime(order.modify_time);

            // PlatformID comes from the shop settings loaded for KSCustomer_ID, not from this
            // class's PlatformID property.
            info.PlatformID = this.apiInfo.PlatformID;
            info.EOrderID = order.order_id;
            info.OrderStatusID = ConvertOrderStatusID(order.status);
            info.KSCustomer_ID = this.KSCustomer_ID;

            info.BuyerRemark = order.buyer_message;
            info.ReceiverName = order.receiver_name;
            info.ReceiverState = order.receiver_province;
            info.ReceiverCity = order.receiver_city;
            info.ReceiverDistrict = order.receiver_area;
            info.ReceiverAddress = order.receiver_address;
            // ReceiverMobile and ReceiverPhone both keep the raw value, which may still be in the
            // YUNJI_ encrypted form.
            info.ReceiverMobile = order.receiver_mobile;
            //收件人手机号密文处理，云集中存储为:YUNJI_xxxxxx
            info.ReceiverMobileYJ = order.receiver_mobileMingwen;
            //解密为空说明无需解密,使用收到的数据,订单要求显示原始值。
            if (String.IsNullOrEmpty(info.ReceiverMobileYJ))
            {
                // Fallback for when no decrypted value was matched. Examples are an unencrypted
                // mobile, or a decryption entry that matched no order.
                info.ReceiverMobileYJ = info.ReceiverMobile;
            }
            info.ReceiverPhone = order.receiver_mobile;
            info.PostFee = order.logistic_price;
            // Payment is the goods total plus shipping. For example, total_price 99.00 and
            // logistic_price 10.00 give 109.00.
            info.PaymentAmount = order.total_price + order.logistic_price;
            return info;
        }

        /// <summary>
        /// 实体转换
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(YunjiGoodsInfo item)
        {
            KS2_RetailOrderGoodsInfo info = new KS2_RetailOrderGoodsInfo();
            // The item id is trimmed of surrounding whitespace before it becomes the item key.
            info.EOrderGoodsID = item.trade_order_detail_id.Trim();
            // An empty refund_status or the value "40" yields no refund status. Other codes go
            // through ConvertRefundStatus.
            info.RefundStatus = string.IsNullOrEmpty(item.refund_status) || item.refund_status == "40" ? null : ConvertRefundStatus(item.refund_status);
            info.WebGoodsName = item.item_name;
            info.BarCode = item.bar_code;
            info.DiscountPrice = item.item_price;
            info.Quantity = item.count;
            info.TotalFee = item.total_price;
            return info;
        }
        #endregion

        /// <summary>
        /// 实体转换
        /// </summary>
        /// <param name="jtOrder"></param>
        /// <returns></returns>
        private YunjiOrderInfo MapAsOrder(JToken jtOrder)
        {
            YunjiOrderInfo info = new YunjiOrderInfo();
            // goodsList is created up front, so TransToEntity can iterate it even when the orders
            // array is empty.
            info.goodsList = new List<YunjiGoodsInfo>();
            info.shop_name = ConvertService.ConvertToString(jtOrder["shop_name"]);
            info.order_id = ConvertService.ConvertToString(jtOrder["order_id"]);
            info.receiver_name = ConvertService.ConvertToString(jtOrder["receiver_name"]);
            info.receiver_province = ConvertService.ConvertToString(jtOrder["receiver_province"]);
            info.receiver_city = ConvertService.ConvertToString(jtOrder["receiver_city"]);
            info.receiver_area = ConvertService.ConvertToString(jtOrder["receiver_area"]);
            info.receiver_street = ConvertService.ConvertToString(jtOrder["receiver_street"]);
            // The street is prepended to the address with no separator. For example, street "A Rd"
            // and address "No. 5" become "A RdNo. 5".
            info.receiver_address = ConvertService.ConvertToString(jtOrder["receiver_street"]) + ConvertService.ConvertToString(jtOrder["receiver_address"]);
            // Kept raw here. GetOrderList later uses the YUNJI_ prefix to decide whether the value
            // needs decryption.
            info.receiver_mobile = ConvertService.ConvertToString(jtOrder["receiver_mobile"]);
            // Only total_price and logistic_price among the order amounts are parsed as decimals.
            // The other amounts are carried as strings and are not used in the mapping to retail
            // entities.
            info.total_price = ConvertService.ConvertToDecimal(jtOrder["total_price"]);
            info.item_price = ConvertService.ConvertToString(jtOrder["item_price"]);
            info.pay_money = ConvertService.ConvertToString(jtOrder["pay_money"]);
            info.received_price = ConvertService.ConvertToString(jtOrder["received_price"]);
            info.coupon = ConvertService.ConvertToString(jtOrder["coupon"]);
            info.yunji_coupon = ConvertService.ConvertToString(jtOrder["yunji_coupon"]);
            info.shop_coupon = ConvertService.ConvertToString(jtOrder["shop_coupon"]);
            info.merge_price = ConvertService.ConvertToString(jtOrder["merge_price"]);
            info.meet_subtract = ConvertService.ConvertToString(jtOrder["meet_subtract"]);
            info.subtract = ConvertService.ConvertToString(jtOrder["subtract"]);
            info.yunji_currency = ConvertService.ConvertToString(jtOrder["yunji_currency"]);
            info.logistic_price = ConvertService.ConvertToDecimal(jtOrder["logistic_price"]);
            info.tax_price = ConvertService.ConvertToString(jtOrder["tax_price"]);
            info.correct_price = ConvertService.ConvertToString(jtOrder["correct_price"]);
            info.status = ConvertService.ConvertToString(jtOrder["status"]);
            info.order_time = ConvertService.ConvertToString(jtOrder["order_time"]);
            info.pay_time = ConvertService.ConvertToString(jtOrder["pay_time"]);
            info.create_time = ConvertService.ConvertToString(jtOrder["create_time"]);
            info.modify_time = ConvertService.ConvertToString(jtOrder["modify_time"]);
            info.delivery_time = ConvertService.ConvertToString(jtOrder["delivery_time"]);
            info.receipt_time = ConvertService.ConvertToString(jtOrder["receipt_time"]);
            info.buyer_message = ConvertService.ConvertToString(jtOrder["buyer_message"]);
            // Each element of the order's orders array becomes one goods entry. Its status and
            // refund_status are kept per item, separately from the order status.
            foreach (JToken jtSku in jtOrder["orders"])
            {
                YunjiGoodsInfo goods = new YunjiGoodsInfo();
                goods.modify_time = ConvertService.ConvertToString(jtSku["modify_time"]);
                goods.create_time = ConvertService.ConvertToString(jtSku["create_time"]);
                goods.trade_order_detail_id = ConvertService.ConvertToString(jtSku["trade_order_detail_id"]);
                goods.status = ConvertService.ConvertToString(jtSku["status"]);
                goods.refund_status = ConvertService.ConvertToString(jtSku["refund_status"]);
                goods.item_id = ConvertService.ConvertToString(jtSku["item_id"]);
                goods.spu_code = ConvertService.ConvertToString(jtSku["spu_code"]);
                goods.item_name = ConvertService.ConvertToString(jtSku["item_name"]);
                goods.vsku_no = ConvertService.ConvertToString(jtSku["vsku_no"]);
                goods.bar_code = ConvertService.ConvertToString(jtSku["bar_code"]);
                // item_price, count and total_price feed DiscountPrice, Quantity and TotalFee in
                // TransOrderGoodsToEntity.
                goods.item_price = ConvertService.ConvertToDecimal(jtSku["item_price"]);
                goods.count = ConvertService.ConvertToInt(jtSku["count"]);
                goods.area_code = ConvertService.ConvertToString(jtSku["area_code"]);
                goods.total_price = ConvertService.ConvertToDecimal(jtSku["total_price"]);
                goods.pay_money = ConvertService.ConvertToString(jtSku["pay_money"]);
                goods.received_price = ConvertService.ConvertToString(jtSku["received_price"]);
                goods.coupon = ConvertService.ConvertToString(jtSku["coupon"]);
                goods.yunji_coupon = ConvertService.ConvertToString(jtSku["yunji_coupon"]);
                goods.shop_coupon = ConvertService.ConvertToString(jtSku["shop_coupon"]);
                goods.merge_price = ConvertService.ConvertToString(jtSku["merge_price"]);
                goods.meet_subtract = ConvertService.ConvertToString(jtSku["meet_subtract"]);
                goods.subtract = ConvertService.ConvertToString(jtSku["subtract"]);
                goods.yunji_currency = ConvertService.ConvertToString(jtSku["yunji_currency"]);
                goods.logistic_price = ConvertService.ConvertToDecimal(jtSku["logistic_price"]);
                goods.tax_price = ConvertService.ConvertToString(jtSku["tax_price"]);
                goods.correct_price = ConvertService.ConvertToString(jtSku["correct_price"]);
                info.goodsList.Add(goods);
            }
            return info;
        }
    }
}
