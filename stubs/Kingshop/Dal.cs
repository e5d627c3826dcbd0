// Stand-in for the Kingshop host's libraries: Torvoza.Kingshop.Dal, data access over one in-memory DataSet
// that the host program loads from and saves to a JSON file.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Torvoza.Core;
using Torvoza.Kingshop.Entity;

namespace Torvoza.Kingshop.Dal
{
    public static class HostData
    {
        public static DataSet Data = new DataSet();

        public static void Load(string path)
        {
            Data = JsonConvert.DeserializeObject<DataSet>(File.ReadAllText(path));
        }

        public static void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(Data, Formatting.Indented));
        }

        /// <summary>A detached copy of the rows of a table that match; empty when the table does not exist yet.</summary>
        public static DataTable Select(string name, Func<DataRow, bool> match)
        {
            DataTable source = Data.Tables[name];
            if (source == null) return new DataTable(name);
            DataTable result = source.Clone();
            foreach (DataRow row in source.Rows.Cast<DataRow>().Where(match)) result.ImportRow(row);
            return result;
        }

        /// <summary>The stored table, created from the given schema on first use.</summary>
        public static DataTable Table(string name, DataTable schema)
        {
            if (!Data.Tables.Contains(name))
            {
                schema.TableName = name;
                Data.Tables.Add(schema);
            }
            return Data.Tables[name];
        }

        public static DataSet Set(params DataTable[] tables)
        {
            DataSet ds = new DataSet();
            ds.Tables.AddRange(tables);
            return ds;
        }

        public static IEnumerable<DataRow> Rows(string name)
        {
            DataTable table = Data.Tables[name];
            return table == null ? Enumerable.Empty<DataRow>() : table.Rows.Cast<DataRow>().ToList();
        }

        /// <summary>Appends a row made of an object's properties, creating the table and its columns on first use.</summary>
        public static DataRow Append(string name, object entity)
        {
            DataTable table = Table(name, new DataTable());
            DataRow row = table.NewRow();
            table.Rows.Add(row);
            Fill(row, entity);
            return row;
        }

        public static void Fill(DataRow row, object entity)
        {
            foreach (var property in entity.GetType().GetProperties().Where(p => !typeof(System.Collections.IList).IsAssignableFrom(p.PropertyType)))
            {
                if (!row.Table.Columns.Contains(property.Name))
                    row.Table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                row[property.Name] = property.GetValue(entity) ?? DBNull.Value;
            }
        }

        public static bool Is(DataRow row, string column, string value)
        {
            return ConvertService.ConvertToString(row[column]) == value;
        }
    }

    public class KS2_Customer
    {
        public string GetApiUrlForPlatformID(int PlatformID)
        {
            DataRow row = HostData.Rows("KS2_Platform").FirstOrDefault(r => HostData.Is(r, "PlatformID", PlatformID.ToString()));
            return row == null ? "" : ConvertService.ConvertToString(row["ApiUrl"]);
        }
    }

    public class KS2_OptionsProcess
    {
        public string GetOptionsData(string KSCustomer_ID, string name)
        {
            DataRow row = HostData.Rows("KS2_Options").FirstOrDefault(r => HostData.Is(r, "KSCustomer_ID", KSCustomer_ID) && HostData.Is(r, "Name", name));
            return row == null ? "" : ConvertService.ConvertToString(row["Value"]);
        }
    }

    public class KS2_RetailOrderProcess
    {
        private static readonly Dictionary<string, List<KS2_RetailOrderInfo>> temp = new Dictionary<string, List<KS2_RetailOrderInfo>>();

        public string GetOptionByName(string name)
        {
            DataRow row = HostData.Rows("KS2_SystemOption").FirstOrDefault(r => HostData.Is(r, "Name", name));
            return row == null ? "" : ConvertService.ConvertToString(row["Value"]);
        }

        public void InsertTempByEntity(KS2_RetailOrderInfo entity, string guid)
        {
            lock (temp)
            {
                if (!temp.ContainsKey(guid)) temp[guid] = new List<KS2_RetailOrderInfo>();
                temp[guid].Add(entity);
            }
        }

        public void SaveByTemp(string guid, string KSCustomer_ID)
        {
            List<KS2_RetailOrderInfo> orders;
            lock (temp)
            {
                if (!temp.TryGetValue(guid, out orders)) return;
                temp.Remove(guid);
            }
            foreach (KS2_RetailOrderInfo order in orders)
            {
                DataRow row = HostData.Rows("KS2_RetailOrder").FirstOrDefault(r => HostData.Is(r, "KSCustomer_ID", KSCustomer_ID) && HostData.Is(r, "EOrderID", order.EOrderID));
                if (row == null)
                {
                    int id = HostData.Rows("KS2_RetailOrder").Select(r => ConvertService.ConvertToInt(r["RetailOrderID"])).DefaultIfEmpty().Max() + 1;
                    row = HostData.Append("KS2_RetailOrder", new { RetailOrderID = id, OperatorStatus = 0 });
                }
                HostData.Fill(row, order);
                string retailOrderID = ConvertService.ConvertToString(row["RetailOrderID"]);
                foreach (DataRow line in HostData.Rows("KS2_RetailOrderGoods").Where(r => HostData.Is(r, "RetailOrderID", retailOrderID)))
                    line.Table.Rows.Remove(line);
                foreach (KS2_RetailOrderGoodsInfo goods in order.KS2_RetailOrderGoods ?? new List<KS2_RetailOrderGoodsInfo>())
                    HostData.Fill(HostData.Append("KS2_RetailOrderGoods", new { RetailOrderID = retailOrderID, order.EOrderID }), goods);
            }
        }

        public void SaveKS2_YunjiOrderOccupy(DataTable dtOrder)
        {
            DataTable table = HostData.Table("KS2_YunjiOrderOccupy", dtOrder.Clone());
            foreach (DataRow row in dtOrder.Rows)
            {
                foreach (DataRow old in HostData.Rows(table.TableName).Where(r => r["order_id"].Equals(row["order_id"]) && r["bar_code"].Equals(row["bar_code"])))
                    table.Rows.Remove(old);
                table.Rows.Add(row.ItemArray);
            }
        }

        public DataSet ReduceYunjiOrderOccupy(string KSCustomer_ID, DataSet dsGoods)
        {
            List<DataRow> occupy = HostData.Rows("KS2_YunjiOrderOccupy").Where(r => HostData.Is(r, "ksCustomer_ID", KSCustomer_ID)).ToList();
            foreach (DataRow row in dsGoods.Tables[0].Rows)
                row["Quantity"] = ConvertService.ConvertToInt(row["Quantity"]) - occupy.Where(r => HostData.Is(r, "bar_code", ConvertService.ConvertToString(row["Barcode"]))).Sum(r => ConvertService.ConvertToInt(r["count"]));
            return dsGoods;
        }

        public void UpdataOperatorStatusByEOrderID(string RetailOrderID, int operatorStatus)
        {
            foreach (DataRow row in HostData.Rows("KS2_RetailOrder").Where(r => HostData.Is(r, "RetailOrderID", RetailOrderID)))
                row["OperatorStatus"] = operatorStatus;
        }
    }

    public class KS2_OnlineGoods
    {
        public DataTable CreateOnlineGoodsTB()
        {
            DataTable table = new DataTable("KS2_OnlineGoods");
            foreach (string column in new[] { "KSCustomer_ID", "WebGoods_No", "WebGoods_Name", "WebGoodsNum", "Barcode", "WebBarcodeNum", "Properties", "GoodsStatus" })
                table.Columns.Add(column, typeof(string));
            table.Columns.Add("Price", typeof(decimal));
            foreach (string column in new[] { "WebQuantity", "WebOrderOccucyQuantity", "WebActivityOccucyQuantity", "LastSyncQuantity" })
                table.Columns.Add(column, typeof(int));
            return table;
        }

        public void SaveOnLineGoods(DataTable dtOnlineGoods)
        {
            DataTable table = HostData.Table("KS2_OnlineGoods", CreateOnlineGoodsTB());
            List<string> shops = dtOnlineGoods.Rows.Cast<DataRow>().Select(r => ConvertService.ConvertToString(r["KSCustomer_ID"])).Distinct().ToList();
            foreach (DataRow old in HostData.Rows(table.TableName).Where(r => shops.Contains(ConvertService.ConvertToString(r["KSCustomer_ID"]))))
                table.Rows.Remove(old);
            foreach (DataRow row in dtOnlineGoods.Rows)
            {
                DataRow stored = table.NewRow();
                foreach (DataColumn column in dtOnlineGoods.Columns)
                    if (table.Columns.Contains(column.ColumnName)) stored[column.ColumnName] = row[column];
                table.Rows.Add(stored);
            }
        }

        public void UpdateWebQuantity(string KSCustomer_ID, DataTable dtGoods)
        {
            foreach (DataRow row in dtGoods.Rows)
                foreach (DataRow stored in StoredRows(KSCustomer_ID, "WebBarcodeNum", ConvertService.ConvertToString(row["WebBarcodeNum"])))
                {
                    stored["WebQuantity"] = row["WebQuantity"];
                    stored["LastSyncQuantity"] = row["LastSyncQuantity"];
                }
        }

        /// <summary>One row per online item (WebGoodsNum) that carries one of the barcodes, its SKUs' WebQuantity summed.</summary>
        public DataTable GetWebGoodsNumByBarcode(DataTable dtBarcode)
        {
            DataTable result = new DataTable();
            foreach (string column in new[] { "KSCustomer_ID", "Barcode", "WebGoods_Name", "WebGoods_No", "WebGoodsNum" })
                result.Columns.Add(column, typeof(string));
            result.Columns.Add("WebQuantity", typeof(int));
            var keys = dtBarcode.Rows.Cast<DataRow>().Select(r => ConvertService.ConvertToString(r["KSCustomer_ID"]) + "|" + ConvertService.ConvertToString(r["Barcode"])).ToList();
            var stored = HostData.Rows("KS2_OnlineGoods").Where(r => keys.Contains(ConvertService.ConvertToString(r["KSCustomer_ID"]) + "|" + ConvertService.ConvertToString(r["Barcode"])));
            foreach (var item in stored.GroupBy(r => ConvertService.ConvertToString(r["KSCustomer_ID"]) + "|" + ConvertService.ConvertToString(r["WebGoodsNum"])))
            {
                DataRow first = item.First();
                result.Rows.Add(first["KSCustomer_ID"], first["Barcode"], first["WebGoods_Name"], first["WebGoods_No"], first["WebGoodsNum"], item.Sum(r => ConvertService.ConvertToInt(r["WebQuantity"])));
            }
            return result;
        }

        public void UpdateGoodsStatusByWebGoodsNum(string webGoodsNum, string KSCustomer_ID, string status)
        {
            foreach (DataRow stored in StoredRows(KSCustomer_ID, "WebGoodsNum", webGoodsNum))
                stored["GoodsStatus"] = status;
        }

        private IEnumerable<DataRow> StoredRows(string KSCustomer_ID, string column, string value)
        {
            return HostData.Rows("KS2_OnlineGoods").Where(r => HostData.Is(r, "KSCustomer_ID", KSCustomer_ID) && HostData.Is(r, column, value));
        }
    }

    public class KS2_StockSync
    {
        public DataSet GetStockScaleOptionsByKSCustomer_ID(string KSCustomer_ID)
        {
            return HostData.Set(HostData.Select("KS2_StockScale", r => HostData.Is(r, "KSCustomer_ID", KSCustomer_ID)),
                HostData.Select("KS2_StockSyncOptions", r => HostData.Is(r, "KSCustomer_ID", KSCustomer_ID)));
        }

        /// <summary>The shop's online goods (only dtBarcode's barcodes when it is given), each with its local stock as Quantity.</summary>
        public DataSet GetKSStock(string KSCustomer_ID, DataTable dtBarcode)
        {
            List<string> barcodes = dtBarcode == null ? null : dtBarcode.Rows.Cast<DataRow>().Select(r => ConvertService.ConvertToString(r["Barcode"])).ToList();
            DataTable goods = HostData.Select("KS2_OnlineGoods", r => HostData.Is(r, "KSCustomer_ID", KSCustomer_ID) && (barcodes == null || barcodes.Contains(ConvertService.ConvertToString(r["Barcode"]))));
            goods.Columns.Add("Quantity", typeof(int));
            List<DataRow> stock = HostData.Rows("KS2_Stock").Where(r => HostData.Is(r, "KSCustomer_ID", KSCustomer_ID)).ToList();
            foreach (DataRow row in goods.Rows)
                row["Quantity"] = stock.Where(r => HostData.Is(r, "Barcode", ConvertService.ConvertToString(row["Barcode"]))).Sum(r => ConvertService.ConvertToInt(r["Quantity"]));
            return HostData.Set(goods);
        }
    }

    public class KS2_StockLog
    {
        public void SaveStockLog(Entity.KS2_StockLog stockLog)
        {
            HostData.Append("KS2_StockLog", stockLog);
        }
    }

    public class KS2_RetailOrder
    {
        public DataSet OtherSelectDeliveryByID(string RetailOrderID, string EOrderID)
        {
            return HostData.Set(HostData.Select("KS2_RetailOrder", r => HostData.Is(r, "RetailOrderID", RetailOrderID) && HostData.Is(r, "EOrderID", EOrderID)));
        }
    }

    public class KS2_RetailOrderDelivery
    {
        public DataSet GetGoodsByRetailOrderIDAndEOrderID(string RetailOrderID, string EOrderID, bool isForceDeliver)
        {
            return HostData.Set(HostData.Select("KS2_RetailOrderGoods", r => HostData.Is(r, "RetailOrderID", RetailOrderID) && HostData.Is(r, "EOrderID", EOrderID)));
        }

        public void InsertOrderStatusUploadLogAsync(string EOrderID, bool isSuccess, string request, string result)
        {
            HostData.Append("KS2_OrderStatusUploadLog", new { EOrderID, IsSuccess = isSuccess, Request = request, Result = result, CreateTime = DateTime.Now });
        }
    }

    public class KS2_Logistics
    {
        public DataSet SelectByID(string LogisticsID)
        {
            return HostData.Set(HostData.Select("KS2_Logistics", r => HostData.Is(r, "LogisticsID", LogisticsID)),
                HostData.Select("KS2_LogisticsPlatform", r => HostData.Is(r, "LogisticsID", LogisticsID)));
        }
    }
}
