/*
 * Downloads orders from the Yunji API for one shop, identified by KSCustomer_ID, and stores them
 * through KS2_RetailOrderProcess. Download splits the requested span into 24-hour windows. For
 * each window and each of four fixed status codes it counts the matching orders and fetches every
 * page, resolving masked receiver phones through a decode call. Each order is mapped from JSON to
 * YunjiOrderInfo and then to KS2_RetailOrderInfo, inserted into a temp store under one guid and
 * committed with SaveByTemp. DownloadRealTimeOrder instead walks 30-minute windows and saves flat
 * order/barcode/count rows through SaveKS2_YunjiOrderOccupy. Both paths share the lazily built
 * apiInfo and apiClient, so KSCustomer_ID must be set before the first API call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Entity.Yunji;
using System.Security.Cryptography;
using System.Data;

namespace Torvoza.Kingshop.Api.Yunji
{
    /// <summary>
    /// 网店订单实现类
    /// </summary>
    public class Order : BaseOrder
    {
        /// <summary>
        /// 订单处理类
        /// </summary>
        private readonly Torvoza.Kingshop.Dal.KS2_RetailOrderProcess _orderProcess = new Torvoza.Kingshop.Dal.KS2_RetailOrderProcess();

        /// <summary>
        /// API应用信息
        /// </summary>
        private ApiInfo _apiInfo;

        /// <summary>
        /// API访问类
        /// </summary>
        private ApiClient _apiClient;

        /// <summary>
        /// 平台ID
        /// </summary>
        public override int PlatformID
        {
            // Returns the constant platform ID 33; the setter discards any assigned value, so the
            // getter always yields 33.
            get
            {
                return 33;
            }
            set { }
        }

        /// <summary>
        /// API应用信息
        /// </summary>
        private ApiInfo apiInfo
        {
            get
            {
                // Loaded on first access from Common.GetApiInfo using the current KSCustomer_ID
                // and cached for the life of this instance; changing KSCustomer_ID afterwards does
                // not reload it.
                if (_apiInfo == null)
                {
                    _apiInfo = new Common.Common().GetApiInfo(KSCustomer_ID);
                }
                return _apiInfo;
            }
        }

        /// <summary>
        /// API访问类
        /// </summary>
        private ApiClient apiClient
        {
            get
            {
                // Built on first use from apiInfo, so the first API call also triggers the apiInfo
                // lookup; the same client then serves the token, count, list and phone-decode
                // calls.
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient(apiInfo);
                }
                return _apiClient;
            }
        }

        /// <summary>
        /// 转换订单备注类型
        /// </summary>
        /// <param name="noteType"></param>
        /// <returns></returns>
        public override int ConvertNoteType(string noteType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 转换订单支付类型
        /// </summary>
        /// <param name="paymentType"></param>
        /// <returns></returns>
        public override int ConvertPaymentType(string paymentType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 转换订单发票类型
        /// </summary>
        /// <param name="invoiceType"></param>
        /// <returns></returns>
        public override int ConvertInvoiceType(string invoiceType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="status">订单状态</param>
        public override void Download(DateTime? startTime, DateTime? endTime, string status)
        {
            // One guid per Download call: every window and status below inserts into the temp
            // store under this same key, and SaveByTemp is called with it.
            var guid = Guid.NewGuid().ToString();
            // The four status codes are queried separately in every window; each is passed
            // unchanged to the order list API.
            var statusList = "40,50,60,70".Split(',');

            // Without startTime the range begins at midnight today; in either case the start is
            // then moved 25 minutes earlier, so the first window reaches back before the requested
            // start.
            DateTime beginTime = DateTime.Now.Date;
            if (startTime.HasValue)
                beginTime = startTime.Value;
            beginTime = beginTime.AddMinutes(-25);
            // Without endTime the range ends at the current time.
            DateTime finishTime = DateTime.Now;
            if (endTime.HasValue)
                finishTime = endTime.Value;

            var log = new StringBuilder();
            log.AppendLine(string.Format("[{0}]开始下载店铺[{1}]云集订单", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), KSCustomer_ID));

            try
            {
                Log.Instance.SaveLog("云集:下载订单", log.ToString());
                var total_today = 0;
                var total = 0;
                // Full 24-hour windows are taken while more than 86400 seconds remain, and the
                // rest goes to the final block. Example: a 50-hour span gives windows of 24h, 24h
                // and a last one of 2h, each queried for four statuses, so twelve
                // DownloadOnlineOrder calls. A span of exactly 24 hours skips the loop and is
                // fetched as one final window.
                while ((finishTime - beginTime).TotalSeconds > 60 * 60 * 24)
                {

                    foreach (var item in statusList)
                    {
                        // total_today is overwritten by each call and added to total, so total
                        // counts the orders fetched across all windows and statuses.
                        DownloadOnlineOrder(beginTime, beginTime.AddSeconds(86400), item, guid, out total_today);
                        total += total_today;
                    }
                    beginTime = beginTime.AddSeconds(86400);
                }
                // Fetches the remainder; if the start has already reached or passed finishTime,
                // nothing more is requested.
                if (finishTime > beginTime)
                {
                    foreach (var item in statusList)
                    {
                        DownloadOnlineOrder(beginTime, finishTime, item, guid, out total_today);
                        total += total_today;

                    }
                }
                
                // Logged only after every window has succeeded; an exception in any window skips
                // this line, while earlier windows have already had SaveByTemp called.
                Log.Instance.SaveLog("云集:下载订单", "成功下载订单数：" + total.ToString());
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("云集:下载订单出错(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
                // An authentication-failure message from any API step is replaced by one asking
                // the user to check the channel number, AppKey and AppSecret settings; any other
                // error is rethrown unchanged after logging.
                if (ex.Message.Contains("用户认证失败"))
                {
                    throw new Exception("请检查平台设置的线上渠道编号、AppKey、AppSecret是否有效!");
                }
                throw;
            }
        }

        /// <summary>
        /// 下载实时订单
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        public void DownloadRealTimeOrder(DateTime? startTime, DateTime? endTime)
        {
            // Uses the same start and end defaults and the same 25-minute backward shift as
            // Download, but has no status list or guid because real-time rows are saved directly
            // per page.
            DateTime beginTime = DateTime.Now.Date;
            if (startTime.HasValue)
                beginTime = startTime.Value;
            beginTime = beginTime.AddMinutes(-25);
            DateTime finishTime = DateTime.Now;
            if (endTime.HasValue)
                finishTime = endTime.Value;

            var log = new StringBuilder();
            log.AppendLine(string.Format("[{0}]开始下载店铺[{1}]云集实时订单", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), KSCustomer_ID));

            try
            {
                Log.Instance.SaveLog("云集:下载实时订单", log.ToString());

                var total_today = 0;
                var total = 0;
                // Windows here are 15*60*2 = 1800 seconds, or 30 minutes. Example: a 70-minute
                // span gives two 30-minute windows and a final 10-minute one.
                while ((finishTime - beginTime).TotalSeconds > 15 * 60 * 2)
                {
                    // Each window is fetched and saved before the next begins, so an error stops
                    // at the failing window after the earlier windows were saved.
                    DownloadRealTimeOrder(beginTime, beginTime.AddSeconds(15 * 60 * 2), out total_today);
                    total += total_today;
                    beginTime = beginTime.AddSeconds(15 * 60 * 2);
                }
                if (finishTime > beginTime)
                {
                    DownloadRealTimeOrder(beginTime, finishTime, out total_today);
                    total += total_today;
                }

                Log.Instance.SaveLog("云集:下载实时订单", "成功下载实时订单数：" + total.ToString());
            }
            catch (Exception ex)
            {
                // The error is logged with a timestamp before it is rethrown to the caller.
                Log.Instance.SaveLog("云集:下载实时订单出错(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取评价
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public override void GetTraderates(DateTime? startTime, DateTime? endTime)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 下载O2O单号
        /// </summary>
        /// <param name="O2oCustomerID"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public override void O2oDownload(string O2oCustomerID, DateTime? startTime, DateTime? endTime)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 下载单个线上订单
        /// </summary>
        /// <param name="EOrderID">交易单号</param>
        public override void Download(string EOrderID)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 订单下载
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="status">状态</param>
        /// <param name="guid">临时表标识</param>
        /// <param name="total">订单数量</param>
        /// <returns>true:执行成功，false:执行不成功</returns>
        private bool DownloadOnlineOrder(DateTime startTime, DateTime endTime, string status, string guid, out int total)
        {
            // The out parameter starts at zero and grows by the size of each fetched page.
            total = 0;
            int pageSize = 50;
            // A separate probe request returns only the total count, which sizes the paging below.
            int totalCount = GetOrderTotal(startTime, endTime, status);
            int totalPage;
            // Ceiling division of the count by the page size of 50. Example: 101 orders give
            // 101/50 = 2 with remainder 1, so 3 pages; 100 give exactly 2; 0 give 0, so no pages
            // are fetched and SaveByTemp is skipped.
            if (totalCount % pageSize == 0)
            {
                totalPage = totalCount / pageSize;
            }
            else
            {
                totalPage = totalCount / pageSize + 1;
            }
            List<YunjiOrderInfo> apiOrderList;
            string token = "";
            // A fresh token is requested for each window and status and is used only by the
            // phone-decode call inside GetOrderList. A code other than "0" aborts the download
            // with the response's msg text.
            string tokenInfo = apiClient.GetToken();
            JObject jtTokenInfo = JsonConvert.DeserializeObject(tokenInfo) as JObject;
            if (ConvertService.ConvertToString(jtTokenInfo["code"]) == "0")
            {
                token = ConvertService.ConvertToString(jtTokenInfo["data"]["token"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jtTokenInfo["msg"]));
            }
            // Pages are requested from the last one down to 1. Example: with 3 pages the calls use
            // pageIndex 3, 2, then 1.
            while (totalPage > 0)
            {
                apiOrderList = GetOrderList(startTime, endTime, status, totalPage, pageSize, token);
                total += apiOrderList.Count;
                foreach (var apiOrder in apiOrderList)
                {
                    // Each order is mapped to the internal entity and added to the temp store
                    // keyed by guid; nothing is committed until SaveByTemp below.
                    KS2_RetailOrderInfo entity = TransToEntity(apiOrder);

                    _orderProcess.InsertTempByEntity(entity, guid);
                }
                totalPage -= 1;
            }
            // The commit runs only when the count probe reported orders, and it uses the shared
            // guid and this shop's ID.
            if (totalCount > 0)
            {
                _orderProcess.SaveByTemp(guid, KSCustomer_ID);
            }
            return true;
        }

        /// <summary>
        /// 下载实时订单
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="total">实时订单数量</param>
        /// <returns>true:执行成功，false:执行不成功</returns>
        private bool DownloadRealTimeOrder(DateTime startTime, DateTime endTime, out int total)
        {
            // Follows the same count-then-page pattern as DownloadOnlineOrder, without a token or
            // temp store. Here total counts goods rows rather than orders, because
            // GetRealTimeOrderList returns one row per goods line.
            total = 0;
            int pageSize = 50;
            int totalCount = GetRealTimeOrderTotal(startTime, endTime);
            int totalPage;
            if (totalCount % pageSize == 0)
            {
                totalPage = totalCount / pageSize;
            }
            else
            {
                totalPage = totalCount / pageSize + 1;
            }
            while (totalPage > 0)
            {
                // pageIndex runs from the last page down to 1, as in DownloadOnlineOrder.
                DataTable dtApiOrder = GetRealTimeOrderList(startTime, endTime, totalPage, pageSize);
                total += dtApiOrder.Rows.Count;
                // Empty pages are not passed to SaveKS2_YunjiOrderOccupy.
                if (dtApiOrder.Rows.Count > 0)
                {
                    _orderProcess.SaveKS2_YunjiOrderOccupy(dtApiOrder);
                }
                totalPage -= 1;
            }
            return true;
        }

        /// <summary>
        /// 获取云集订单总数
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="status">订单状态</param>
        /// <returns></returns>
        private int GetOrderTotal(DateTime startTime, DateTime endTime, string status)
        {
            int total = 0;
            // Asks for page 1 with page size 1, so only the total field of the response is used.
            // The call succeeds only when flag is "success" and code is "000"; otherwise the
            // response message becomes the exception text, which stops the whole download.
            var finfo = apiClient.GetOrderList(startTime, endTime, status, 1, 1);

            JObject jtOrder = JsonConvert.DeserializeObject(finfo) as JObject;
            if (ConvertService.ConvertToString(jtOrder["flag"]) == "success" && ConvertService.ConvertToString(jtOrder["code"]) == "000")
            {
                total = ConvertService.ConvertToInt(jtOrder["total"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jtOrder["message"]));
            }
            return total;
        }

        /// <summary>
        /// 获取实时订单总数
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        private int GetRealTimeOrderTotal(DateTime startTime, DateTime endTime)
        {
            int total = 0;
            // Makes the same single-row probe as GetOrderTotal, against the real-time list
            // endpoint and with no status filter.
            var finfo = apiClient.GetRealTimeOrderList(startTime, endTime, 1, 1);

            JObject jtOrder = JsonConvert.DeserializeObject(finfo) as JObject;
            if (ConvertService.ConvertToString(jtOrder["flag"]) == "success" && ConvertService.ConvertToString(jtOrder["code"]) == "000")
            {
                total = ConvertService.ConvertToInt(jtOrder["total"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jtOrder["message"]));
            }
            return total;
        }

        /// <summary>
        /// 获取云集订单列表
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="status">订单状态</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页显示条数</param>
        /// <param name="token">令牌</param>
        /// <returns></returns>
        private List<YunjiOrderInfo> GetOrderList(DateTime startTime, DateTime endTime, string status, int pageIndex, int pageSize, string token)
        {
            // The order list, the count probes and the real-time endpoint share the
            // flag/code/message response shape checked below.
            var orgList = apiClient.GetOrderList(startTime, endTime, status, pageIndex, pageSize);

            List<YunjiOrderInfo> orderList = new List<YunjiOrderInfo>();
            JObject jtOrder = JsonConvert.DeserializeObject(orgList) as JObject;
            if (ConvertService.ConvertToString(jtOrder["flag"]) == "success" && ConvertService.ConvertToString(jtOrder["code"]) == "000")
            {
                var jtOrders = jtOrder["lists"];
                // Each element of lists becomes one YunjiOrderInfo, including its goods lines from
                // the nested orders array.
                foreach (JToken jtSubOrder in jtOrders)
                {
                    orderList.Add(MapAsOrder(jtSubOrder));
                }

                // Receiver mobiles that begin with YUNJI_ are masked values. The prefix is
                // removed, and the remainders are collected so one batch decode request is sent
                // per page.
                var mobileList = new List<string>();
                foreach (var order in orderList)
                {
                    if (!string.IsNullOrEmpty(order.receiver_mobile) && order.receiver_mobile.StartsWith("YUNJI_"))
                    {
                        mobileList.Add(order.receiver_mobile.Replace("YUNJI_", ""));
                    }
                }
                if (mobileList.Count > 0)
                {
                    // The collected values are sent as a JSON object with an orderNoList array,
                    // together with the token obtained in DownloadOnlineOrder.
                    var mobilesres = apiClient.GetDecodePhoneList(token, JsonConvert.SerializeObject(new
                    {
                        orderNoList = mobileList
                    }));
                    JObject jtMobile = JsonConvert.DeserializeObject(mobilesres) as JObject;
                    // Unlike the list endpoints, this endpoint signals success with code yunji-001
                    // and reports errors in msg; any other code aborts the page with that msg.
                    if (ConvertService.ConvertToString(jtMobile["code"]) == "yunji-001")
                    {
                        var mobileOrderList = jtMobile["data"];
                        foreach(var jtMobileOrder in mobileOrderList)
                        {
                            // Each decoded entry is matched to the first order on this page whose
                            // receiver_mobile contains the returned orderNo. Example:
                            // receiver_mobile YUNJI_ABC was sent as ABC, so an entry with orderNo
                            // ABC sets that order's receiver_mobileMingwen. Entries that match no
                            // order are ignored.
                            var thisorder = orderList.FirstOrDefault(i => !string.IsNullOrEmpty(i.receiver_mobile) && i.receiver_mobile.Contains(ConvertService.ConvertToString(jtMobileOrder["orderNo"])));
                            if(thisorder != null)
                            {
                                thisorder.receiver_mobileMingwen = ConvertService.ConvertToString(jtMobileOrder["mobile"]);

                            }

                        }
                    }
                    else
                    {
                        throw new Exception(ConvertService.ConvertToString(jtMobile["msg"]));
                    }
                }

            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jtOrder["message"]));
            }
            return orderList;
        }

        /// <summary>
        /// 获取云集实时订单列表
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页显示条数</param>
        /// <returns></returns>
        private DataTable GetRealTimeOrderList(DateTime startTime, DateTime endTime, int pageIndex, int pageSize)
        {
            // This table shape (order_id, bar_code, count, ksCustomer_ID) is what
            // SaveKS2_YunjiOrderOccupy receives.
            DataTable dtApiOrder = new DataTable();
            dtApiOrder.Columns.Add("order_id", typeof(string));
            dtApiOrder.Columns.Add("bar_code", typeof(string));
            dtApiOrder.Columns.Add("count", typeof(int));
            dtApiOrder.Columns.Add("ksCustomer_ID", typeof(string));
            var orgList = apiClient.GetRealTimeOrderList(startTime, endTime, pageIndex, pageSize);

            List<YunjiOrderInfo> orderList = new List<YunjiOrderInfo>();
            JObject jtOrder = JsonConvert.DeserializeObject(orgList) as JObject;
            if (ConvertService.ConvertToString(jtOrder["flag"]) == "success" && ConvertService.ConvertToString(jtOrder["code"]) == "000")
            {
                var jtOrders = jtOrder["lists"];
                foreach (JToken jtSubOrder in jtOrders)
                {
                    // Orders with status 60 are left out; every other order adds one row per entry
                    // of its orders array.
                    if (ConvertService.ConvertToString(jtSubOrder["status"]) != "60")
                    {
                        foreach (var jsOrderDetail in jtSubOrder["orders"])
                        {
                            DataRow dr = dtApiOrder.NewRow();
                            dr["order_id"] = ConvertService.ConvertToString(jtSubOrder["order_id"]);
                            dr["bar_code"] = ConvertService.ConvertToString(jsOrderDetail["bar_code"]);
                            // The count text is assigned to an int column, and the DataTable
                            // converts it to that type when it is set.
                            dr["count"] = ConvertService.ConvertToString(jsOrderDetail["count"]);
                            dr["ksCustomer_ID"] = KSCustomer_ID;
                            dtApiOrder.Rows.Add(dr);
                        }
                    }
                }
                return dtApiOrder;
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jtOrder["message"]));
            }
        }

        /// <summary>
        /// 把网店订单实体转为金管家订单实体
        /// </summary>
        /// <param name="order">金管家订单实体</param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(YunjiOrderInfo order)
        {
            // The order header is mapped first, then each goods line is converted and appended.
            // The goods list is created only for the first line, so an order without goods leaves
            // KS2_RetailOrderGoods as the new entity had it.
            KS2_RetailOrderInfo entity = TransOrderToEntity(order);
            foreach (var item in order.goodsList)
            {
                KS2_RetailOrderGoodsInfo entityGoods = TransOrderGoodsToEntity(item);
                if (entity.KS2_RetailOrderGoods == null)
                {
                    entity.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
                }

                entity.KS2_RetailOrderGoods.Add(entityGoods);
            }
            return entity;
        }

        #region 辅助转换方法
        /// <summary>
        /// 把网店平台订单实体转为金管家订单实体
        /// </summary>
        /// <param name="order">金管家订单实体</param>
        /// <returns></returns>
        private KS2_RetailOrderInfo TransOrderToEntity(YunjiOrderInfo order)
        {
            KS2_RetailOrderInfo entity = new KS2_RetailOrderInfo();
            // Empty time strings map to null instead of being parsed; non-empty ones go through
            // ConvertService.ConvertToDateTime.
            if (string.IsNullOrEmpty(order.order_time))
            {
                entity.RetailOrderDate = null;
            }
            else
            {
                entity.RetailOrderDate = ConvertService.ConvertToDateTime(order.order_time);
            }
            if (string.IsNullOrEmpty(order.pay_time))
            {
                entity.PayTime = null;
            }
            else
            {
                entity.PayTime = ConvertService.ConvertToDateTime(order.pay_time);
            }
            if (string.IsNullOrEmpty(order.modify_time))
            {
                entity.Modi_Date = null;
            }
            else
            {
                entity.Modi_Date = ConvertService.ConvertToDateTime(order.modify_time);
            }

            // The platform ID comes from the loaded ApiInfo, not from this class's PlatformID
            // property.
            entity.PlatformID = apiInfo.PlatformID;
            entity.EOrderID = order.order_id;
            entity.OrderStatusID = ConvertOrderStatusID(order.status);
            entity.KSCustomer_ID = this.KSCustomer_ID;
            entity.BuyerRemark = order.buyer_message;
            entity.ReceiverName = order.receiver_name;
            entity.ReceiverState = order.receiver_province;
            entity.ReceiverCity = order.receiver_city;
            entity.ReceiverDistrict = order.receiver_area;
            entity.ReceiverAddress = order.receiver_address;
            entity.ReceiverMobile = order.receiver_mobile;
            // ReceiverMobileYJ holds the decoded phone from GetOrderList when one was found.
            // Otherwise it takes the same value as ReceiverMobile, which may still be the
            // YUNJI_-prefixed masked text.
            entity.ReceiverMobileYJ = order.receiver_mobileMingwen;
            if(string.IsNullOrEmpty(entity.ReceiverMobileYJ))
            {
                entity.ReceiverMobileYJ = entity.ReceiverMobile;
            }
            // ReceiverPhone also receives the raw receiver_mobile.
            entity.ReceiverPhone = order.receiver_mobile;
            entity.PostFee = order.logistic_price;
            // PaymentAmount is the order total plus freight. Example: total_price 99.00 and
            // logistic_price 10.00 give 109.00, with PostFee set to 10.00.
            entity.PaymentAmount = order.total_price + order.logistic_price;

            return entity;
        }

        /// <summary>
        /// 把网店平台订单商品实体转为金管家订单商品实体
        /// </summary>
        /// <param name="item">金管家订单商品实体</param>
        /// <returns></returns>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(YunjiGoodsInfo item)
        {
            KS2_RetailOrderGoodsInfo entity = new KS2_RetailOrderGoodsInfo();
            // The detail ID is trimmed of surrounding whitespace before it is stored as the goods
            // line key.
            entity.EOrderGoodsID = item.trade_order_detail_id.Trim();
            // An empty refund status or "40" leaves RefundStatus null; any other value is mapped
            // by ConvertRefundStatus.
            entity.RefundStatus = (string.IsNullOrEmpty(item.refund_status) || item.refund_status == "40") ? null : ConvertRefundStatus(item.refund_status);
            entity.WebGoodsName = item.item_name;
            entity.BarCode = item.bar_code;
            // DiscountPrice takes the per-item price and TotalFee takes the line total, both
            // copied from the API values without recalculation.
            entity.DiscountPrice = item.item_price;
            entity.Quantity = item.count;
            entity.TotalFee = item.total_price;
            return entity;
        }

        /// <summary> 
        /// 把网店的订单JSON对象转为金管家的订单实体
        /// </summary>
        /// <param name="jtOrder">接口旗舰店订单JSON对象</param>
        /// <returns></returns>
        private YunjiOrderInfo MapAsOrder(JToken jtOrder)
        {
            YunjiOrderInfo info = new YunjiOrderInfo();
            info.goodsList = new List<YunjiGoodsInfo>();
            info.shop_name = ConvertService.ConvertToString(jtOrder["shop_name"]);
            info.order_id = ConvertService.ConvertToString(jtOrder["order_id"]);
            info.receiver_name = ConvertService.ConvertToString(jtOrder["receiver_name"]);
            info.receiver_province = ConvertService.ConvertToString(jtOrder["receiver_province"]);
            info.receiver_city = ConvertService.ConvertToString(jtOrder["receiver_city"]);
            info.receiver_area = ConvertService.ConvertToString(jtOrder["receiver_area"]);
            info.receiver_street = ConvertService.ConvertToString(jtOrder["receiver_street"]);
            // The full address is the street text followed by the address text with no separator;
            // receiver_street is also kept on its own.
            info.receiver_address = ConvertService.ConvertToString(jtOrder["receiver_street"]) + ConvertService.ConvertToString(jtOrder["receiver_address"]);
            info.receiver_mobile = ConvertService.ConvertToString(jtOrder["receiver_mobile"]);
            // At order level only total_price and logistic_price are parsed as decimals; the other
            // money fields stay strings and are not read by TransOrderToEntity.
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
            // Each element of the nested orders array becomes one goods line. item_price,
            // total_price and logistic_price are parsed as decimals and count as an int; the rest
            // stay strings.
            foreach (var item in jtOrder["orders"])
            {
                YunjiGoodsInfo goodsInfo = new YunjiGoodsInfo();
                goodsInfo.modify_time = ConvertService.ConvertToString(item["modify_time"]);
                goodsInfo.create_time = ConvertService.ConvertToString(item["create_time"]);
                goodsInfo.trade_order_detail_id = ConvertService.ConvertToString(item["trade_order_detail_id"]);
                goodsInfo.status = ConvertService.ConvertToString(item["status"]);
                goodsInfo.refund_status = ConvertService.ConvertToString(item["refund_status"]);
                goodsInfo.item_id = ConvertService.ConvertToString(item["item_id"]);
                goodsInfo.spu_code = ConvertService.ConvertToString(item["spu_code"]);
                goodsInfo.item_name = ConvertService.ConvertToString(item["item_name"]);
                goodsInfo.vsku_no = ConvertService.ConvertToString(item["vsku_no"]);
                goodsInfo.bar_code = ConvertService.ConvertToString(item["bar_code"]);
                goodsInfo.item_price = ConvertService.ConvertToDecimal(item["item_price"]);
                goodsInfo.count = ConvertService.ConvertToInt(item["count"]);
                goodsInfo.area_code = ConvertService.ConvertToString(item["area_code"]);
                goodsInfo.total_price = ConvertService.ConvertToDecimal(item["total_price"]);
                goodsInfo.pay_money = ConvertService.ConvertToString(item["pay_money"]);
                goodsInfo.received_price = ConvertService.ConvertToString(item["received_price"]);
                goodsInfo.coupon = ConvertService.ConvertToString(item["coupon"]);
                goodsInfo.yunji_coupon = ConvertService.ConvertToString(item["yunji_coupon"]);
                goodsInfo.shop_coupon = ConvertService.ConvertToString(item["shop_coupon"]);
                goodsInfo.merge_price = ConvertService.ConvertToString(item["merge_price"]);
                goodsInfo.meet_subtract = ConvertService.ConvertToString(item["meet_subtract"]);
                goodsInfo.subtract = ConvertService.ConvertToString(item["subtract"]);
                goodsInfo.yunji_currency = ConvertService.ConvertToString(item["yunji_currency"]);
                goodsInfo.logistic_price = ConvertService.ConvertToDecimal(item["logistic_price"]);
                goodsInfo.tax_price = ConvertService.ConvertToString(item["tax_price"]);
                goodsInfo.correct_price = ConvertService.ConvertToString(item["correct_price"]);
                info.goodsList.Add(goodsInfo);
            }
            return info;
        }
        #endregion
    }
}
