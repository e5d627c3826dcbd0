/*
 * Sets up, once for the whole Yunji collection, everything the tests talk to, and in Dispose kills
 * the server and deletes its trust directory. Parallel runs are disabled and cases are ordered by
 * ByName, because tests change shared rows and the server's in-memory state. The static helpers
 * build V2 or V3 objects for one shop and read host rows, so most tests differ only by the v3
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Api.Yunji;
using Torvoza.Kingshop.Dal;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Yunji.Tests.ByName", "Yunji.Tests")]

namespace Yunji.Tests
{
    /// <summary>
    /// Starts the built Yunji stand-in on a free loopback port with tests/shop.json, points the default proxy at it
    /// (the clients' fixed phone-decoding address), has Mono trust its certificate from a store of its own and fills
    /// the host stand-in with tests/kingshop.json.
    /// </summary>
    public class YunjiFixture : IDisposable
    {
        public const string Shop = "T01";
        private readonly Process server;
        /// <summary>
        /// A fresh directory per run, used as XDG_CONFIG_HOME for the certificate store; Dispose
        /// deletes it with everything inside.
        /// </summary>
        private readonly string trust = Path.Combine(Path.GetTempPath(), "yunji-tests-" + Guid.NewGuid().ToString("N"));

        public YunjiFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Yunji.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released so the server can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Directory.CreateDirectory(trust);
            string pem = Path.Combine(trust, "yunji.pem");
            var start = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --urls http://127.0.0.1:{1} --cert \"{2}\" \"{3}\"",
                Path.Combine(root, "stubs/YunjiServer/bin/Debug/net10.0/YunjiServer.dll"), port, pem, Path.Combine(root, "tests/shop.json"))) { UseShellExecute = false };
            // Turns off the server's per-request information logging in the test output.
            start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
            server = Process.Start(start);
            // Polls every 200 ms until the server accepts a connection; the exception filter stops
            // catching once i reaches 150 (about 30 seconds), so the last SocketException then
            // escapes and fails the fixture.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (i < 150) { Thread.Sleep(200); }
            }

            // Mono takes its user trust store from XDG_CONFIG_HOME when the first TLS connection is made.
            var sync = new ProcessStartInfo("cert-sync", "--user --quiet \"" + pem + "\"") { UseShellExecute = false };
            sync.EnvironmentVariables["XDG_CONFIG_HOME"] = trust;
            using (Process certSync = Process.Start(sync)) certSync.WaitForExit();
            // Set only after cert-sync has filled the store, and before any test opens a TLS
            // connection.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", trust);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // The host data holds "{port}" placeholders, replaced here so the addresses stored in
            // it reach this run's server.
            HostData.Data = JsonConvert.DeserializeObject<DataSet>(File.ReadAllText(Path.Combine(root, "tests/kingshop.json")).Replace("{port}", port.ToString()));
        }

        /// <summary>
        /// Built anew on every access, from the shop's host rows, such as the KS2_Customer row that
        /// SetAppKey edits.
        /// </summary>
        public ApiInfo Info { get { return new Torvoza.Kingshop.Api.Common.Common().GetApiInfo(Shop); } }

        public IApiClient Client(bool v3)
        {
            return v3 ? (IApiClient)new ApiClient_V3(Info) : new ApiClient(Info);
        }

        /// <summary>The result part of a gateway answer: the top level in V2, "data" in V3.</summary>
        public static JToken Result(string answer, bool v3)
        {
            JObject json = JObject.Parse(answer);
            // Fails the calling test unless the gateway answered success.
            Assert.Equal("success", (string)json["flag"]);
            return v3 ? json["data"] : json;
        }

        public static DataRow Stored(string table, string column, string value)
        {
            // Single throws unless exactly one row matches, which catches missing or duplicated
            // test data.
            return HostData.Rows(table).Single(r => HostData.Is(r, column, value));
        }

        public static BaseOrder NewOrder(bool v3)
        {
            BaseOrder order = v3 ? (BaseOrder)new Order_V3() : new Order();
            order.KSCustomer_ID = Shop;
            return order;
        }

        public static IGoods NewGoods(bool v3)
        {
            return v3 ? (IGoods)new Goods_V3(Shop) : new Goods(Shop);
        }

        public static IDelivery NewDelivery(bool v3)
        {
            return v3 ? (IDelivery)new Delivery_V3(Shop) : new Delivery(Shop);
        }

        public static string Token(IApiClient client)
        {
            return (string)JObject.Parse(client.GetToken())["data"]["token"];
        }

        public static string DownloadOrders(bool v3, string eOrderID)
        {
            // Download fills KS2_RetailOrder; the host's own RetailOrderID for the platform order
            // is then looked up by EOrderID.
            NewOrder(v3).Download(null, null, null);
            return Stored("KS2_RetailOrder", "EOrderID", eOrderID)["RetailOrderID"].ToString();
        }

        public void SetAppKey(string appKey)
        {
            Stored("KS2_Customer", "KSCustomer_ID", Shop)["AppKey"] = appKey;
        }

        public void Dispose()
        {
            // WaitForExit makes sure the process is gone before its trust directory is deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(trust, true);
        }
    }

    /// <summary>Runs a class's tests in the order of their names, as they share the stand-ins' state.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Ordinal comparison of the display names, which include a theory's arguments, so the
            // order does not depend on culture.
            return testCases.OrderBy(t => t.DisplayName, StringComparer.Ordinal);
        }
    }

    [CollectionDefinition("Yunji")]
    public class YunjiCollection : ICollectionFixture<YunjiFixture>
    {
    }
}
