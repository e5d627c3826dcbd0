using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Api.Yunji;
using Torvoza.Kingshop.Dal;
using Xunit;

namespace Yunji.Tests
{
    /// <summary>One test a job, through the plug-in's classes as the host creates them, against the Yunji stand-in.</summary>
    [Collection("Yunji")]
    public class JobTests
    {
        private readonly YunjiFixture yunji;

        public JobTests(YunjiFixture yunji)
        {
            this.yunji = yunji;
        }

        [Fact]
        public void CreateApiClient_GivesTheClientThatTheOptionNames()
        {
            // KS_YunjiApiVersion is 3 in the fixture's host data and is read once per process.
            Assert.IsType<ApiClient_V3>(ApiFactory.CreateApiClient(yunji.Info));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void Download_SavesOrdersWithMappedStatusDecodedPhoneAndPayment(bool v3)
        {
            string retailOrderID = YunjiFixture.DownloadOrders(v3, "Y1");

            DataRow order = YunjiFixture.Stored("KS2_RetailOrder", "EOrderID", "Y1");
            Assert.Equal(2, ConvertService.ConvertToInt(order["OrderStatusID"]));
            Assert.Equal("13912345678", order["ReceiverMobileYJ"]);
            Assert.Equal(158.8m, ConvertService.ConvertToDecimal(order["PaymentAmount"]));
            var lines = HostData.Rows("KS2_RetailOrderGoods").Where(r => HostData.Is(r, "RetailOrderID", retailOrderID));
            Assert.Equal(new[] { "D11:2", "D12:1" }, lines.Select(r => r["EOrderGoodsID"] + ":" + r["Quantity"]).OrderBy(s => s));
            Assert.Equal("退款中", YunjiFixture.Stored("KS2_RetailOrderGoods", "EOrderGoodsID", "D91")["RefundStatus"]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void UpLoadStock_UploadsLocalStockLessOccupancyAndRelists(bool v3)
        {
            IApiClient client = yunji.Client(v3);
            // Downloading the goods fills KS2_OnlineGoods, whose rows the loop below walks, so
            // this has to succeed before the stock job runs.
            Assert.Equal(1, YunjiFixture.NewGoods(v3).DownLoadGoods(null, null).Code);
            // Taking item 50001 down first is what makes the job relist it. Both the third log
            // message and the listing check at the end depend on it.
            client.UpdateGoodsStatus("50001", "down");
            // Only log rows added after this count are compared, since earlier tests in the class
            // also write to KS2_StockLog.
            int logged = HostData.Rows("KS2_StockLog").Count();

            (v3 ? (IStock)new Stock_V3(YunjiFixture.Shop) : new Stock(YunjiFixture.Shop)).UpLoadStock(null);

            // Local stock 30 and 10; open orders (all but status 60) hold 4 and 3.
            var expected = new Dictionary<string, int> { { "VS-1", 30 - 4 }, { "VS-2", 10 - 3 } };
            foreach (DataRow sku in HostData.Rows("KS2_OnlineGoods"))
            {
                string vsku = sku["WebBarcodeNum"].ToString();
                int uploaded = (int)YunjiFixture.Result(client.GetGoodsQuantityDetail(vsku), v3)["sku_inventorys"][0]["qty"];
                // A row whose WebBarcodeNum is neither VS-1 nor VS-2 makes the dictionary lookup
                // throw.
                Assert.Equal(expected[vsku] + (v3 ? ConvertService.ConvertToInt(sku["WebOrderOccucyQuantity"]) : 0), uploaded);
            }
            var messages = HostData.Rows("KS2_StockLog").Skip(logged).Select(r => r["FailMessage"]).ToList();
            Assert.Equal(new[] { "同步库存成功!", "同步库存成功!", "自动上架成功!" }, messages);
            Assert.Contains("VS-1", client.GetGoodsList("1", 30, 1));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void DownLoadGoods_SavesTheShopsOnlineGoodsWithStock(bool v3)
        {
            IApiClient client = yunji.Client(v3);
            // Setting 7 first means the stored WebQuantity can only have come from this download.
            client.UpdateSkuStock("50001", "VS-1", 7);

            Assert.Equal(1, YunjiFixture.NewGoods(v3).DownLoadGoods(null, null).Code);

            DataRow sku = YunjiFixture.Stored("KS2_OnlineGoods", "WebBarcodeNum", "VS-1");
            Assert.Equal(new object[] { YunjiFixture.Shop, "6901000000011", "50001", 7 }, new[] { sku["KSCustomer_ID"], sku["Barcode"], sku["WebGoodsNum"], sku["WebQuantity"] });
            if (!v3)
            {
                Assert.Equal("西湖龙井", sku["WebGoods_Name"]);
                Assert.Equal(39.9m, sku["Price"]);
            }
        }

        [Theory, InlineData(false, "Y21"), InlineData(true, "Y31")]
        public void DeliverySend_ShipsTheLinesAndMarksTheOrder(bool v3, string eOrderID)
        {
            string retailOrderID = YunjiFixture.DownloadOrders(v3, eOrderID);
            IDelivery delivery = YunjiFixture.NewDelivery(v3);

            ApiResult result = delivery.DeliverySend(new DeliveryInfo { RetailOrderID = retailOrderID, EOrderID = eOrderID, LogisticsID = "SF", ExpressNo = "SF100" }, false);

            Assert.Equal(1, result.Code);
            // The stand-in moves an order whose lines are all shipped to status 50.
            string shipped = yunji.Client(v3).GetOrderList(DateTime.Now.AddHours(-1), DateTime.Now, "50", 1, 50);
            Assert.Contains(eOrderID, YunjiFixture.Result(shipped, v3)["lists"].Select(o => (string)o["order_id"]));
            Assert.Equal(5, YunjiFixture.Stored("KS2_RetailOrder", "EOrderID", eOrderID)["OperatorStatus"]);
            Assert.True((bool)YunjiFixture.Stored("KS2_OrderStatusUploadLog", "EOrderID", eOrderID)["IsSuccess"]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void GetDecodePhone_ReturnsTheNumber(bool v3)
        {
            IApiClient client = yunji.Client(v3);
            string token = YunjiFixture.Token(client);

            Assert.Equal("13912345678", client.GetDecodePhone(token, JsonConvert.SerializeObject(new { orderNo = "8f3a21c0" })));
        }
    }
}
