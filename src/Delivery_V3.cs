/*
 * Sends the shipment details of one platform order to the Yunji API and records the outcome.
 * DeliverySend reads the order and its goods rows from the database and maps the logistics ID to a
 * platform express code. It then posts one shipment entry per goods row through a lazily built
 * ApiClient_V3 and checks both the overall and the per-item success flags. Only a full success
 * advances the order's process status, and every path, including early returns and rethrown
 * exceptions, passes through the finally block that writes an upload log row. Whole-order delivery
 * is declined outright.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Entity;
using Torvoza.Core;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Newtonsoft.Json;

namespace Torvoza.Kingshop.Api.Yunji
{
    public class Delivery_V3 : IDelivery
    {
        public string KSCustomer_ID { get; set; }
        public Delivery_V3(string ksCustomer_ID)
        {
            KSCustomer_ID = ksCustomer_ID;
        }

        private ApiInfo _apiInfo;
        /// <summary>
        /// Loaded on first access for the customer ID set in the constructor, then cached for the
        /// life of this instance, so one lookup serves every later call.
        /// </summary>
        private ApiInfo apiInfo
        {
            get
            {
                if (_apiInfo == null)
                {
                    _apiInfo = new Common.Common().GetApiInfo(KSCustomer_ID);
                }
                return _apiInfo;
            }
        }
        private ApiClient_V3 _apiClient;
        /// <summary>
        /// Built once from apiInfo, which runs that lookup first if it has not run yet.
        /// </summary>
        private ApiClient_V3 apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient_V3(apiInfo);
                }
                return _apiClient;
            }
        }

        public ApiResult DeliverySend(DeliveryInfo info, bool Auto, bool isReSend = false)
        {
            KS2_RetailOrderDelivery dalDelivery = new KS2_RetailOrderDelivery();
            ApiResult apiResult = new ApiResult() { Code = 1 };
            // Starts true and is cleared on every failure path; the finally block logs this value
            // as the delivery outcome.
            bool bDeliver = true;
            string GoodsOrderResult = "";
            try
            {
                DataSet dsDelivery = new KS2_RetailOrder().OtherSelectDeliveryByID(info.RetailOrderID, info.EOrderID);
                if (dsDelivery.Tables.Count == 0 || dsDelivery.Tables[0].Rows.Count == 0)
                {
                    apiResult.Code = -1;
                    apiResult.Msg = "找不到符合的订单";
                    // The throw lands in the catch below, which logs and rethrows, so the caller
                    // gets an exception rather than this apiResult, while finally still logs a
                    // failed upload.
                    throw new Exception("找不到符合的订单");
                }
                DataSet dsGoods = dalDelivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID, info.IsForceDeliver);
                if (dsGoods.Tables[0].Rows.Count <= 0)
                {
                    apiResult.Code = -1;
                    apiResult.Msg = "找不到要发货的货品信息";
                    throw new Exception("找不到要发货的货品信息");
                }

                DataTable dt = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
                DataRow[] drs = dt.Select("PlatformID=33");
                // Falls back to the raw logistics ID when no row with PlatformID 33 exists, so the
                // API then receives the internal ID as the express code.
                string expressName = info.LogisticsID;
                if (drs.Length > 0)
                {
                    //如果ID映射到对应平台的物流公司，则取对应的物流公司Code
                    expressName = drs[0]["PlatformCode"].ToString();
                }

                var itemData = new List<object>();
                // Builds one shipment per goods row, each with the same express number and code;
                // an order with two goods rows posts two entries under one tracking number.
                foreach (DataRow row in dsGoods.Tables[0].Rows)
                {
                    itemData.Add(new
                    {
                        trade_order_detail_id = ConvertService.ConvertToString(row["EOrderGoodsID"]),
                        vsku_no = ConvertService.ConvertToString(row["BarCode"]),
                        item_cnt = ConvertService.ConvertToString(row["Quantity"]),
                        express_no = info.ExpressNo,
                        express_code = expressName
                    });
                }

                var data = new {
                    trade_order_id = info.EOrderID,
                    shipments = itemData
                };

                string postData = JsonConvert.SerializeObject(data);
                //调信息接口
                // Kept before parsing so the raw response is still logged and stored when parsing
                // or the checks below throw.
                GoodsOrderResult = apiClient.Delivery(postData);

                JObject json = JsonConvert.DeserializeObject(GoodsOrderResult) as JObject;
                // Both flag and code must match; any other response goes to the else branch. A
                // body that is not a JSON object fails on this line or the one above and ends up
                // in the catch.
                if (ConvertService.ConvertToString(json["flag"]) == "success" && ConvertService.ConvertToString(json["code"]) == "000")
                {
                    //成功
                    string errMsg = "";
                    // A success response without data counts as fully shipped; with data, each
                    // entry's is_success is checked and every failing line's detail ID and message
                    // is appended.
                    if (json["data"] != null)
                    {
                        foreach (JToken item in json["data"])
                        {
                            if (!ConvertService.ConvertToBool(item["is_success"]))
                            {
                                bDeliver = false;

                                errMsg += "EOrderGoodsID:" + ConvertService.ConvertToString(item["trade_order_detail_id"]) + ",错误描述:" + ConvertService.ConvertToString(item["message"]) + "；";
                            }
                        }
                        if (!bDeliver)
                        {
                            apiResult.Code = -1;
                            apiResult.Msg = string.Format("云集发货接口失败[{0}],expressName:{1},express_no:{2}", info.EOrderID, expressName, info.ExpressNo) + "。" + errMsg;
                            // Returns Code -1 without touching the process status; finally still
                            // runs and logs the upload as failed.
                            return apiResult;
                        }
                    }
                }
                else
                {
                    bDeliver = false;

                    string errMsg = string.Format("云集发货接口失败[{0}],错误描述：{1},expressName:{2},express_no:{3}", info.EOrderID, ConvertService.ConvertToString(json["sub_message"]), expressName, info.ExpressNo);
                    throw new Exception(errMsg);
                }

                // Reached only when the call and every per-item result succeeded.
                new KS2_RetailOrderProcess().UpdataOperatorStatusByEOrderID(info.RetailOrderID, 5);
            }
            catch (Exception ex)
            {
                bDeliver = false;
                // Puts the exception text in front of the raw response, so the log and the upload
                // record hold both the cause and what the API returned.
                string rawResult = GoodsOrderResult;
                GoodsOrderResult = ex.ToString();
                GoodsOrderResult = GoodsOrderResult + "\n 返回数据:" + rawResult;
                Log.Instance.SaveLog("Yunji.DeliverySend", GoodsOrderResult);
                throw;
            }
            finally
            {
                var data = new
                {
                    EOrderID = info.EOrderID,
                    LogisticsID = info.LogisticsID,
                    ExpressNo = info.ExpressNo
                };
                // Logs a compact summary of the identifiers rather than the posted body, paired
                // with the success flag and either the raw response or the failure text built in
                // catch.
                string RequestData = JsonConvert.SerializeObject(data);
                //写入日志表
                dalDelivery.InsertOrderStatusUploadLogAsync(info.EOrderID, bDeliver, RequestData, GoodsOrderResult);
            }

            return apiResult;
        }

        public void WaybillSend(DeliveryInfo info)
        {
        }
        /// <summary>
        /// 整单发货
        /// </summary>
        /// <param name="info"></param>
        public ApiResult WholeOrderDelivery(DeliveryInfo info, bool Auto, bool isReSend = false)
        {
            // Always reports code -500 and makes no API call.
            ApiResult apiResult = new ApiResult();
            apiResult.Code = -500;
            apiResult.Msg = "不支持整单同一包裹发货";
            return apiResult;
        }
    }
}
