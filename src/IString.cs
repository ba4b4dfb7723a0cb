namespace DallaZa
{
    public class IString
    {
        /// <summary>
        /// 指定字符串进行切割并返回数组
        /// </summary>
        public static string[] Split(string s, string mark)
        {
            // Empty pieces are dropped, so repeated or edge marks yield no "" entries.
            return s.Split(new[] { mark }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// 截取x到最后的字符串
        /// </summary>
        public static string XToEnd(string s,string x)
        {
            // Returns the text after the first occurrence of x, or "" when x is missing.
            var index = s.IndexOf(x);
            if (index < 0)
                return "";

            return s.Substring(index + x.Length);
        }

        public static string PadEnd(string s, string mark)
        {
            // Returns the last non-empty piece, or "" when there is none.
            var ms = Split(s, mark);
            return ms.Length > 0 ? ms[ms.Length - 1] : "";
        }
    }
}
