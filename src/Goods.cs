/*
 * Downloads all of a customer's Yunji listings into the local online-goods table. GetOnlineGoods
 * pages through the SKU list, and MapMainInfoToOnlineGoodsDataTable turns each page into rows and
 * reports the total. FillSkuInfo then makes one price call and one inventory call per row to
 * complete each row. DownLoadGoods saves the table only when it has rows. Any failure in parsing
 * or in an API call is logged with the raw response and rethrown up to DownLoadGoods, which turns
 * it into Code -1 with nothing saved.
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
    public class Goods : IGoods
    {
        public string KSCustomer_ID { get; set; }

        public Goods(string ksCustomer_ID)
        {
            KSCustomer_ID = ksCustomer_ID;
        }

        private ApiInfo _apiInfo;

        /// <summary>
        /// Fetched on first use for the customer ID given to the constructor and reused for every
        /// request this instance makes.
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
        private ApiClient _apiClient;
        /// <summary>
        /// Uses the ApiClient type, built once from apiInfo and reused across all paging and
        /// per-SKU calls.
        /// </summary>
        private ApiClient apiClient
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
                // Builds the whole table before saving, so a failure on any page or SKU reaches
                // the catch and SaveOnLineGoods is never called.
                DataTable dtOnlineGoods = GetOnlineGoods();
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.SaveOnLineGoods(dtOnlineGoods);

                    apiResult.Code = 1;
                }
                else
                {
                    // An empty download is only logged; apiResult keeps its default Code rather
                    // than 1 or -1.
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
            // The parameterless overload runs the same full download.
            DownLoadGoods(null, null);
        }

        private DataTable GetOnlineGoods()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.CreateOnlineGoodsTB();
            int pgNum = 1;//当前页
            int pgSize = 30;//每页多少条
            // Requests 30 SKUs per page and stops once the pages fetched cover the total from the
            // latest response. With total 65, pages 1 and 2 cover 30 and 60, and page 3 reaches 90
            // and ends the loop after three calls. With total 0 the first call ends it.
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
            // Price and stock are fetched only when at least one row was mapped.
            if (dtOnlineGoods.Rows.Count > 0)
            {
                //货品库存 & 价格 信息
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
                // A response counts as good only with flag success and code 000, and even then a
                // sub_code or sub_message turns it into a failure.
                if (ConvertService.ConvertToString(json["flag"]) == "success" && ConvertService.ConvertToString(json["code"]) == "000")
                {
                    if (json["sub_code"] != null
                       || json["sub_message"] != null)
                        throw new Exception("下载货品失败:" + ConvertService.ConvertToString(json["sub_message"]));

                    // The out total drives the paging loop; returning early at zero adds no rows
                    // and makes the caller stop.
                    total = ConvertService.ConvertToInt(json["total"]);
                    if (total == 0)
                    {
                        return;
                    }
                    if (json["skus"] == null)
                        throw new Exception("不包含结点‘skus’");
                    JToken items = json["skus"];
                    // Each SKU becomes one row stamped with this customer's ID. WebBarcodeNum
                    // holds vsku_no, the key FillSkuInfo uses for its price and stock calls.
                    foreach (var item in items)
                    {
                        DataRow drOnlineGoods = dtOnlineGoods.NewRow();
                        drOnlineGoods["KSCustomer_ID"] = KSCustomer_ID;
                        drOnlineGoods["WebGoods_No"] =
                            ConvertService.ConvertToString(item["spu_code"]);
                        drOnlineGoods["WebGoods_Name"] =
                            ConvertService.ConvertToString(item["item_name"]);
                        drOnlineGoods["WebGoodsNum"] =
                            ConvertService.ConvertToString(item["item_id"]);
                        drOnlineGoods["Barcode"] =
                            ConvertService.ConvertToString(item["bar_code"]);
                        drOnlineGoods["WebBarcodeNum"] =
                            ConvertService.ConvertToString(item["vsku_no"]);
                        drOnlineGoods["Properties"] =
                            ConvertService.ConvertToString(item["properties"]);
                        // 状态: 1在售, 2下架
                        if (ConvertService.ConvertToString(item["status"]) == "1")
                        {
                            // Stores the lower-cased enum name; a status other than 1 or 2 matches
                            // neither branch and leaves GoodsStatus at the table's default.
                            drOnlineGoods["GoodsStatus"] = OnlineGoodsStatus.Onsale.ToString().ToLower();
                        }
                        else if (ConvertService.ConvertToString(item["status"]) == "2")
                        {
                            drOnlineGoods["GoodsStatus"] = OnlineGoodsStatus.Instock.ToString().ToLower();
                        }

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
                // Logs the raw page JSON with the exception, then rethrows so GetOnlineGoods and
                // DownLoadGoods abort.
                Log.Instance.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// Makes two sequential requests per row, price then stock, both keyed on WebBarcodeNum, so
        /// 100 rows cost 200 calls; an exception from either mapper stops the loop.
        /// </summary>
        private void FillSkuInfo(ref DataTable dtOnlineGoods)
        {
            //按每批次次查询客户自定义商户编码（skuno）对应的库存、售价信息  
            foreach (DataRow drOnlineGoods in dtOnlineGoods.Rows)
            {
                //价格
                string resp = apiClient.GetGoodsPriceDetail(ConvertService.ConvertToString(drOnlineGoods["WebBarcodeNum"]));
                //设置主信息
                MapGoodsPriceToOnlineGoodsDataTable(resp, drOnlineGoods);

                //库存
                resp = apiClient.GetGoodsQuantityDetail(ConvertService.ConvertToString(drOnlineGoods["WebBarcodeNum"]));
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
                    // Only the first success_list entry is read, and its market_price becomes the
                    // row's Price.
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
                // Unlike the price check, this one does not examine sub_code or sub_message.
                if (ConvertService.ConvertToString(json["flag"]) == "success" && ConvertService.ConvertToString(json["code"]) == "000")
                {
                    JToken items = json["sku_inventorys"];
                    // Reads the first sku_inventorys entry and copies qty, order_qty and sale_qty
                    // into the three quantity columns.
                    item["WebQuantity"] = ConvertService.ConvertToString(items[0]["qty"]);
                    item["WebOrderOccucyQuantity"] = ConvertService.ConvertToString(items[0]["order_qty"]);
                    item["WebActivityOccucyQuantity"] = ConvertService.ConvertToString(items[0]["sale_qty"]);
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
