/*
 * Stateless helpers for hashing, Base64, dates, Unix millisecond timestamps, number bases, HTML
 * text handling and GB2312 byte-aware truncation, plus file logging and directory creation under
 * BasePath. The static constructor registers the code-page encodings that GetSubString and the
 * Base64 methods can name. EncryptPassword and getDataChecker both build on MD5Encrypt32, and the
 * base-36 and base-62 converters share the X36 and X62 digit alphabets, where a character's index
 * is its digit value.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace Functions
{
    public class Functions
    {
        private const string X36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Digits, then lowercase, then uppercase, so base-62 strings are case-sensitive and 'a' is
        /// 10 while 'A' is 36.
        /// </summary>
        private const string X62 = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        //注册代码页编码(GB2312等)
        static Functions()
        {
            // On .NET Core only UTF and a few other encodings are built in; without this
            // registration Encoding.GetEncoding("GB2312") throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        /// <summary>
        /// Appends a timestamp line and then the content to BasePath/log/log.txt, creating the
        /// folder and file when missing; any failure is swallowed so logging never throws to the
        /// caller.
        /// </summary>
        public void log(string content)
        {
            string isLog = "on";
            if (isLog == "on")
            {
                try
                {
                    string path = BasePath + "/log";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    string txtPath = path + "/log.txt";
                    StreamWriter file = File.AppendText(txtPath);
                    file.WriteLine(DateTime.Now.ToString());
                    file.WriteLine(content);
                    file.Close();
                }
                catch
                {

                }
            }

        }
        
        //创建文件夹
        public bool CreateDir(string path)
        {
            // For "a/b": "a/" becomes "/a/" because its first slash is not at index 0, then
            // "/a/b/" already starts with a slash; each step creates BasePath plus that prefix,
            // and empty segments from doubled slashes are skipped.
            string[] folders = path.Split('/');
            string dirPath = "";
            for (int i = 0; i < folders.Length; i++)
            {
                if (folders[i] != "")
                {
                    dirPath += folders[i] + "/";
                    if (dirPath.IndexOf("/") > 0)
                    {
                        dirPath = "/" + dirPath;
                    }
                    if (!File.Exists(BasePath + dirPath))
                    {
                        Directory.CreateDirectory(BasePath + dirPath);
                    }
                }
            }
            return true;
        }

        //获得时间戳
        public string GetTimeStamp(DateTime time)
        {
            return ConvertDateTimeToInt(time).ToString();
        }
        public string GetTimeStamp()
        {
            return ConvertDateTimeToInt(DateTime.Now).ToString();
        }

        //获得时间戳UNIX
        public static long ConvertDateTimeToInt(DateTime time)
        {
            DateTime startTime = new System.DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds since the Unix epoch; one
            // second after the epoch UTC gives 10,000,000 / 10000 = 1000. An Unspecified time is
            // treated as local by ToUniversalTime.
            long t = (time.ToUniversalTime().Ticks - startTime.Ticks) / 10000; //除10000调整为13位 

            return t;
        }

        //时间戳转DateTime
        private DateTime ConvertStringToDateTime(string timeStamp)
        {
            DateTime dtStart = new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Appending "0000" multiplies the millisecond stamp by 10000 to get ticks; a
            // non-numeric string throws FormatException.
            long lTime = long.Parse(timeStamp + "0000");
            TimeSpan toNow = new TimeSpan(lTime);
            return dtStart.Add(toNow).ToLocalTime();
        }

        //密码加密
        public string EncryptPassword(string password)
        {
            // The 32-character uppercase hex of the first hash is hashed again, so the same
            // password always gives the same 32-character string.
            return MD5Encrypt32(MD5Encrypt32(password));
        }
        //小数点补足figure位
        public static string supplyDecimal(string numberString, int figure)
        {
            // Rounds through a double to the given number of decimals; "3.14159" with figure 2
            // becomes "3.14", then the else branch pads "14" to "1400" and cuts it back to "14". A
            // non-numeric string throws FormatException.
            numberString = Convert.ToDouble(numberString).ToString("f" + figure);
            if (numberString.Substring(0) == ".")//如果首位为小数点，则在首位添加0
            {
                numberString = "0" + numberString;
            }
            // With figure 0 the formatted number has no point, so "3" becomes "3.".
            if (numberString.IndexOf(".") < 0)
            {
                numberString += ".";
                for (int i = 0; i < figure; i++)
                {
                    numberString += "0";
                }
            }
            else
            {
                string integerPart = numberString.Split('.')[0];
                string decimalPart = numberString.Split('.')[1];
                for (int i = 0; i < figure; i++)
                {
                    decimalPart += "0";
                }
                decimalPart = decimalPart.Substring(0, figure);
                numberString = integerPart + "." + decimalPart;
            }
            return numberString;
        }

        //数据校验器
        public string getDataChecker(string Data, string cKey)
        {
            // Hex of the data's MD5 plus the key, hashed again; a holder of the same key can
            // recompute this value and compare.
            return MD5Encrypt32(MD5Encrypt32(Data) + cKey);
        }

        //MD5Encryption16/32/64
        public string MD5Encrypt16(string password)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // Bytes 4 to 11 of the 16-byte hash, shown with dashes then stripped, give the middle
            // 16 characters of the 32-character hex form.
            string userKey = BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.Default.GetBytes(password)), 4, 8);
            userKey = userKey.Replace("-", "");
            return userKey;
        }
        public string MD5Encrypt32(string password)
        {
            string pwd = "";
            MD5 md5 = MD5.Create();//实例化一个md5对像
            byte[] md5s = md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            for (int i = 0; i < md5s.Length; i++)
            {
                // 将得到的字节使用大写十六进制格式
                pwd += md5s[i].ToString("X2");
            }
            return pwd;
        }
        public string MD5Encrypt64(string password)
        {
            MD5 md5 = MD5.Create();
            byte[] md5s = md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            // 16 hash bytes encode to 24 Base64 characters ending in "==".
            return Convert.ToBase64String(md5s);
        }

        //base64加密解密
        public string EncodeBase64(string code_type, string code)
        {
            string encode = "";
            // GetEncoding sits outside the try, so an unknown code page name throws; only the
            // Base64 step falls back to returning the input.
            byte[] bytes = Encoding.GetEncoding(code_type).GetBytes(code);
            try
            {
                encode = Convert.ToBase64String(bytes);
            }
            catch
            {
                encode = code;
            }
            return encode;
        }
        public string DecodeBase64(string code_type, string code)
        {
            string decode = "";
            try
            {
                // Invalid Base64 or an unknown code page both return the input unchanged, so a
                // failed decode looks the same as an input that needed none.
                byte[] bytes = Convert.FromBase64String(code);
                decode = Encoding.GetEncoding(code_type).GetString(bytes);
            }
            catch
            {
                decode = code;
            }
            return decode;
        }

        //判断是否在数组中
        public bool checkStringInArray(string str, string[] strArr)
        {
            bool isTrue = false;
            foreach (string s in strArr)
            {
                if (str == s)
                {
                    isTrue = true;
                    break;
                }
            }
            return isTrue;
        }

        //判断星期
        public string getWeekday(DateTime dt, int wType)
        {
            string[] chinaWeekday = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
            switch (wType)
            {
                case 1:
                    // Any wType other than 2, including 1, gives the full names; 2 gives the short
                    // forms. DayOfWeek has Sunday as 0, matching index 0.
                    chinaWeekday = new string[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
                    break;
                case 2:
                    chinaWeekday = new string[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
                    break;
            }
            return chinaWeekday[(int)dt.DayOfWeek];
        }

        //截断字符串
        public string GetSubString(string str, int length)
        {
            // Byte counts use GB2312, where ASCII takes one byte and a Chinese character two; x
            // starts at half the byte budget and grows by half the spare bytes, or by 1 when none
            // are spare, until the prefix overflows. For "abcdefghij" with length 6, x runs 3, 4,
            // 5, 6, 7; at 7 the shrink loop stops at x = 4 and "abc" is returned, leaving 3 bytes
            // free.
            if (length < 3) length = 3;
            int x = length >> 1;  // 当前测试字符串的长度

            int len;  // 测试字符串转换成编码格式"GB2312"后的字节长度
            int addLen;
            Encoding encoding = Encoding.GetEncoding("GB2312");
            while (true)
            {
                // When the test length passes the end, the whole string fits and is returned as
                // is.
                if (x > str.Length) break;

                len = encoding.GetByteCount(str.Substring(0, x));

                if (len <= length)
                {
                    addLen = (length - len) >> 1;
                    if (addLen > 0)
                        x += addLen;
                    else
                        x++;  // 增加测试字符串长度
                }
                else
                {
                    while (encoding.GetByteCount(str.Substring(0, x - 1)) > length - 3)
                        x--;
                    return str.Substring(0, x - 1);
                }
            }
            return str;
        }

        //移除Html标签
        public string Html2Text(string htmlStr)
        {
            if (string.IsNullOrEmpty(htmlStr))
            {
                return "";
            }
            // Style and script blocks go first with their contents, since stripping tags alone
            // would leave their code as text.
            string regexstr_style = "<style[^>]*?>[\\s\\S]*?<\\/style>"; //定义style的正则表达式
            string regexstr_script = "<script[^>]*?>[\\s\\S]*?<\\/script>"; //定义script的正则表达式
            string regexstr = "<[^>]+>"; //定义HTML标签的正则表达式
            htmlStr = Regex.Replace(htmlStr, regexstr_style, ""); //删除style
            htmlStr = Regex.Replace(htmlStr, regexstr_script, ""); //删除script
            htmlStr = Regex.Replace(htmlStr, regexstr, ""); //删除HTML
            // Every whitespace run is removed, not collapsed, so "<p>Hello world</p>" becomes
            // "Helloworld".
            htmlStr = Regex.Replace(htmlStr, "\\s*|\t|\r|\n", ""); //移除空白字符
            htmlStr = htmlStr.Replace(" ", ""); //移除空格
            htmlStr = htmlStr.Replace("\"", "");  //移除双引号
            htmlStr = htmlStr.Replace("'", ""); //移除单引号
            htmlStr = htmlStr.Replace("&nbsp;", "");
            return htmlStr.Trim(); //返回文本字符串
        }

        //判断字符是否为中文
        public static bool IsChinese(string input)
        {
            // True only when there is at least one character and all lie in U+4E00 to U+9FA5; an
            // empty string, digits or punctuation give false.
            string pattern = @"^[\u4E00-\u9FA5]+$";
            Regex regex = new Regex(pattern);
            return regex.IsMatch(input);
        }

        //编码转化
        public string htmlspecialchars(string html)
        {
            // The ampersand is replaced first so the entities made by later steps are not escaped
            // again; "a<b" becomes "a&lt;b". Single quotes are left as they are.
            string strHtml = html.Replace("&", "&amp;");
            strHtml = strHtml.Replace("<", "&lt;");
            strHtml = strHtml.Replace(">", "&gt;");
            strHtml = strHtml.Replace("\"", "&quot;");
            return strHtml;
        }

        //生成随机数
        public string GenerateRandomNumber(int Length, bool hasNum, bool hasLowerString, bool hasUpperString)
        {
            char[] constant;
            string stringStr = "";
            if (hasNum)
            {
                stringStr += "0123456789";
            }
            if (hasLowerString)
            {
                // The letter sets have no 'o' or 'O', but the X62 fallback used when no set is
                // chosen does include them. A Length of 0 or less returns an empty string.
                stringStr += "abcdefghijklmnpqrstuvwxyz";
            }
            if (hasUpperString)
            {
                stringStr += "ABCDEFGHIJKLMNPQRSTUVWXYZ";
            }
            if (stringStr == "")
            {
                stringStr = X62;
            }
            constant = stringStr.ToCharArray();

            System.Text.StringBuilder newRandom = new System.Text.StringBuilder(stringStr.Length);
            Random rd = new Random();
            for (int i = 0; i < Length; i++)
            {
                newRandom.Append(constant[rd.Next(stringStr.Length)]);
            }

            return newRandom.ToString();
        }

        //判断时间和现在的关系
        public string DateStringFromNow(DateTime dt)
        {
            TimeSpan span = DateTime.Now - dt;
            // Checked from the largest bucket down: 3.5 days gives "3天前", 90 minutes gives "1小时前",
            // and exactly one day is not over 1 day so it gives "24小时前". Spans under a second and
            // future times fall through to "1秒前".
            if (span.TotalDays > 60)
            {
                return "2个月前";
            }
            else if (span.TotalDays > 30)
            {
                return "1个月前";
            }
            else if (span.TotalDays > 14)
            {
                return "2周前";
            }
            else if (span.TotalDays > 7)
            {
                return "1周前";
            }
            else if (span.TotalDays > 1)
            {
                return string.Format("{0}天前", (int)Math.Floor(span.TotalDays));
            }
            else if (span.TotalHours > 1)
            {
                return string.Format("{0}小时前", (int)Math.Floor(span.TotalHours));
            }
            else if (span.TotalMinutes > 1)
            {
                return string.Format("{0}分钟前", (int)Math.Floor(span.TotalMinutes));
            }
            else if (span.TotalSeconds >= 1)
            {
                return string.Format("{0}秒前", (int)Math.Floor(span.TotalSeconds));
            }
            else
            {
                return "1秒前";
            }
        }

        //计算日期相减
        public string DateDiffString(DateTime DateTime1, DateTime DateTime2)
        {
            TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
            TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
            // Duration makes the difference absolute, so argument order does not matter;
            // milliseconds are dropped from the text.
            TimeSpan ts = ts1.Subtract(ts2).Duration();
            return ts.Days.ToString() + "天" + ts.Hours.ToString() + "小时" + ts.Minutes.ToString() + "分钟" + ts.Seconds.ToString() + "秒";
        }

        //计算日期相差天数
        public int DateDiff(DateTime DateTime1, DateTime DateTime2)
        {
            // Signed whole days truncated toward zero: 1.9 days gives 1, and an earlier DateTime1
            // gives a negative number.
            return DateTime1.Subtract(DateTime2).Days;
        }

        //比较日期
        public bool CompareDate(string today, string writeDate, int n)  //是否在n天之内
        {
            DateTime dt1 = Convert.ToDateTime(today);
            DateTime dt2 = Convert.ToDateTime(writeDate);
            // True while today is before writeDate plus n days, false at or after it; strings that
            // do not parse throw FormatException.
            dt2 = dt2.AddDays(n);
            if (dt1 >= dt2)  //如果时间已过
                return false;
            else
                return true;
        }

        //转换进制36
        public string Convert10To36(long val)
        {
            string result = "";
            while (val >= 36)
            {
                // Remainders are prepended, so digits come out most significant first: 100 gives
                // 100 % 36 = 28, 'S', then 2, so "2S". A negative value skips both steps and
                // returns "".
                result = X36[Convert.ToInt16(val % 36)] + result;
                val = val / 36;
            }
            if (val >= 0)
                result = X36[Convert.ToInt16(val)] + result;
            return result;
        }
        public long Convert36To10(string str)
        {
            long result = 0;
            int length = str.Length;
            for (int i = length; i > 0; i--)
            {
                // Each character's index times 36 to the power of its place from the right: "2S"
                // gives 28 + 2 × 36 = 100. Only uppercase letters are digits; any other character
                // has index -1 and lowers the sum.
                result += X36.IndexOf(str[i - 1]) * Convert.ToInt64(Math.Pow(36, length - i));
            }
            return result;
        }

        //转换进制62
        public string Convert10To62(long val)
        {
            string result = "";
            while (val >= 62)
            {
                // 100 gives 100 % 62 = 38, which is 'C' in X62, then 1, so "1C".
                result = X62[Convert.ToInt16(val % 62)] + result;
                val = val / 62;
            }
            if (val >= 0)
                result = X62[Convert.ToInt16(val)] + result;
            return result;
        }
        public long Convert62To10(string str)
        {
            long result = 0;
            int length = str.Length;
            for (int i = length; i > 0; i--)
            {
                // Case matters here: "1C" gives 38 + 1 × 62 = 100, while "1c" gives 12 + 62 = 74.
                result += X62.IndexOf(str[i - 1]) * Convert.ToInt64(Math.Pow(62, length - i));
            }
            return result;
        }



        /// <summary>
        /// Taken from the working directory when the instance is created; log and CreateDir build
        /// their paths from it, and callers may overwrite it.
        /// </summary>
        public string BasePath = Directory.GetCurrentDirectory();
    }
}
