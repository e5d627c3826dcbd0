// Stand-in for Yunji's open platform: the open-API gateway and the phone-decoding service, over one shop's state
// loaded at start from the JSON file named on the command line and kept in memory.
// The phone-decoding service answers only HTTPS, reached through this program as the clients' proxy (Tunnel.cs);
// --cert names the file that keeps its certificate, to be trusted.
//   dotnet YunjiServer.dll --urls http://127.0.0.1:8090 --cert /tmp/yunji.pem shop.json
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

// Loads one shop's orders, items with their SKUs, carriers, credentials and phone numbers from a
// JSON file into a Shop, then serves four POST routes over that state until the process ends. The
// gateway route checks app_key (and session when v is 3.0) and dispatches on the method query
// value. For "pop." methods it wraps the result under data; for the rest it merges the result's
// fields into the top level, and refusals become a failure answer carrying their code. The login
// route issues tokens that the two phone routes require, and those routes also refuse any request
// not made over HTTPS. Stock, shelf status and shipment changes stay in memory, so later calls see
// earlier ones.
var dataFile = args.LastOrDefault(a => a.EndsWith(".json")) ?? Path.Combine(AppContext.BaseDirectory, "shop.json");
var shop = new Shop(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject(), DateTime.Now);

var builder = WebApplication.CreateBuilder(args);
X509Certificate2 certificate = Tunnel.Certificate("esb.yunjiglobal.com", builder.Configuration["cert"]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(listen => listen.Use(next => connection => Tunnel.Open(connection, next, certificate))));
var app = builder.Build();
app.MapPost("/opgateway/api/openapi/", (HttpRequest request) => Answer(request, body => shop.Gateway(request.Query, body)));
app.MapPost("/esbcenter/api/thirdparty/login", (HttpRequest request) => Service(request, shop.Login));
app.MapPost("/esbcenter/api/thirdparty/queryPhoneList", (HttpRequest request) => Service(request, body => shop.QueryPhones(request.Headers["token"], body, true)));
app.MapPost("/esbcenter/api/thirdparty/queryPhone", (HttpRequest request) => Service(request, body => shop.QueryPhones(request.Headers["token"], body, false)));
app.Run();

static Task<IResult> Service(HttpRequest request, Func<JsonObject, JsonObject> handle)
{
    return Answer(request, body => request.IsHttps ? handle(body) : new JsonObject { ["code"] = "yunji-403", ["msg"] = "请使用HTTPS访问" });
}

static async Task<IResult> Answer(HttpRequest request, Func<JsonObject, JsonObject> handle)
{
    string text = await new StreamReader(request.Body).ReadToEndAsync();
    JsonObject body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
    return Results.Text(handle(body).ToJsonString(), "application/json; charset=utf-8");
}

/// <summary>A request the platform refuses; its message is the reason the answer gives.</summary>
class Refused(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

class Shop
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private readonly JsonObject data;
    private readonly HashSet<string> tokens = new();
    private readonly Dictionary<string, string> shippedLines = new();

    public Shop(JsonObject data, DateTime started)
    {
        this.data = data;
        // Order times are written as minutes before the start, so the data fits any day.
        foreach (JsonObject order in Orders)
        {
            string time = started.AddMinutes(-(double)order["minutes_ago"]).ToString(TimeFormat);
            order.Remove("minutes_ago");
            foreach (string field in new[] { "create_time", "order_time", "pay_time", "modify_time" }) order[field] = time;
        }
    }

    private IEnumerable<JsonObject> Orders => data["orders"].AsArray().Select(o => o.AsObject());

    private IEnumerable<JsonObject> Items => data["items"].AsArray().Select(i => i.AsObject());

    private IEnumerable<(JsonObject item, JsonObject sku)> Skus => Items.SelectMany(i => i["skus"].AsArray().Select(s => (i, s.AsObject())));

    private static string Text(JsonNode node) => node?.ToString() ?? "";

    public JsonObject Gateway(IQueryCollection query, JsonObject body)
    {
        lock (this)
        {
            string method = query["method"];
            bool pop = method.StartsWith("pop.");
            try
            {
                if (query["app_key"] != Text(data["app_key"]) || (query["v"] == "3.0" && query["session"] != Text(data["session"])))
                    throw new Refused("1001", "用户认证失败");
                JsonNode result = (pop ? method.Substring(4) : method) switch
                {
                    "order.list.get" => OrderList(body, true),
                    "tradingorder.list.get" => OrderList(body, false),
                    "item.sku.list.get" => SkuList(body, pop),
                    "sku.price.get" => Prices(body),
                    "sku.inventory.detail.get" => Inventory(body, pop),
                    "sku.quantity.update" => UpdateQuantity(body),
                    "items.shelf.status.update" => UpdateShelfStatus(body),
                    "logistics.optional.send" => Send(body, pop),
                    _ => throw new Refused("2001", "不存在的方法:" + method)
                };
                var answer = new JsonObject { ["flag"] = "success", ["code"] = "000" };
                if (pop) answer["data"] = result;
                else foreach (var field in result.AsObject().ToList()) answer[field.Key] = field.Value?.DeepClone();
                return answer;
            }
            catch (Refused refused)
            {
                return new JsonObject { ["flag"] = "failure", ["code"] = refused.Code, ["message"] = refused.Message, ["sub_message"] = refused.Message };
            }
        }
    }

    private static (int skip, int take) Page(JsonObject body)
    {
        int size = (int)body["page_size"];
        return (((int)body["page_no"] - 1) * size, size);
    }

    private JsonObject OrderList(JsonObject body, bool byStatus)
    {
        DateTime start = DateTime.Parse(Text(body["create_time_start"])), end = DateTime.Parse(Text(body["create_time_end"]));
        var found = Orders.Where(o => DateTime.Parse(Text(o["create_time"])) is var time && time >= start && time <= end)
            .Where(o => !byStatus || Text(o["status"]) == Text(body["status"]))
            .OrderBy(o => Text(o["create_time"])).ToList();
        var (skip, take) = Page(body);
        return new JsonObject { ["total"] = found.Count, ["lists"] = new JsonArray(found.Skip(skip).Take(take).Select(o => o.DeepClone()).ToArray()) };
    }

    private JsonObject SkuList(JsonObject body, bool pop)
    {
        var found = Skus.Where(s => Text(s.item["status"]) == Text(body["status"])).ToList();
        var (skip, take) = Page(body);
        var skus = found.Skip(skip).Take(take).Select(s => (JsonNode)new JsonObject
        {
            ["item_id"] = Text(s.item["item_id"]), ["item_name"] = Text(s.item["item_name"]), ["spu_code"] = Text(s.item["spu_code"]),
            ["status"] = Text(s.item["status"]), ["vsku_no"] = Text(s.sku["vsku_no"]), ["bar_code"] = Text(s.sku["bar_code"]),
            ["properties"] = Text(s.sku["properties"])
        });
        return new JsonObject { ["total"] = found.Count, [pop ? "items" : "skus"] = new JsonArray(skus.ToArray()) };
    }

    private (JsonObject item, JsonObject sku) Sku(string vskuNo)
    {
        var found = Skus.FirstOrDefault(s => Text(s.sku["vsku_no"]) == vskuNo);
        return found.sku != null ? found : throw new Refused("3001", "SKU不存在:" + vskuNo);
    }

    private JsonObject Prices(JsonObject body)
    {
        var list = Text(body["vsku_nos"]).Split(',').Select(no => (JsonNode)new JsonObject { ["vsku_no"] = no, ["market_price"] = Sku(no).sku["market_price"].DeepClone() });
        return new JsonObject { ["success_list"] = new JsonArray(list.ToArray()) };
    }

    private JsonObject Inventory(JsonObject body, bool pop)
    {
        var numbers = pop ? body["vsku_no_list"].AsArray().Select(Text) : new[] { Text(body["vsku_no"]) };
        var list = numbers.Select(no => Sku(no)).Select(s => (JsonNode)new JsonObject
        {
            ["item_id"] = Text(s.item["item_id"]), ["vsku_no"] = Text(s.sku["vsku_no"]), ["qty"] = (int)s.sku["qty"],
            // Held by orders still awaiting shipment.
            ["order_qty"] = Orders.Where(o => Text(o["status"]) == "40").SelectMany(o => o["orders"].AsArray())
                .Where(line => Text(line["vsku_no"]) == Text(s.sku["vsku_no"])).Sum(line => (int)line["count"]),
            ["sale_qty"] = (int)s.sku["sale_qty"]
        });
        return new JsonObject { ["sku_inventorys"] = new JsonArray(list.ToArray()) };
    }

    private JsonObject UpdateQuantity(JsonObject body)
    {
        JsonObject item = Items.FirstOrDefault(i => Text(i["item_id"]) == Text(body["item_id"])) ?? throw new Refused("3002", "商品不存在:" + Text(body["item_id"]));
        foreach (JsonNode entry in body["item_list"].AsArray())
        {
            JsonNode sku = item["skus"].AsArray().FirstOrDefault(s => Text(s["vsku_no"]) == Text(entry["vsku_no"])) ?? throw new Refused("3001", "SKU不存在:" + Text(entry["vsku_no"]));
            sku["qty"] = (int)entry["sku_stock"];
        }
        return new JsonObject();
    }

    private JsonObject UpdateShelfStatus(JsonObject body)
    {
        var ids = (body["item_ids"] as JsonArray ?? throw new Refused("2002", "item_ids必须是数组")).Select(Text);
        var items = ids.Select(id => Items.FirstOrDefault(i => Text(i["item_id"]) == id) ?? throw new Refused("3002", "商品不存在:" + id)).ToList();
        foreach (JsonObject item in items) item["status"] = Text(body["type"]) == "down" ? 2 : 1;
        return new JsonObject();
    }

    private JsonNode Send(JsonObject body, bool pop)
    {
        JsonObject order = Orders.FirstOrDefault(o => Text(o["order_id"]) == Text(body["trade_order_id"])) ?? throw new Refused("4001", "订单不存在:" + Text(body["trade_order_id"]));
        var lines = order["orders"].AsArray().Select(line => Text(line["trade_order_detail_id"])).ToList();
        var results = new JsonArray();
        foreach (JsonNode entry in body[pop ? "shipments" : "items"].AsArray())
        {
            string id = Text(entry["trade_order_detail_id"]);
            string message = !lines.Contains(id) ? "订单明细不存在" : shippedLines.ContainsKey(id) ? "订单明细已发货"
                : !data["carriers"].AsArray().Select(Text).Contains(Text(entry[pop ? "express_code" : "express_name"])) ? "物流公司不存在" : null;
            if (message == null) shippedLines[id] = Text(entry["express_no"]);
            results.Add(new JsonObject { ["trade_order_detail_id"] = id, ["is_success"] = message == null, ["message"] = message ?? "发货成功" });
        }
        if (lines.All(shippedLines.ContainsKey)) order["status"] = 50;
        return pop ? results : new JsonObject { ["results"] = results };
    }

    public JsonObject Login(JsonObject body)
    {
        JsonNode service = data["service"];
        if (Text(body["app_key"]) != Text(service["app_key"]) || Text(body["secret_key"]) != Text(service["secret_key"]))
            return new JsonObject { ["code"] = "1", ["msg"] = "app_key或secret_key错误" };
        string token = Guid.NewGuid().ToString("N");
        lock (tokens) tokens.Add(token);
        return new JsonObject { ["code"] = "0", ["data"] = new JsonObject { ["token"] = token } };
    }

    /// <summary>Decodes masked numbers (without their YUNJI_ prefix): a list of the known ones, or one number.</summary>
    public JsonObject QueryPhones(string token, JsonObject body, bool list)
    {
        lock (tokens)
            if (token == null || !tokens.Contains(token)) return new JsonObject { ["code"] = "yunji-401", ["msg"] = "token无效" };
        JsonObject phones = data["phones"].AsObject();
        if (!list)
        {
            string number = Text(body["orderNo"]);
            return phones.ContainsKey(number)
                ? new JsonObject { ["code"] = "yunji-001", ["data"] = new JsonObject { ["orderNo"] = number, ["mobile"] = Text(phones[number]) } }
                : new JsonObject { ["code"] = "yunji-404", ["msg"] = "号码不存在:" + number };
        }
        var numbers = (body["orderNoList"] ?? body["phones"]).AsArray().Select(Text).Where(phones.ContainsKey);
        return new JsonObject { ["code"] = "yunji-001", ["data"] = new JsonArray(numbers.Select(n => (JsonNode)new JsonObject { ["orderNo"] = n, ["mobile"] = Text(phones[n]) }).ToArray()) };
    }
}
