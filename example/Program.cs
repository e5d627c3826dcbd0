// Does the host's part for one run of the plug-in: loads the host data file into the host stand-in, creates the
// plug-in's class for the command with the shop id, runs the job, saves the data file back and prints the result.
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Api.Yunji;
using Torvoza.Kingshop.Dal;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Three arguments are the minimum: data file, command and shop id; anything after them
            // is read by the command itself. A short call exits with 2 before the data file is
            // loaded, so nothing is saved.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe DATA.json orders|goods|stock|deliver|phone KSCustomer_ID [ARGS]");
                return 2;
            }
            string dataFile = args[0], id = args[2];
            // Loading runs before the try, so if the file is missing or unreadable the exception
            // leaves Main without reaching the finally, and the data file is not rewritten.
            HostData.Load(dataFile);
            try
            {
                ApiInfo info = new Torvoza.Kingshop.Api.Common.Common().GetApiInfo(id);
                // An unknown shop id ends the run through the catch below, with exit code 1, and
                // the data file is still saved.
                if (info == null) throw new ArgumentException("no such shop: " + id);
                IApiClient client = ApiFactory.CreateApiClient(info);
                // Each command below picks its V3 or V2 class from this one test, so the choice
                // rests only on the type of client the factory returns.
                bool v3 = client is ApiClient_V3;
                Console.WriteLine(v3 ? "Yunji V3" : "Yunji V2");
                switch (args[1])
                {
                    case "orders":
                        BaseOrder order = v3 ? (BaseOrder)new Order_V3() : new Order();
                        order.KSCustomer_ID = id;
                        // Optional start and end times come from the fourth and fifth arguments
                        // through DateTime.Parse, which uses the current culture; a value it
                        // cannot parse throws and the run exits with 1. The status argument is
                        // passed as null.
                        order.Download(args.Length > 3 ? DateTime.Parse(args[3]) : (DateTime?)null, args.Length > 4 ? DateTime.Parse(args[4]) : (DateTime?)null, null);
                        // Lists every stored order of the shop, not only the ones this download
                        // added or changed.
                        foreach (DataRow row in HostData.Rows("KS2_RetailOrder").Where(r => HostData.Is(r, "KSCustomer_ID", id)))
                            Console.WriteLine("RetailOrderID {0}  EOrderID {1}  OrderStatusID {2}  ReceiverMobileYJ {3}  PaymentAmount {4}  OperatorStatus {5}",
                                row["RetailOrderID"], row["EOrderID"], row["OrderStatusID"], row["ReceiverMobileYJ"], row["PaymentAmount"], row["OperatorStatus"]);
                        break;
                    case "goods":
                        IGoods goods = v3 ? (IGoods)new Goods_V3(id) : new Goods(id);
                        Print(goods.DownLoadGoods(null, null));
                        break;
                    case "stock":
                        IStock stock = v3 ? (IStock)new Stock_V3(id) : new Stock(id);
                        DataTable dtBarcode = null;
                        if (args.Length > 3)
                        {
                            dtBarcode = new DataTable();
                            dtBarcode.Columns.Add("Barcode");
                            // Each argument after the shop id becomes one row of a one-column
                            // Barcode table; with no such argument the table stays null.
                            foreach (string barcode in args.Skip(3)) dtBarcode.Rows.Add(barcode);
                        }
                        // The log count is taken before the upload so that Skip prints only rows
                        // appended during it: with 5 rows before and 8 after, the last 3 are
                        // shown.
                        int logged = HostData.Rows("KS2_StockLog").Count();
                        stock.UpLoadStock(dtBarcode);
                        foreach (DataRow row in HostData.Rows("KS2_StockLog").Skip(logged))
                            Console.WriteLine("{0}  {1}  UpdateQuantity {2}  {3}", row["Barcode"], row["WebGoods_Name"], row["UpdateQuantity"], row["FailMessage"]);
                        break;
                    case "deliver":
                        IDelivery delivery = v3 ? (IDelivery)new Delivery_V3(id) : new Delivery(id);
                        // Needs four more arguments, in the order RetailOrderID, EOrderID,
                        // LogisticsID, ExpressNo; with fewer, the array index throws and the run
                        // exits with 1. The false is passed as the Auto argument.
                        Print(delivery.DeliverySend(new DeliveryInfo { RetailOrderID = args[3], EOrderID = args[4], LogisticsID = args[5], ExpressNo = args[6] }, false));
                        break;
                    case "phone":
                        // The token is read from data.token in the JSON that GetToken returns; if
                        // that path is absent, the indexer or the cast throws and the catch
                        // reports the message.
                        string token = (string)JObject.Parse(client.GetToken())["data"]["token"];
                        // The order number from the fourth argument is sent as a JSON body with a
                        // single orderNo property.
                        Console.WriteLine(client.GetDecodePhone(token, JsonConvert.SerializeObject(new { orderNo = args[3] })));
                        break;
                    default:
                        throw new ArgumentException("unknown command: " + args[1]);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                // Saving in finally keeps whatever the command wrote to the data set, both after
                // success and before a failure.
                HostData.Save(dataFile);
            }
        }

        private static void Print(ApiResult result)
        {
            Console.WriteLine("Code {0}  Msg {1}", result.Code, result.Msg);
        }
    }
}
