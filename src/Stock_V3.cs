/*
 * Pushes one merchant's stock to Yunji through ApiClient_V3, sending each row's local quantity
 * plus its order-occupied quantity, and can put listed goods on sale afterwards. UpLoadStock runs
 * the pre-download inventory step with Order_V3 and downloads orders since LastAutoOrderTime. It
 * then reads and adjusts the stock rows and calls UploadStock for each row. When AutoOnSale is
 * set, it also calls AutoOnSale for each listed good. Each per-item call saves a KS2_StockLog in
 * finally, and progress keyed by a guid goes to CommonGlobal throughout and is removed when
 * UpLoadStock exits.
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
  public class Stock_V3 : IStock
  {
    /// <summary>
    /// Holds the merchant API settings after the first apiInfo read; they are not reloaded for this
    /// instance.
    /// </summary>
    private ApiInfo _apiInfo;
    private ApiClient_V3 _apiClient;

    #region 商户ID
    /// <summary>
    /// Merchant key for every lookup and DAL call. Set it before the first API call, because
    /// apiInfo and apiClient cache what it selected.
    /// </summary>
    public string KSCustomer_ID { get; set; }
 
    #endregion

    #region 构造函数
    public Stock_V3()
    {
    }

    public Stock_V3(string _KSCustomer_ID)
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
                           _apiInfo = new Api.Common.Common().GetApiInfo(KSCustomer_ID);
                       }
                       return _apiInfo;}

    }

    private ApiClient_V3 apiClient      //API登录接口对象
    {
      get
      {
        if (_apiClient == null)
        {
          // The V3 client, built once from the cached apiInfo.
          _apiClient = new ApiClient_V3(apiInfo);
        }
        return _apiClient;
      }
    }
    #endregion
    #region 方法
    #region 同步库存
    /// <summary>
    /// A null dtBarcode marks the run as automatic for logging. A table with a guid column supplies
    /// the progress key from its first row; otherwise a new guid is made.
    /// </summary>
    public void UpLoadStock(DataTable dtBarcode)
    {
      string guid = "";
      try
      {
        int totalCount = 0;
        if (dtBarcode != null && dtBarcode.Rows.Count > 0)
        {
          // Progress is measured against the input row count, so a null or empty table leaves
          // every weight at zero.
          totalCount = dtBarcode.Rows.Count;
          if (dtBarcode.Columns.Contains("guid"))
          {
            guid = dtBarcode.Rows[0]["guid"].ToString();
          }
          else {
            guid = Guid.NewGuid().ToString();
          }
        }
 
        double progress = 0;
        
        // The weights total totalCount: occupancy 0.2, then upload 0.6 and on-sale 0.2 when auto
        // on-sale applies, or upload 0.8 otherwise. For 5 rows without auto on-sale, progress
        // reaches 1 and then 5.
        double addOrOccupyProgress = 0.2 * totalCount;

        double uploadStockProgress = 0;
        double onSaleProgress = 0;
        new Torvoza.Kingshop.Api.Common.Common().StockInventoryBeforeDownOrder(new Yunji.Order_V3(), this.KSCustomer_ID);
        Order_V3 order = new Order_V3();
        order.KSCustomer_ID = KSCustomer_ID;
        string lastTime = new Torvoza.Kingshop.Dal.KS2_OptionsProcess().GetOptionsData(this.KSCustomer_ID,"LastAutoOrderTime");
        // An empty LastAutoOrderTime makes both ends of the download range DateTime.Now.
        order.DownloadRealTimeOrder(string.IsNullOrEmpty(lastTime)?DateTime.Now:ConvertService.ConvertToDateTime(lastTime), DateTime.Now);//下载订单

        Torvoza.Kingshop.Dal.KS2_StockSync stockSyncDal = new Torvoza.Kingshop.Dal.KS2_StockSync();
        DataSet ds = stockSyncDal.GetStockScaleOptionsByKSCustomer_ID(this.KSCustomer_ID);
        // The && keeps Tables[1] from being read when Tables[0] is empty.
        if (ds.Tables[0].Rows.Count > 0 && Convert.ToBoolean(ds.Tables[1].Rows[0]["AutoOnSale"]))
        {
          uploadStockProgress = 0.6 * totalCount;
          onSaleProgress = 0.2 * totalCount;
        }
        else {
           uploadStockProgress = 0.8 * totalCount;
        }



        DataSet dsGoods = stockSyncDal.GetKSStock(KSCustomer_ID,dtBarcode);

        // Runs after the order download above, on stock read once those orders are in.
        dsGoods = new Torvoza.Kingshop.Dal.KS2_RetailOrderProcess().ReduceYunjiOrderOccupy(this.KSCustomer_ID,dsGoods);

        progress = progress + addOrOccupyProgress;
        CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));

        if (dsGoods.Tables.Count > 0)
        {
          #region 同步库存
   
          bool isAutoUpdate = false;
          // Only null counts as automatic; a supplied but empty table is logged as manual.
          if (null == dtBarcode) isAutoUpdate = true;
          double singleStockProgress = 0;
          if (dsGoods.Tables[0].Rows.Count > 0)
          {
            // Example: an upload weight of 4 over 8 rows is 0.5 per row; because of Floor,
            // reported progress rises every second row.
            singleStockProgress = uploadStockProgress / dsGoods.Tables[0].Rows.Count;
          }
          else
          {
            progress = progress + uploadStockProgress;
            CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));
          }
 
          foreach (DataRow dr in dsGoods.Tables[0].Rows)
          {

            // Sends Quantity plus WebOrderOccucyQuantity, e.g. 8 + 2 = 10; the current WebQuantity
            // is passed only for the log.
            bool isTrue = UploadStock(dr["KSCustomer_ID"].ToString(), dr["Barcode"].ToString(), dr["WebGoods_Name"].ToString(), dr["WebGoods_No"].ToString(), dr["WebGoodsNum"].ToString(), dr["WebBarcodeNum"].ToString(), ConvertService.ConvertToInt(dr["WebQuantity"]), ConvertService.ConvertToInt(dr["Quantity"])+ConvertService.ConvertToInt(dr["WebOrderOccucyQuantity"]), isAutoUpdate);
            if (isTrue)
            {
              // Stores Quantity, not the summed value that was sent, e.g. 8 after sending 10;
              // failed rows keep their old values.
              dr["WebQuantity"] = dr["Quantity"];
              dr["LastSyncQuantity"] = dr["Quantity"];
            }
        
            progress = progress + singleStockProgress;
            CommonGlobal.AddOrUpdateStockProgressDic(guid, (int)Math.Floor(progress));
          }

          // Saves the whole table, successes and failures together, after every row has been
          // tried.
          new Torvoza.Kingshop.Dal.KS2_OnlineGoods().UpdateWebQuantity(KSCustomer_ID, dsGoods.Tables[0]);

          // With no option rows there is no AutoOnSale flag, so the on-sale stage is skipped;
          // finally still clears progress.
          if (ds.Tables[0].Rows.Count == 0) return;

          #endregion

          #region 自动上架
          if (Convert.ToBoolean(ds.Tables[1].Rows[0]["AutoOnSale"]))
          {
            // On-sale candidates are rows looked up by barcode from the uploaded stock table.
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
              // Only goods with positive WebQuantity are put on sale; the rest only advance
              // progress.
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
        // Clears the entry on every exit path, including exceptions from the download or DAL
        // calls.
        if (!string.IsNullOrEmpty(guid))
        {
          CommonGlobal.RemoveStockProgressDic(guid);
        }
      }
    }

    /// <summary>
    /// 上传库存 云集V3
    /// </summary>
    private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity, bool IsAutoUpdate)
    {
      // Starts as a success record; each failure path overwrites IsSuccess and FailMessage before
      // finally saves it.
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
        // Clamps after UpdateQuantity was set, so the log keeps a negative total while 0 is sent.
        if (quantity < 0) { quantity = 0; }
        json = apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, quantity);
        // A response that is not a JSON object leaves jo null; the indexing below then throws into
        // the catch.
        JObject jo = JsonConvert.DeserializeObject(json) as JObject;

        if (ConvertService.ConvertToString(jo["flag"])!="success"||ConvertService.ConvertToString(jo["code"])!="000")
        {
            stockLog.IsSuccess = false;
            // Joins message and sub_message with no separator, so both appear in the log.
            stockLog.FailMessage = "同步库存失败，原因：" + ConvertService.ConvertToString(jo["message"]) + ConvertService.ConvertToString(jo["sub_message"]);
            return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        stockLog.IsSuccess = false;
        stockLog.FailMessage = "同步库存失败，原因：" + ex.ToString();
        return false;
      }
      finally
      {
        // Runs after the return value is chosen, so every attempt is logged, including exceptions.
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
        json = apiClient.UpdateGoodsStatus(webGoodsNum, "0");

        JObject jo = JsonConvert.DeserializeObject(json) as JObject;


        if(ConvertService.ConvertToString(jo["flag"])!="success"||ConvertService.ConvertToString(jo["code"])!="000")
        {
            stockLog.IsSuccess = false;
            stockLog.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(jo["message"]);
            return false;
        }

        // A response that passes the flag and code checks still fails if it carries sub_code or
        // sub_message.
        if (jo["sub_code"] != null || jo["sub_message"] != null)
        {
            stockLog.IsSuccess = false;
            stockLog.FailMessage = "自动上架失败，原因：" + ConvertService.ConvertToString(jo["sub_message"]);
            return false;
        }

        // Marks the goods onsale locally only after both checks pass, keyed by the instance
        // KSCustomer_ID.
        new Torvoza.Kingshop.Dal.KS2_OnlineGoods().UpdateGoodsStatusByWebGoodsNum(webGoodsNum, KSCustomer_ID,"onsale");
        return true;
      }
      catch (Exception ex)
      {
        stockLog.IsSuccess = false;
        stockLog.FailMessage = "自动上架失败，原因：" + ex.ToString();
        // The exception text, including the stack trace, is stored as the failure reason.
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
