/*
 * xUnit tests, run in name order within the shared Yunji collection, that drive the V2 and V3
 * order, goods, delivery and client classes against the server and host data the fixture prepares.
 * Each theory runs once per API version. Tests that alter shared settings, such as the shop's app
 * key or the platform's ApiUrl, restore them in a finally block, because every later test reads
 * the same rows and the same server state.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Api.Yunji;
using Torvoza.Kingshop.Dal;
using Xunit;

namespace Yunji.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    [Collection("Yunji")]
    public class RuleTests
    {
        private readonly YunjiFixture yunji;

        public RuleTests(YunjiFixture yunji)
        {
            this.yunji = yunji;
        }

        [Theory, InlineData(false), InlineData(true)]
        public void Download_WithAWrongAppKey_ThrowsTheSettingsMessage(bool v3)
        {
            BaseOrder order = YunjiFixture.NewOrder(v3);
            yunji.SetAppKey("wrong-key");
            try
            {
                // The server refuses an app_key that differs from its data with code 1001; the
                // test expects Download to surface that as an Exception whose message starts with
                // the settings hint.
                Assert.StartsWith("请检查平台设置", Assert.Throws<Exception>(() => order.Download(null, null, null)).Message);
            }
            finally
            {
                // Must run even when the assertion fails, or every later test in the collection
                // would be refused as well.
                yunji.SetAppKey("test-key");
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void Download_PassesOnAnErrorThatIsNotAnAuthenticationFailure(bool v3)
        {
            DataRow platform = YunjiFixture.Stored("KS2_Platform", "PlatformID", "33");
            string url = (string)platform["ApiUrl"];
            // Sends the gateway call to an address the server does not answer at, so the error
            // Download sees is not the authentication refusal covered by the test above.
            platform["ApiUrl"] = url + "nowhere/";
            try
            {
                Assert.ThrowsAny<Exception>(() => YunjiFixture.NewOrder(v3).Download(null, null, null));
            }
            finally
            {
                platform["ApiUrl"] = url;
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void DownLoadGoods_OnAFailureAnswer_GivesMinusOneAndSavesNothing(bool v3)
        {
            // Snapshot of the whole table, compared after the failed download to prove no row was
            // added or changed.
            string before = JsonConvert.SerializeObject(HostData.Rows("KS2_OnlineGoods").Select(r => r.ItemArray));
            yunji.SetAppKey("wrong-key");
            try
            {
                Assert.Equal(-1, YunjiFixture.NewGoods(v3).DownLoadGoods(null, null).Code);
            }
            finally
            {
                yunji.SetAppKey("test-key");
            }
            Assert.Equal(before, JsonConvert.SerializeObject(HostData.Rows("KS2_OnlineGoods").Select(r => r.ItemArray)));
        }

        [Theory, InlineData(false, "Y22"), InlineData(true, "Y32")]
        public void DeliverySend_RefusesAnUnknownOrderAndAShippedOne(bool v3, string eOrderID)
        {
            string retailOrderID = YunjiFixture.DownloadOrders(v3, eOrderID);
            IDelivery delivery = YunjiFixture.NewDelivery(v3);
            var info = new DeliveryInfo { RetailOrderID = retailOrderID, EOrderID = eOrderID, LogisticsID = "SF", ExpressNo = "SF200" };

            // An order the host data does not hold is rejected by a thrown Exception, not by a
            // result code.
            Assert.Equal("找不到符合的订单", Assert.Throws<Exception>(() => delivery.DeliverySend(new DeliveryInfo { RetailOrderID = "0", EOrderID = "NONE", LogisticsID = "SF", ExpressNo = "SF0" }, false)).Message);
            Assert.Equal(1, delivery.DeliverySend(info, false).Code);
            // The server records each shipped order line for the life of its process, so sending
            // the same line again is answered "订单明细已发货" and must come back as -1.
            ApiResult again = delivery.DeliverySend(info, false);
            Assert.Equal(-1, again.Code);
            Assert.Contains("已发货", again.Msg);
            Assert.Equal(-500, delivery.WholeOrderDelivery(info, false).Code);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void GetDecodePhone_ThrowsForAnUnknownNumber(bool v3)
        {
            IApiClient client = yunji.Client(v3);
            string token = YunjiFixture.Token(client);

            // The server answers yunji-404 for a number its phones map does not hold; the client
            // is expected to throw rather than return that answer.
            Assert.Throws<Exception>(() => client.GetDecodePhone(token, JsonConvert.SerializeObject(new { orderNo = "00000000" })));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void DownloadRealTimeOrder_LeavesOutOrdersInStatus60(bool v3)
        {
            // Dropping the table makes the assertions below see only the rows this one download
            // writes.
            if (HostData.Data.Tables.Contains("KS2_YunjiOrderOccupy")) HostData.Data.Tables.Remove("KS2_YunjiOrderOccupy");

            if (v3) new Order_V3 { KSCustomer_ID = YunjiFixture.Shop }.DownloadRealTimeOrder(DateTime.Now, DateTime.Now);
            else new Order { KSCustomer_ID = YunjiFixture.Shop }.DownloadRealTimeOrder(DateTime.Now, DateTime.Now);

            var orders = HostData.Rows("KS2_YunjiOrderOccupy").Select(r => r["order_id"].ToString()).ToList();
            Assert.Contains("Y1", orders);
            Assert.DoesNotContain("Y9", orders);
        }
    }
}
