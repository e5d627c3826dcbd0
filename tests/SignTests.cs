using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Torvoza.Kingshop.Api.Yunji;
using Xunit;

namespace Yunji.Tests
{
    public class SignTests
    {
        [Theory]
        [InlineData(typeof(ApiClient))]
        [InlineData(typeof(ApiClient_V3))]
        public void GetSign_IsUpperMd5OfSecretSortedPairsBodyAndSecret(Type client)
        {
            var para = new Dictionary<string, string> { { "v", "2.0" }, { "method", "order.list.get" }, { "app_key", "k1" } };
            string body = "{\"page_no\":1}";
            // The pairs are joined key then value in ordinal key order (app_key, method, v),
            // followed by the body, with the secret on both ends. The MD5 is then uppercase hex.
            string expected = string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("s3cret" + "app_keyk1" + "methodorder.list.get" + "v2.0" + body + "s3cret")).Select(b => b.ToString("X2")));

            var sign = (string)client.GetMethod("GetSign").Invoke(null, new object[] { para, body, "s3cret" });

            Assert.Equal(expected, sign);
        }
    }
}
