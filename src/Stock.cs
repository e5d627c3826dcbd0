/*
 * Pushes one merchant's local stock quantities to the Yunji platform, can put listed goods on sale
 * afterwards, and logs each platform call. UpLoadStock runs a pre-download inventory step and
 * downloads recent orders. It then reads the stock rows, adjusts them with ReduceYunjiOrderOccupy
 * and calls UploadStock for each row. When the merchant's AutoOnSale option is set, it also calls
 * AutoOnSale for each listed good. Both per-item methods reach the platform through the lazily
 * built apiClient and save a KS2_StockLog in finally, while progress is published to CommonGlobal
 * under a guid and removed when the run ends.
 */
using System;
using System.Linq;
using Torvoza.Kingshop.Api.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Api.Common;
using System.Data;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Entity;

using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.Api.Yunji
{
  public class Stock : IStock
  {
    /// <summary>
    /// Cached merchant API settings, filled on the first read of apiInfo and kept for the life of
    /// the instance.
    /// </summary>
    private ApiInfo _apiInfo;
    private ApiClient _apiClient;

    #region 商户ID
    /// <summary>
    /// Merchant key used for the API settings lookup, option reads, order download and the DAL
    /// calls. Set it before apiInfo or apiClient is first read, because the cached values are not
    /// rebuilt if it changes later.
    /// </summary>
    public string KSCustomer_ID { get; set; }
 
    #endregion

    #region 构造函数
    public Stock()
    {
    }

    public Stock(string _KSCustomer_ID)
    {
      this.KSCustomer_ID = _KSCustomer_ID;
    }
    #endregion

    #region 属性
    private ApiInfo apiInfo          //API商户实体对象
    {
                   get { 
                       if(_apiInfo==null)
                       {
                           // The lookup is retried on a later read only if it returned null, since
                           // the check is on null.
                           _apiInfo = new Api.Common.Common().GetApiInfo(KSCustomer_ID);
                       }
                       return _apiInfo;}

    }

    private ApiClient apiClient      //API登录接口对象
    {
      get
      {
        if (_apiClient == null)
        {
          // Built from apiInfo, so the first read of apiClient also triggers the API settings
          // lookup.
          _apiClient = new ApiClient(apiInfo);
        }
        return _apiClient;
      }
    }
    #endregion
    #region 方法
    #region 同步库存
    /// <summary>
    /// Progress is counted in units of input rows: with 10 barcodes, reported progress climbs
    /// toward 10.
    /// </summary>
    public void UpLoadStock(DataTable dtBarcode)
    {
      // Stays empty when dtBarcode is null or has no rows; progress is then published under the
      // empty key, and finally skips removing it.
      string guid = "";
      try
      {
        int totalCount = 0;
        if (dtBarcode != null && dtBarcode.Rows.Count > 0)
        {
          totalCount = dtBarcode.Rows.Count;
          if (dtBarcode.Columns.Contains("guid"))
          {
            // Taken from the first row, so progress is published under the key the caller
            // supplied.
            guid = dtBarcode.Rows[0]["guid"].ToString();
          }
          else {
            guid = Guid.NewGuid().ToString();
          }
        }
 
        double progress = 0;
        
        // The progress weights add up to totalCount. Order occupancy takes 20%, then upload takes
        // 60% and on-sale 20% when auto on-sale applies, or upload takes 80% otherwise. Example:
        // 10 rows with auto on-sale give 2 + 6 + 2 = 10.
        double addOrOccupyProgress = 0.2 * totalCount;

        double uploadStockProgress = 0;
        double onSaleProgress = 0;
        // This step and the order download both finish before GetKSStock and
        // ReduceYunjiOrderOccupy run below.
        new Torvoza.Kingshop.Api.Common.Common().StockInventoryBeforeDownOrder(new Yunji.Order(), this.KSCustomer_ID);
        Order order = new Order();
        order.KSCustomer_ID = KSCustomer_ID;
        string lastTime = new Torvoza.Kingshop.Dal.KS2_OptionsProcess().GetOptionsData(this.KSCustomer_ID,"LastAutoOrderTime");
        // With no saved LastAutoOrderTime, start and end are both DateTime.Now.
        order.DownloadRealTimeOrder(string.IsNullOrEmpty(lastTime)?DateTime.Now:ConvertService.ConvertToDateTime(lastTime), DateTime.Now);//下载订单

        Torvoza.Kingshop.Dal.KS2_StockSync stockSyncDal = new Torvoza.Kingshop.Dal.KS2_StockSync();
        DataSet ds = stockSyncDal.GetStockScaleOptionsByKSCustomer_ID(this.KSCustomer_ID);
        // Because of &&, Tables[1] is read only when Tables[0] has rows; the same check later ends
        // the run before the on-sale stage.
        if (ds.Tables[0].Rows.Count > 0 && Convert.ToBoolean(ds.Tables[1].Rows[0]["AutoOnSale"]))
        {
          uploadStockProgress = 0.6 * totalCount;
          onSaleProgress = 0.2 * totalCount;
        }
        else {
           uploadStockProgress = 0.8 * totalCount;
        }



        DataSet dsGoods = stockSyncDal.GetKSStock(KSCustomer_ID,dtBarcode);

        dsGoods = new Torvoza.Kingshop.Dal.KS2_RetailOrderProcess().ReduceYunjiOrderOccupy(this.KSCustomer_ID,dsGoods);

        progress = progress + addOrOccupyProgress;
        // Floor drops the fraction, e.g. 0.2 × 7 rows = 1.4 is reported as 1.
        CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));

        if (dsGoods.Tables.Count > 0)
        {
          #region 同步库存
   
          bool isAutoUpdate = false;
          // Only a null table counts as automatic; an empty table is logged as manual.
          if (null == dtBarcode) isAutoUpdate = true;
          double singleStockProgress = 0;
          if (dsGoods.Tables[0].Rows.Count > 0)
          {
            // Example: an upload weight of 6 over 3 stock rows gives 2 per row, so progress goes
            // 2, 4, 6, 8.
            singleStockProgress = uploadStockProgress / dsGoods.Tables[0].Rows.Count;
          }
          else
          {
            // With no stock rows, the whole upload share is added at once so progress still
            // reaches its later totals.
            progress = progress + uploadStockProgress;
            CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));
          }
 
          foreach (DataRow dr in dsGoods.Tables[0].Rows)
          {

            // One platform call per row; a failure is logged inside UploadStock and the loop moves
            // on to the next row.
            bool isTrue = UploadStock(dr["KSCustomer_ID"].ToString(), dr["Barcode"].ToString(), dr["WebGoods_Name"].ToString(), dr["WebGoods_No"].ToString(), dr["WebGoodsNum"].ToString(), dr["WebBarcodeNum"].ToString(), ConvertService.ConvertToInt(dr["WebOrderOccucyQuantity"]), Convert.ToInt32(dr["Quantity"]), isAutoUpdate);
            if (isTrue)
            {
              // Only successful rows have their in-memory WebQuantity and LastSyncQuantity set to
              // Quantity before the table is saved below.
              dr["WebQuantity"] = dr["Quantity"];
              dr["LastSyncQuantity"] = dr["Quantity"];
            }
        
            progress = progress + singleStockProgress;
            CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));
          }

          // Receives the whole row table, including rows whose upload failed and so kept their
          // earlier values.
          new Torvoza.Kingshop.Dal.KS2_OnlineGoods().UpdateWebQuantity(KSCustomer_ID, dsGoods.Tables[0]);

          // With no stock-scale option rows there is no AutoOnSale flag to read, so the run ends
          // here; finally still clears progress.
          if (ds.Tables[0].Rows.Count == 0) return;

          #endregion

          #region 自动上架
          if (Convert.ToBoolean(ds.Tables[1].Rows[0]["AutoOnSale"]))
          {
            // The on-sale stage works from rows looked up by barcode from the uploaded stock
            // table.
            DataTable dtWebGoodsNum = new Torvoza.Kingshop.Dal.KS2_OnlineGoods().GetWebGoodsNumByBarcode(dsGoods.Tables[0]);
            double singleOnSaleProgress = 0;
            if (dtWebGoodsNum.Rows.Count > 0)
            {
              singleOnSaleProgress = onSaleProgress / dtWebGoodsNum.Rows.Count;
            }
            else
            {
              progress = progress + onSaleProgress;
              CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));
            }
            foreach (DataRow dr in dtWebGoodsNum.Rows)
            {
              // Goods with zero or negative WebQuantity are skipped but still advance progress.
              if (Convert.ToInt32(dr["WebQuantity"]) > 0)
              {
                AutoOnSale(dr["KSCustomer_ID"].ToString(), dr["Barcode"].ToString(), dr["WebGoods_Name"].ToString(), dr["WebGoods_No"].ToString(), dr["WebGoodsNum"].ToString(), Convert.ToInt32(dr["WebQuantity"]), isAutoUpdate);
              }
        
              progress = progress + singleOnSaleProgress;
              CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));
            }
          }
          #endregion
        }

      }
      finally {
        // Runs on success, early return and exception, so a published progress entry is cleared
        // when the run exits.
        if (!string.IsNullOrEmpty(guid))
        {
          CommonGlobal.RemoveStockProgressDic(guid);
        }
      }
    }

    /// <summary>
    /// 上传库存
    /// </summary>
    private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity, bool IsAutoUpdate)
    {
      // The log entry starts as a success and is switched to failure on each failure path; finally
      // saves it whatever the outcome.
      Torvoza.Kingshop.Entity.KS2_StockLog stockLog = new Torvoza.Kingshop.Entity.KS2_StockLog();

      stockLog.Barcode = barcode;
      stockLog.FailMessage = "同步库存成功!";
      stockLog.IsSuccess = true;
      stockLog.KSCustomer_ID = ksCustomer_ID;
      stockLog.LastUpdateTime = DateTime.Now;
      stockLog.OnlineQuantity = webQuantity;
      stockLog.SyncType = IsAutoUpdate ? "自动同步" : "手工同步";
      stockLog.UpdateQuantity = quantity;
      stockLog.WebGoods_Name = webGoods_Name;
      stockLog.WebGoods_No = webGoods_No;
      string json = string.Empty;
      try
      {
        // Negative stock is sent as 0, but the log's UpdateQuantity keeps the original value, e.g.
        // -3 is logged as -3 and sent as 0.
        if (quantity < 0) { quantity = 0; }
        json = apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, quantity);
        // A response that is not a JSON object yields null here; indexing it then throws, and the
        // catch records a failure.
        JObject jo = JsonConvert.DeserializeObject(json) as JObject;

        // Success needs both flag "success" and code "000"; either mismatch fails the row with the
        // platform's message.
        if (ConvertService.ConvertToString(jo["flag"])!="success"||ConvertService.ConvertToString(jo["code"])!="000")
        {
            stockLog.IsSuccess = false;
            stockLog.FailMessage = "同步库存失败，原因：" + ConvertService.ConvertToString(jo["message"]);
            return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        stockLog.IsSuccess = false;
        // The full exception text, stack trace included, goes into the log message.
        stockLog.FailMessage = "同步库存失败，原因：" + ex.ToString();
        return false;
      }
      finally
      {
        // Saved after the return value is fixed, for success, API failure and exception alike.
        new Torvoza.Kingshop.Dal.KS2_StockLog().SaveStockLog(stockLog);
      }
    }

    /// <summary>
    /// 自动上架
    /// </summary>
    private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity, bool IsAutoUpdate)
    {
      Torvoza.Kingshop.Entity.KS2_StockLog stockLog = new Torvoza.Kingshop.Entity.KS2_StockLog();
      stockLog.Barcode = barcode;
      stockLog.FailMessage = "自动上架成功!";
      stockLog.IsSuccess = true;
      stockLog.KSCustomer_ID = ksCustomer_ID;
      stockLog.LastUpdateTime = DateTime.Now;
      stockLog.OnlineQuantity = webQuantity;
      stockLog.SyncType = IsAutoUpdate ? "自动同步" : "手工同步";
      stockLog.WebGoods_Name = webGoods_Name;
      stockLog.WebGoods_No = webGoods_No;
      string json = string.Empty;
      try
      {
        // The local status is set to onsale only after the checks below pass.
        json = apiClient.UpdateGoodsStatus(webGoodsNum, "0");

        JObject jo = JsonConvert.DeserializeObject(json) as JObject;


        if(ConvertService.ConvertToString(jo["flag"])!="success"||ConvertService.ConvertToString(jo["code"])!="000")
        {
            stockLog.IsSuccess = false;
            stockLog.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(jo["message"]);
            return false;
        }

        // Even when flag and code report success, any sub_code or sub_message in the response
        // counts as a failure.
        if (jo["sub_code"] != null || jo["sub_message"] != null)
        {
            stockLog.IsSuccess = false;
            stockLog.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(jo["sub_message"]);
            return false;
        }

        // Uses the instance KSCustomer_ID, not the ksCustomer_ID parameter that fills the log.
        new Torvoza.Kingshop.Dal.KS2_OnlineGoods().UpdateGoodsStatusByWebGoodsNum(webGoodsNum, KSCustomer_ID,"onsale");
        return true;
      }
      catch (Exception ex)
      {
        stockLog.IsSuccess = false;
        stockLog.FailMessage = "自动上架失败，原因：" + ex.ToString();
        return false;
      }
      finally
      {
        new Torvoza.Kingshop.Dal.KS2_StockLog().SaveStockLog(stockLog);
      }
    }
    #endregion
    #endregion
    #region IStock 成员---没有开发

    public void UpO2oLoadStock(string O2oCustomerID, DataTable dtBarcode)
    {
        throw new NotSupportedException();
    }

    #endregion
  }
}
