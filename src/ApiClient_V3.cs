/*
 * Follows the same flow as ApiClient: each operation builds JSON, CallApi adds and signs the
 * common parameters, and DoPost posts with retries. This client speaks the 3.0 interface: most
 * method names carry a "pop." prefix, requests carry a session key instead of a customer id, and
 * isv_id is included in the signature. DoPost also forces TLS 1.2 and other process-wide
 * connection settings. When the server answers with an HTTP error status, DoPost reads that error
 * body through GetResponseAsString and, on the last attempt, returns it as ordinary response text
 * instead of throwing.
 */
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Web.Security;
using Torvoza.Kingshop.Api.Common;
using System.Web;
using Newtonsoft.Json;
using Torvoza.Common.Dal;
using System.Data;

namespace Torvoza.Kingshop.Api.Yunji
{
    /// <summary>
    /// Each instance holds the customer's ApiInfo and the per-platform gateway address, and keeps
    /// no other state between calls.
    /// </summary>
    public class ApiClient_V3 : IApiClient
    {
        /// <summary>
        /// Supplies AppKey, AppSecret, SessionKey and SellerNo to CallApi.
        /// </summary>
        private readonly ApiInfo _apiInfo;

        /// <summary>
        /// 正式api
        /// </summary>
        private readonly string APIURL = "https://op.yunjiglobal.com/opgateway/api/openapi/";
        private readonly string APIURL_DecodePhone = "https://esb.yunjiglobal.com/";

        /// <summary>
        /// Filled once in the constructor. Null or empty means CallApi posts to APIURL.
        /// </summary>
        private string newApiUrl = "";

        /// <summary>
        /// Used only by GetToken's login request, never for gateway signing.
        /// </summary>
        private readonly string appKey = "YOUR_APP_KEY";
        private readonly string secretKey = "YOUR_SECRET_KEY";

        public ApiClient_V3(ApiInfo apiInfo)
        {
            _apiInfo = apiInfo;
            newApiUrl = new KS2_Customer().GetApiUrlForPlatformID(apiInfo.PlatformID);
        }

        public string GetOrderList(DateTime startTime, DateTime endTime, string status, int page, int page_size)
        {
            string method = "pop.order.list.get";

            // int.Parse(status) throws FormatException on non-numeric text before any request.
            // Times are local "yyyy-MM-dd HH:mm:ss" with no zone.
            string jsonPost = JsonConvert.SerializeObject(new
            {
                bool_open_novice = 1,
                create_time_start = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                create_time_end = endTime.ToString("yyyy-MM-dd HH:mm:ss"),
                status = int.Parse(status),
                page_no = page, //页码	Number
                page_size = page_size, //int	每页行数
            });
            return CallApi(method, jsonPost);
        }

        public string GetRealTimeOrderList(DateTime startTime, DateTime endTime, int page, int page_size)
        {
            // Same window and paging as GetOrderList, without a status filter.
            string method = "pop.tradingorder.list.get";
            string jsonPost = JsonConvert.SerializeObject(new
            {
                bool_open_novice = 1,
                create_time_start = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                create_time_end = endTime.ToString("yyyy-MM-dd HH:mm:ss"),
                page_no = page,
                page_size = page_size
            });
            return CallApi(method, jsonPost);
        }

        public string GetGoodsList(string status, int pageSize, int pageIndex)
        {
            string method = "pop.item.sku.list.get";

            string jsonPost = JsonConvert.SerializeObject(new
            {
                status = status,
                page_no = pageIndex, //页码	Number1
                page_size = pageSize, //int	每页行数
            });
            return CallApi(method, jsonPost);
        }

        public string GetGoodsPriceDetail(string vsku_nos)
        {
            // This method name has no "pop." prefix, yet it is still sent with the 3.0 parameters
            // and session key.
            string method = "sku.price.get";

            string jsonPost = JsonConvert.SerializeObject(new
            {
                vsku_nos = vsku_nos, //SKU编号
            });
            return CallApi(method, jsonPost);
        }

        /// <summary>
        /// 商品库存明细查询
        /// </summary>
        /// <param name="vsku_nos"></param>
        /// <returns></returns>
        public string GetGoodsQuantityDetail(string vsku_no)
        {
            string method = "pop.sku.inventory.detail.get";

            // The single SKU is wrapped in a one-element list and only page 1 is requested, so any
            // further pages are not fetched.
            List<string> list = new List<string>();
            list.Add(vsku_no);
            string jsonPost = JsonConvert.SerializeObject(new
            {
                page_no = 1,
                vsku_no_list = list
            });
            return CallApi(method, jsonPost);
        }

        /// <summary>
        /// 库存修改
        /// </summary>
        /// <param name="itemId">商品ID</param>
        /// <param name="skuNo">SKU编号</param>
        /// <param name="qty">库存数量</param>
        public string UpdateSkuStock(string item_id, string vsku_no, int qty)
        {
            string method = "pop.sku.quantity.update";
            var itemList = new List<object>();
            itemList.Add(new
            {
                vsku_no = vsku_no,
                sku_stock = qty
            });
            // One item per call. is_full is fixed to "1" and transaction_id is a new GUID each
            // time, so a repeated call counts as a separate transaction.
            string jsonPost = JsonConvert.SerializeObject(new
            {
                item_id = item_id,
                is_full = "1",
                item_list = itemList,
                transaction_id = Guid.NewGuid().ToString()
            });

            return CallApi(method, jsonPost);
        }

        public string UpdateGoodsStatus(string item_ids, string type)
        {
            // Also unprefixed. A null item_ids throws in Split before any request.
            string method = "items.shelf.status.update";
            string jsonPost = JsonConvert.SerializeObject(new
            {
                item_ids = item_ids.Split(','), //是	Array	需要修改的商品id列表，如["49500",”49440”]
                type = type //是	String	要修改为的商品状态：down：下架 up：上架
            });

            return CallApi(method, jsonPost);
        }

        public string Delivery(string PostData)
        {
            string method = "pop.logistics.optional.send";
            // PostData is forwarded unchanged as the signed JSON body; DeliverySend builds it for
            // the older client.
            return CallApi(method, PostData);
        }

        /// <summary>
        /// 解密WMS接口TOKEN
        /// </summary>
        /// <returns></returns>
        public string GetToken()
        {
            string method = "esbcenter/api/thirdparty/login";

            string jsonPost = JsonConvert.SerializeObject(new
            {
                app_key = appKey,
                secret_key = secretKey
            });

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("body", jsonPost);

            // Returns the raw login reply with no signature or token header.
            return DoPost(APIURL_DecodePhone + method, param);
        }

        /// <summary>
        /// 获取解密后的手机号(10000/同一个返回接口处理，不支持批量)
        /// </summary>
        /// <param name="Token">解密wms接口的TOKEN</param>
        /// <param name="PostData">待解密手机号</param>
        /// <returns></returns>
        public string GetDecodePhone(string Token, string PostData)
        { 
            string result = "";

            StringBuilder log = new StringBuilder();

            string method = "esbcenter/api/thirdparty/queryPhone";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("body", PostData);

            log.AppendLine("获取云集手机号码请求参数：" + PostData);
            // Token travels in the "token" header.
            string rel = DoPost(APIURL_DecodePhone + method, param, null, Token);

            log.AppendLine("获取云集手机号码请求结果：" + rel);

            JObject resObj = JsonConvert.DeserializeObject(rel) as JObject;
            // Any code other than the expected one is logged with the request and reply, then
            // raised as an exception carrying the "msg" field.
            if (ConvertService.ConvertToString(resObj["code"]) == "yunji-001")
            {
                result = ConvertService.ConvertToString(resObj["data"]["mobile"]);
            }
            else
            {
                Log.Instance.SaveLog("云集：获取订单收件人手机号码失败!", log.ToString());
                throw new Exception("云集：获取订单收件人手机号码失败!" + ConvertService.ConvertToString(resObj["msg"]));
            }


            return result;
        }

        /// <summary>
        /// 批量解密手机号(10000/同一个返回接口)
        /// </summary>
        /// <param name="Token">解密wms接口的TOKEN</param>
        /// <param name="PostData">待解密手机号列表</param>
        /// <returns></returns>
        public string GetDecodePhoneList(string Token, string PostData)
        {
            string method = "esbcenter/api/thirdparty/queryPhoneList";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("body", PostData);
            // The reply is returned raw and unchecked.
            return DoPost(APIURL_DecodePhone + method, param, null, Token);
        }

        /// <summary>
        /// Makes three attempts in all. Web failures with an HTTP error response keep that
        /// response's body, and the last such failure returns it instead of throwing. Other
        /// failures pause three seconds and rethrow only on the last attempt.
        /// </summary>
        public static string DoPost(string url, System.Collections.Generic.IDictionary<string, string> data, System.Text.Encoding encoding = null, string Token = "")
        {
            if (encoding == null)
            {
                encoding = System.Text.Encoding.UTF8;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            string body = "";
            if (data != null && data.Count > 0)
            {
                foreach (var kv in data)
                {
                    if (kv.Key != "body")
                    {
                        builder.AppendFormat("{0}={1}&", kv.Key, System.Web.HttpUtility.UrlEncode(kv.Value));
                        continue;
                    }
                    else
                    {
                        body = kv.Value;
                    }
                }

                if (builder.Length > 0)
                {
                    builder.Length--;
                }
            }


            int repeatTimes = 3;
            string result = string.Empty;

            while (repeatTimes > 0)
            {
                repeatTimes--;
                try
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        // Sent under the header name exactly as written, "UserAgent".
                        wc.Headers.Add("UserAgent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)");
                        wc.Headers.Add("Content-Type", "application/json");
                        if (!string.IsNullOrEmpty(Token))
                        {
                            wc.Headers.Add("token", Token);
                        }
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);

                        // These assignments change ServicePointManager for the whole process on
                        // every attempt: TLS 1.2 only, revocation lists checked, up to 1000
                        // connections per endpoint, and no Expect: 100-continue handshake before
                        // the body.
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertificateValidate);
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                        System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
                        System.Net.ServicePointManager.Expect100Continue = false;

                        // "?" is added only when there are query parameters.
                        byte[] responseData = wc.UploadData(url + (!string.IsNullOrEmpty(builder.ToString()) ? ("?" + builder.ToString()) : ""), "POST", bytes);
                        return encoding.GetString(responseData);
                    }
                }
                catch (System.Net.WebException ex)
                {
                    // Non-null when the server sent an HTTP response, such as a 4xx or 5xx status;
                    // null for failures with no response, such as timeouts.
                    HttpWebResponse errResponse = ex.Response as HttpWebResponse;
                    // With no server response, the last attempt rethrows. Earlier attempts fall
                    // through and retry at once, because this branch has no pause.
                    if (errResponse == null && !(repeatTimes > 0))
                    {
                        throw ex;
                    }

                    // For an HTTP error status, the error body is read in the charset the server
                    // declared, or the current encoding otherwise, and kept in result.
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        // Reassigning encoding also changes how later attempts decode a successful
                        // reply.
                        if (!string.IsNullOrEmpty(errResponse.CharacterSet)) encoding = Encoding.GetEncoding(errResponse.CharacterSet);
                        result = GetResponseAsString(errResponse, encoding);
                    }

                    // Trace: three error-status replies in a row leave repeatTimes at 2, 1 and 0.
                    // The third attempt returns the last error body, so the caller receives it as
                    // if it were a normal reply.
                    if (!(repeatTimes > 0))
                    {
                        return result;
                    }

                }
                catch (Exception)
                {
                    // Failures that are not web exceptions rethrow after the last attempt;
                    // otherwise they wait three seconds and retry.
                    if (!(repeatTimes > 0))
                    {
                        throw;
                    }

                    System.TimeSpan ts = new System.TimeSpan(0, 0, 3);
                    System.Threading.Thread.Sleep(ts);

                }
            }
            return result;
        }

        /// <summary>
        /// Builds a query from every entry and issues a single GET with no retry. With no data, the
        /// URL still ends in "?".
        /// </summary>
        public static string DoGet(string url, IDictionary<string, string> data, System.Text.Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = System.Text.Encoding.UTF8;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            if (data != null && data.Count > 0)
            {
                foreach (var kv in data)
                {
                    builder.AppendFormat("{0}={1}&", kv.Key, System.Web.HttpUtility.UrlEncode(kv.Value));
                }

                builder.Length--;

            }

            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                byte[] responseData = wc.DownloadData(url + "?" + builder.ToString());
                return encoding.GetString(responseData);
            }
        }

        /// <summary>
        /// Accepts the certificate only when no SSL policy errors were reported.
        /// </summary>
        public static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Signs method, timestamp, format, app_key, v, sign_method, session and isv_id together
        /// with the JSON. "sign" and "body" are added only after the signature is computed.
        /// </summary>
        private string CallApi(string method, string jsonPostData)
        {
            Dictionary<string, string> para = new Dictionary<string, string>();
            para.Add("method", method);
            para.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            para.Add("format", "json");
            para.Add("app_key", _apiInfo.AppKey);
            para.Add("v", "3.0");
            para.Add("sign_method", "md5");
            para.Add("session", _apiInfo.SessionKey);

            // Added before signing, so here isv_id is part of the signed input.
            para.Add("isv_id", "YOUR_ISV_ID");

            string sign = ApiClient_V3.GetSign(para, jsonPostData, _apiInfo.AppSecret);
            para.Add("sign", sign);

            // Sent by DoPost as the raw request content, not as a query parameter.
            para.Add("body", jsonPostData);

            // Runs before the post, so failed calls invoke it too.
            Common.Common.CallApiSuccess(_apiInfo.SellerNo, "云集", method);

            // A non-empty per-platform address overrides APIURL.
            return DoPost(string.IsNullOrEmpty(newApiUrl) ? APIURL : newApiUrl, para, null, "");
        }

        /// <summary>
        /// Input is secret + sorted key/value pairs + JSON + secret, hashed to uppercase MD5 hex.
        /// Example: {session:"k", v:"3.0"}, JSON "{}" and secret S give S + "sessionk" + "v3.0" +
        /// "{}" + S.
        /// </summary>
        public static string GetSign(System.Collections.Generic.IDictionary<string, string> ComonParas, string jsonPostData, string AppSecret)
        {
            System.Text.StringBuilder originalStr = new System.Text.StringBuilder();
            System.Collections.Generic.IDictionary<string, string> dic = new System.Collections.Generic.SortedDictionary<string, string>(ComonParas);
            System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, string>> dem = dic.GetEnumerator();

            originalStr.Append(AppSecret);

            while (dem.MoveNext())
            {
                string name = dem.Current.Key;
                string value = dem.Current.Value;
                // Entries with an empty key are skipped; a null value still contributes its key.
                if (!string.IsNullOrEmpty(name))
                {
                    originalStr.Append(name).Append(value);
                }
            }
            originalStr.Append(jsonPostData);

            originalStr.Append(AppSecret);
            return FormsAuthentication.HashPasswordForStoringInConfigFile(originalStr.ToString(), "MD5").ToUpper();
        }


        /// <summary>
        /// Reads the whole response body as text. The reader, stream and response are always
        /// closed, even if reading fails, so the response cannot be read a second time.
        /// </summary>
        public static string GetResponseAsString(HttpWebResponse rsp, Encoding encoding)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();

            Stream stream = null;
            StreamReader reader = null;

            try
            {
                // 以字符流的方式读取HTTP响应  
                stream = rsp.GetResponseStream();
                // Decodes with the encoding the caller chose, normally the server's declared
                // charset.
                reader = new StreamReader(stream, encoding);

                // 每次读取不大于256字节，并写入字符串  
                char[] buffer = new char[256];
                int readBytes = 0;
                // Read counts characters, not bytes, and returns 0 at end of stream, which ends
                // the loop.
                while ((readBytes = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    result.Append(buffer, 0, readBytes);
                }
            }
            finally
            {
                // 释放资源  
                if (reader != null) reader.Close();
                // Closed after the reader and before the response itself.
                if (stream != null) stream.Close();
                if (rsp != null) rsp.Close();
            }

            return result.ToString();
        }
    }
}
