// Stand-in for the maker's OTH library (OTH.Common): the extension methods that DLLFees calls.
using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace OTH.Common
{
    public static class CommonExtensions
    {
        /// <summary>
        /// Giá trị dưới dạng hằng chuỗi SQL, nháy đơn nhân đôi; null cho NULL
        /// </summary>
        public static string toPgVAR(this string pValue)
        {
            if (pValue == null) return "NULL";
            return "'" + pValue.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Thay mọi tham số :pName (trọn tên) bằng pValue
        /// </summary>
        public static string replacePgPara(this string pSQL, string pName, string pValue)
        {
            return Regex.Replace(pSQL, ":" + Regex.Escape(pName) + @"(?![A-Za-z0-9_])", m => pValue);
        }

        public static string replacePgPara(this string pSQL, string pName, decimal pValue)
        {
            return pSQL.replacePgPara(pName, pValue.ToString(CultureInfo.InvariantCulture));
        }

        public static string replacePgPara(this string pSQL, string[] pNames, string[] pValues)
        {
            for (int i = 0; i < pNames.Length; i++)
            {
                pSQL = pSQL.replacePgPara(pNames[i], pValues[i]);
            }
            return pSQL;
        }

        public static decimal toDecimal(this string pValue)
        {
            decimal d;
            return decimal.TryParse(pValue, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        public static bool IsEmpty(this string pValue)
        {
            return string.IsNullOrEmpty(pValue);
        }

        public static bool IsNotEmpty(this string pValue)
        {
            return !string.IsNullOrEmpty(pValue);
        }

        /// <summary>
        /// Lỗi mới ghi tên hàm và các tham số, giữ lỗi gốc trong InnerException
        /// </summary>
        public static Exception newException(this Exception ex, MethodBase pMethod, params object[] pArgs)
        {
            return new Exception(pMethod.DeclaringType?.Name + "." + pMethod.Name + "(" + string.Join(", ", pArgs) + "): " + ex.Message, ex);
        }
    }
}
