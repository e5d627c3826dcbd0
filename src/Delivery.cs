/*
 * Ships one order to the platform. DeliverySend loads the order and its goods from the local
 * database, maps the logistics company to the platform's code, and posts one line per goods row
 * through ApiClient.Delivery. It then checks both the overall reply and each line's result.
 * apiInfo and apiClient are created from KSCustomer_ID on first use and reused afterwards. Every
 * attempt, whatever its outcome, ends by writing an upload log with the result and the raw reply
 * or error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Entity;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.Yunji
{
    public class Delivery : IDelivery
    {
        private ApiInfo _apiInfo;
        private ApiClient _apiClient;
        public string KSCustomer_ID { get; set; }

        public Delivery(string ksCustomer_ID)
        {
            this.KSCustomer_ID = ksCustomer_ID;
        }

        /// <summary>
        /// Loaded on first access, so the database lookup runs at most once per instance.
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

        /// <summary>
        /// Built on first access from apiInfo. It uses the 2.0 ApiClient, not ApiClient_V3.
        /// </summary>
        ApiClient apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient(apiInfo);
                }
                return _apiClient;
            }
        }

        /// <summary>
        /// Returns Code 1 on full success, and Code -1 with per-line messages when the platform
        /// accepted the request but rejected some lines. Every other failure is logged and thrown.
        /// </summary>
        public ApiResult DeliverySend(DeliveryInfo info, bool Auto, bool isReSend = false)
        {
            KS2_RetailOrderDelivery dalDelivery = new KS2_RetailOrderDelivery();

            ApiResult myresult = new ApiResult();
            myresult.Code = 1;

            // Read by the finally block to record whether the upload succeeded.
            bool isSucess = true;
            string rel = "";
            try
            {
                var orderList = new KS2_RetailOrder().OtherSelectDeliveryByID(info.RetailOrderID, info.EOrderID);
                // Code and Msg are set, but the exception that follows means the caller sees only
                // the thrown error.
                if (orderList.Tables.Count == 0 || orderList.Tables[0].Rows.Count == 0)
                {
                    myresult.Code = -1;
                    myresult.Msg = "找不到符合的订单";
                    throw new Exception("找不到符合的订单");
                }
                var result = dalDelivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID, info.IsForceDeliver);
                if (result.Tables[0].Rows.Count <= 0)
                {
                    myresult.Code = -1;
                    myresult.Msg = "找不到要发货的货品信息";
                    throw new Exception("找不到要发货的货品信息");
                }

                //获取快递公司code
                var rowLogistic = new KS2_Logistics().SelectByID(info.LogisticsID);
                // The second table holds per-platform codes. The row with PlatformID 33 supplies
                // express_name; without that row, the local LogisticsID is sent unchanged.
                var dtLogistic = rowLogistic.Tables[1];
                System.Data.DataRow[] dataRow = dtLogistic.Select("PlatformID=33");
                string expressName = info.LogisticsID;
                if (dataRow.Length > 0)
                {
                    expressName = dataRow[0]["PlatformCode"].ToString();
                }

                List<object> OrderItemList = new List<object>();

                #region Logic
                // One line per goods row, all sharing the same tracking number and express name.
                foreach (System.Data.DataRow row in result.Tables[0].Rows)
                {
                    OrderItemList.Add(new
                    {
                        trade_order_detail_id = ConvertService.ConvertToString(row["EOrderGoodsID"]),
                        barcode = ConvertService.ConvertToString(row["BarCode"]),
                        qty = ConvertService.ConvertToString(row["Quantity"]),
                        express_no = info.ExpressNo,
                        express_name = expressName
                    });
                }

                string jsonPost = JsonConvert.SerializeObject(new
                {
                    trade_order_id = info.EOrderID,
                    items = OrderItemList
                });

                rel = apiClient.Delivery(jsonPost);
                var resultObj = JsonConvert.DeserializeObject(rel) as JObject;
                // Both flag and code must match. Any other reply throws with the platform's
                // message.
                if (ConvertService.ConvertToString(resultObj["flag"]) == "success"
                    && ConvertService.ConvertToString(resultObj["code"]) == "000")
                {
                    string strErrMsg = "";
                    // When "results" is absent, the call counts as fully successful.
                    if (resultObj["results"] != null)
                    {
                        // 判断是否发货成功
                        foreach (JToken results in resultObj["results"])
                        {
                            if (!ConvertService.ConvertToBool(results["is_success"]))
                            {
                                isSucess = false;
                                strErrMsg += "EOrderGoodsID:" + ConvertService.ConvertToString(results["trade_order_detail_id"]) + ",错误描述:" + ConvertService.ConvertToString(results["message"]) + "；";
                            }
                        }
                        // A partial failure returns instead of throwing. The finally block still
                        // logs it as failed, and the status update below is skipped.
                        if (!isSucess)
                        {
                            myresult.Code = -1;
                            myresult.Msg = string.Format("云集发货接口失败[{0}],expressName:{1},express_no:{2}", info.EOrderID, expressName, info.ExpressNo) + "。" + strErrMsg;
                            return myresult;
                        }
                    }
                }
                else
                {
                    isSucess = false;
                    string error = string.Format("云集发货接口失败[{0}],错误描述：{1},expressName:{2},express_no:{3}", info.EOrderID, ConvertService.ConvertToString(resultObj["message"]), expressName, info.ExpressNo);

                    throw new Exception(error);
                }

                #endregion
                // Reached only after full success; updates the order's operator status.
                new KS2_RetailOrderProcess().UpdataOperatorStatusByEOrderID(info.RetailOrderID, 5);
            }
            catch (Exception e)
            {
                isSucess = false;
                // Keeps the platform reply after the exception text so the log shows both.
                string tmpRel = rel;
                rel = e.ToString();
                rel = rel + "\n 返回数据:" + tmpRel;
                Log.Instance.SaveLog("Yunji.DeliverySend", rel);
                throw;
            }
            finally
            {
                // Runs on success, partial failure and exception alike, logging the request
                // summary and rel with the final isSucess.
                var logData = new
                {
                    EOrderID = info.EOrderID,
                    LogisticsID = info.LogisticsID,
                    ExpressNo = info.ExpressNo
                };
                string requestData = JsonConvert.SerializeObject(logData);
                dalDelivery.InsertOrderStatusUploadLogAsync(info.EOrderID, isSucess, requestData, rel);
            }

            return myresult;
        }

        /// <summary>
        /// 不需要 云集无波次单订单推送接口给EOPS
        /// </summary>
        /// <param name="info"></param>
        public void WaybillSend(DeliveryInfo info)
        {
        }

        /// <summary>
        /// 整出库单使用同一物流单号
        /// </summary>
        /// <param name="info"></param>
        /// <param name="Auto"></param>
        public ApiResult WholeOrderDelivery(DeliveryInfo info, bool Auto, bool isReSend = false)
        {
            // Always returns this refusal without contacting the platform.
            ApiResult rel = new ApiResult();
            rel.Code = -500;
            rel.Msg = "不支持整单同一包裹发货";
            return rel;
        }


    }
}
