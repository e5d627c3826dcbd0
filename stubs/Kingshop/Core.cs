// Stand-in for the Kingshop host's libraries: Torvoza.Core and Torvoza.Common.Dal (conversions and logging).
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Torvoza.Core
{
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            if (value is JValue) value = ((JValue)value).Value;
            if (value == null || value is DBNull) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int ConvertToInt(object value)
        {
            return (int)ConvertToDecimal(value);
        }

        public static decimal ConvertToDecimal(object value)
        {
            decimal result;
            return decimal.TryParse(ConvertToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static DateTime ConvertToDateTime(object value)
        {
            DateTime result;
            return DateTime.TryParse(ConvertToString(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue;
        }

        public static bool ConvertToBool(object value)
        {
            string text = ConvertToString(value);
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1";
        }
    }
}

namespace Torvoza.Common.Dal
{
    public class Log
    {
        public static readonly Log Instance = new Log();

        public void SaveLog(string title, string message)
        {
            Console.Error.WriteLine("[{0:yyyy-MM-dd HH:mm:ss}] {1} {2}", DateTime.Now, title, message);
        }

        public void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }

        public void SaveLog(string title, Exception ex, string message)
        {
            SaveLog(title, ex + Environment.NewLine + message);
        }
    }
}
