/*
 * Downloads a customer's Yunji SKUs into the local online-goods table through ApiClient_V3, whose
 * list responses nest total and items under a data node. GetOnlineGoods pages through the list,
 * and MapMainInfoToOnlineGoodsDataTable fills in barcode, vsku_no and properties for each SKU.
 * FillSkuInfo then makes one inventory call per row, which also supplies the item ID.
 * DownLoadGoods saves only a non-empty table. An exception from any page or SKU is logged with its
 * raw JSON, rethrown, and reported as Code -1 without saving.
 */
using System;
using System.Data;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Entity;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Torvoza.Kingshop.Api.Yunji
{
    public class Goods_V3 : IGoods
    {
        public string KSCustomer_ID { get; set; }

        public Goods_V3(string ksCustomer_ID)
        {
            KSCustomer_ID = ksCustomer_ID;
        }

        private ApiInfo _apiInfo;

        /// <summary>
        /// Loaded once for the constructor's customer ID and cached for later requests.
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
        /// Built lazily from apiInfo and shared by the paging and per-SKU inventory calls.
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

        private KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        /// <summary>
        /// 全量更新线上商品
        /// </summary>
        /// <param name="dtBarcode"></param>
        /// <param name="extendJson"></param>
        public ApiResult DownLoadGoods(DataTable dtBarcode, string extendJson)
        {
            ApiResult apiResult = new ApiResult();
            try
            {
                // The table is complete before SaveOnLineGoods runs, so any failure while building
                // it skips saving entirely.
                DataTable dtOnlineGoods = GetOnlineGoods();
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.SaveOnLineGoods(dtOnlineGoods);

                    apiResult.Code = 1;
                }
                else
                {
                    // No rows means only a log entry; apiResult keeps its default Code.
                    Log.Instance.SaveLog(DateTime.Now.ToString() + "云集下载商品:", "未下载到任何商品信息");
                }
                return apiResult;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("线上商品下载", ex);
                apiResult.Code = -1;
                return apiResult;
            }
        }
        /// <summary>
        /// 全量更新线上商品
        /// </summary>
        public void DownLoadGoods()
        {
            DownLoadGoods(null, null);
        }

        private DataTable GetOnlineGoods()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.CreateOnlineGoodsTB();
            int pgNum = 1;//当前页
            int pgSize = 30;//每页多少条
            // Paging stops when pgNum times 30 reaches the latest total. For example, total 31
            // takes pages 1 and 2, since 30 is below 31 and 60 is not.
            while (true)
            {
                int total;
                string resp = apiClient.GetGoodsList("1", pgSize, pgNum);
                //设置主信息
                MapMainInfoToOnlineGoodsDataTable(resp, ref dtOnlineGoods, out total);
                if (pgNum * pgSize >= total)
                    break;
                pgNum++;
            }
            // Inventory lookups run only when the list produced rows.
            if (dtOnlineGoods.Rows.Count > 0)
            {
                //货品库存信息
                FillSkuInfo(ref dtOnlineGoods);
            }
            return dtOnlineGoods;
        }

        private void MapMainInfoToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            total = 0;
            try
            {
                JObject json = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (ConvertService.ConvertToString(json["flag"]) == "success" && ConvertService.ConvertToString(json["code"]) == "000")
                {
                    // Flag success and code 000 are not enough on their own: a sub_code or
                    // sub_message still raises a failure.
                    if (json["sub_code"] != null
                       || json["sub_message"] != null)
                        throw new Exception("下载货品失败:" + ConvertService.ConvertToString(json["sub_message"]));

                    // Total and items come from the data node; a missing data node makes these
                    // indexers throw, which the catch logs and rethrows.
                    total = ConvertService.ConvertToInt(json["data"]["total"]);
                    if (total == 0)
                    {
                        return;
                    }
                    // A nonzero total with no items node is treated as a failure rather than an
                    // empty page.
                    if (json["data"]["items"] == null)
                        throw new Exception("不包含结点‘data.items’");
                    JToken items = json["data"]["items"];
                    foreach (var item in items)
                    {
                        // Only barcode, vsku_no and properties are set here. WebGoodsNum and the
                        // quantity columns wait for the inventory call, and no status or name is
                        // mapped.
                        DataRow drOnlineGoods = dtOnlineGoods.NewRow();
                        drOnlineGoods["KSCustomer_ID"] = KSCustomer_ID;
                        drOnlineGoods["Barcode"] =
                            ConvertService.ConvertToString(item["bar_code"]);
                        drOnlineGoods["WebBarcodeNum"] =
                            ConvertService.ConvertToString(item["vsku_no"]);
                        drOnlineGoods["Properties"] =
                            ConvertService.ConvertToString(item["properties"]);

                        dtOnlineGoods.Rows.Add(drOnlineGoods);
                    }
                }
                else
                {
                    throw new Exception("下载货品失败:" + ConvertService.ConvertToString(json["message"]));
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// Makes one inventory request per row, keyed on WebBarcodeNum; no price request is made,
        /// so Price keeps the table's default.
        /// </summary>
        private void FillSkuInfo(ref DataTable dtOnlineGoods)
        {
            //按每批次次查询客户自定义商户编码（skuno）对应的库存信息  
            foreach (DataRow drOnlineGoods in dtOnlineGoods.Rows)
            {
                //库存
                string resp = apiClient.GetGoodsQuantityDetail(ConvertService.ConvertToString(drOnlineGoods["WebBarcodeNum"]));
                //设置主信息
                MapGoodsQtyToOnlineGoodsDataTable(resp, drOnlineGoods);
            }
        }

        private void MapGoodsPriceToOnlineGoodsDataTable(string jsonStr, DataRow item)
        {
            try
            {
                JObject json = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (ConvertService.ConvertToString(json["flag"]) == "success" && ConvertService.ConvertToString(json["code"]) == "000")
                {
                    if (json["sub_code"] != null
                       || json["sub_message"] != null)
                        throw new Exception("下载货品失败:" + ConvertService.ConvertToString(json["sub_message"]));

                    JToken items = json["success_list"];
                    item["Price"] = ConvertService.ConvertToString(items[0]["market_price"]);
                }
                else
                {
                    throw new Exception("下载货品失败:" + ConvertService.ConvertToString(json["message"]));
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("SKU信息转换", ex, jsonStr);
                throw;
            }
        }

        private void MapGoodsQtyToOnlineGoodsDataTable(string jsonStr, DataRow item)
        {
            try
            {
                JObject json = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (ConvertService.ConvertToString(json["flag"]) == "success" && ConvertService.ConvertToString(json["code"]) == "000")
                {
                    // Reads the first entry under data.sku_inventorys, taking item_id as
                    // WebGoodsNum along with qty, order_qty and sale_qty.
                    JToken items = json["data"]["sku_inventorys"];
                    item["WebGoodsNum"] = ConvertService.ConvertToString(items[0]["item_id"]);
                    item["WebQuantity"] = ConvertService.ConvertToString(items[0]["qty"]);
                    item["WebOrderOccucyQuantity"] = ConvertService.ConvertToString(items[0]["order_qty"]);
                    item["WebActivityOccucyQuantity"] = ConvertService.ConvertToString(items[0]["sale_qty"]);
                }
                else
                {
                    // The exception text joins message and sub_message, so either part of the
                    // platform's error shows in the log.
                    throw new Exception("下载货品失败:" + ConvertService.ConvertToString(json["message"]) + ";" + ConvertService.ConvertToString(json["sub_message"]));
                }
            }
            catch (Exception ex)
            {
                // Logs the raw inventory JSON and rethrows, ending the download at the first
                // failing SKU.
                Log.Instance.SaveLog("SKU信息转换", ex, jsonStr);
                throw;
            }
        }

        public ApiResult DownLoadGoodsRelate(string extendJson)
        {
            throw new NotImplementedException();
        }

        public void DownLoadO2oGoods(string O2oCustomerID)
        {
        }


        public ApiResult Upload(DataTable dtGoods)
        {
            throw new NotImplementedException();
        }
    }
}
