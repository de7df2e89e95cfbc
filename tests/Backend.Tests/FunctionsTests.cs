/*
 * Checks the Functions helpers on fixed inputs: hashes, number bases, decimal formatting, text
 * encoding, HTML handling, date arithmetic, and the folder and log writes that BasePath roots. One
 * instance serves every check, and the static members are called on the type.
 */
using System;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    public class FunctionsTests
    {
        private readonly Functions.Functions functions = new Functions.Functions();

        [Fact]
        public void HashesTextNumbersDatesAndFolders()
        {
            Assert.Equal("E10ADC3949BA59ABBE56E057F20F883E", functions.MD5Encrypt32("123456"));
            // The 16-character form is characters 9 to 24 of the 32-character form for the same
            // input.
            Assert.Equal("49BA59ABBE56E057", functions.MD5Encrypt16("123456"));
            Assert.Equal("4QrcOUm6Wau+VuBX8g+IPg==", functions.MD5Encrypt64("123456"));
            Assert.Equal("F5D2B6497271CA48DEBCB94F229D8C67", functions.EncryptPassword("123456"));
            Assert.Equal("CEE6152A63A951FDB924BE25F5E8E7D6", functions.getDataChecker("data", "key"));

            // Each base conversion is checked both ways, so each pair must stay inverse.
            Assert.Equal("21I3V9", functions.Convert10To36(123456789));
            Assert.Equal(123456789, functions.Convert36To10("21I3V9"));
            Assert.Equal("8m0Kx", functions.Convert10To62(123456789));
            Assert.Equal(123456789, functions.Convert62To10("8m0Kx"));
            // supplyDecimal rounds rather than cuts, so 3.14159 to three places gives 3.142. It
            // also pads with zeros, so 5 becomes 5.00.
            Assert.Equal("3.14", Functions.Functions.supplyDecimal("3.14159", 2));
            Assert.Equal("3.142", Functions.Functions.supplyDecimal("3.14159", 3));
            Assert.Equal("5.00", Functions.Functions.supplyDecimal("5", 2));

            // With a limit of 8, the longer text is cut to its first two characters. Text already
            // that short is returned as is.
            Assert.Equal("中文", functions.GetSubString("中文字符串测试", 8));
            Assert.Equal("中文", functions.GetSubString("中文", 8));
            // The named encoding picks the bytes that get Base64-encoded, so the same text gives
            // different strings in UTF-8 and GB2312.
            Assert.Equal("5Lit5paH", functions.EncodeBase64("utf-8", "中文"));
            Assert.Equal("1tDOxA==", functions.EncodeBase64("gb2312", "中文"));
            Assert.Equal("中文", functions.DecodeBase64("gb2312", "1tDOxA=="));
            Assert.Equal("中文", functions.DecodeBase64("utf-8", "5Lit5paH"));
            // Style and script blocks go with their contents and tags are stripped. The space
            // between words is dropped too.
            Assert.Equal("HelloWorld", functions.Html2Text("<style>p{}</style><p>Hello <b>World</b></p><script>x()</script>"));
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;&lt;/a&gt;", functions.htmlspecialchars("<a href=\"x\">&</a>"));

            // A gap of one day, three hours, four minutes and five seconds is written out unit by
            // unit.
            Assert.Equal("1天3小时4分钟5秒", functions.DateDiffString(new DateTime(2026, 1, 1), new DateTime(2026, 1, 2, 3, 4, 5)));
            // The dates are four days apart, which is inside a limit of 7 days but not of 3.
            Assert.True(functions.CompareDate("2026-01-05", "2026-01-01", 7));
            Assert.False(functions.CompareDate("2026-01-05", "2026-01-01", 3));
            DateTime summer = new DateTime(2026, 7, 1, 12, 0, 0);
            // The result matches the Unix milliseconds of the time read as local time.
            Assert.Equal(new DateTimeOffset(summer).ToUnixTimeMilliseconds(), Functions.Functions.ConvertDateTimeToInt(summer));

            // A fresh temporary BasePath keeps the created folder and the log file out of the
            // program's own folder.
            functions.BasePath = Directory.CreateTempSubdirectory("functions").FullName;
            Assert.True(functions.CreateDir("/upload/files/6543210/"));
            Assert.True(Directory.Exists(Path.Combine(functions.BasePath, "upload", "files", "6543210")));
            functions.log("written");
            Assert.Contains("written", File.ReadAllText(Path.Combine(functions.BasePath, "log", "log.txt")));
        }
    }
}
