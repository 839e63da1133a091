/*
 * Unit tests for helpers that run without windows: Chinese capital amount text, yuan and cent
 * parsing, configuration save and load, per-printer profiles, margin and scaling geometry, crash
 * reports, and JSON round trips.
 */
using System;
using System.IO;
using PiaojuPrint.Core;
using Xunit;

namespace PiaojuPrint.Tests
{
    public class BuildTests
    {
        /// <summary>
        /// A static constructor, so TestHome.NewDir is called once, before any test in this class
        /// runs.
        /// </summary>
        static BuildTests() { TestHome.NewDir(); }

        [Theory]
        [InlineData("0", "零元整")]
        [InlineData("1", "壹元整")]
        [InlineData("1005", "壹仟零伍元整")]
        [InlineData("10005", "壹万零伍元整")]
        [InlineData("100000", "壹拾万元整")]
        [InlineData("1409.50", "壹仟肆佰零玖元伍角整")]
        [InlineData("10.05", "壹拾元零伍分")]
        [InlineData("123456789.12", "壹亿贰仟叁佰肆拾伍万陆仟柒佰捌拾玖元壹角贰分")]
        [InlineData("100000000", "壹亿元整")]
        public void AmountInChineseCapitals(string yuan, string expected)
        {
            // The amount is parsed with InvariantCulture so "1409.50" reads the same under any
            // locale. The cases cover zero, a single 零 for gaps inside and across the 万 and 亿
            // groups, and 整 only when no fen follows.
            Assert.Equal(expected, AmountText.ToChinese(decimal.Parse(yuan, System.Globalization.CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void AmountFromCentsAndPositionDigits()
        {
            // The long overload takes cents: 12856050 is 128560.50 yuan.
            Assert.Equal("壹拾贰万捌仟伍佰陆拾元伍角整", AmountText.ToChinese(12856050L));
            // PositionDigits marks unused positions with '\0'; dropping those must leave the
            // digits 12856050.
            Assert.Equal("12856050", new string(Array.FindAll(AmountText.PositionDigits(12856050), c => c != '\0')));
            // ParseYuan must accept a ￥ sign and thousands separators, and ToCents turns 128560.50
            // back into 12856050.
            Assert.Equal(12856050, Util.ToCents(Util.ParseYuan("￥128,560.50")));
        }

        [Fact]
        public void ConfigSavedThenLoadedKeepsValues()
        {
            // The company name contains double quotes, so saving must escape them and loading must
            // restore them.
            var c = new AppConfig { CompanyName = "示范商行 \"总部\"", MarginTop = 12.5, Copies = 3, Depts = new[] { "生产部", "财务部" }, HideAds = true };
            c.Save();
            AppConfig.Invalidate();
            var back = AppConfig.Load();
            Assert.Equal("示范商行 \"总部\"", back.CompanyName);
            Assert.Equal(12.5, back.MarginTop);
            Assert.Equal(3, back.Copies);
            Assert.True(back.HideAds);
            Assert.Equal(new[] { "生产部", "财务部" }, back.Depts);
        }

        [Fact]
        public void ConfigWithBadJsonFallsBackToDefaults()
        {
            Util.EnsureDirs();
            // Truncated JSON must make Load fall back to defaults: Copies 1 and an empty company
            // name.
            File.WriteAllText(Util.ConfigPath, "{\"Copies\": 0, \"CompanyName\": ");
            var c = AppConfig.Load();
            Assert.Equal(1, c.Copies);
            Assert.Equal("", c.CompanyName);
            // Well-formed JSON with bad values: Copies -4 must become 1, and the unknown
            // orientation portrait must become tall.
            File.WriteAllText(Util.ConfigPath, "{\"Copies\": -4, \"PaperOrientation\": \"portrait\"}");
            c = AppConfig.Load();
            Assert.Equal(1, c.Copies);
            Assert.Equal("tall", c.PaperOrientation);
            File.Delete(Util.ConfigPath);
        }

        [Fact]
        public void PrintProfilesSetGetRemove()
        {
            // Set gets a padded name and Get the trimmed one, so the name must be trimmed on the
            // way in.
            PrintProfiles.Set(" 测试打印机 ", new PrintProfile { OffsetY = -20, MarginBottom = 60, Orientation = "tall" });
            var p = PrintProfiles.Get("测试打印机");
            Assert.NotNull(p);
            Assert.Equal(-20, p.OffsetY);
            // The profile's OffsetY of -20 must win over the config's 5, and Copies 0 must come
            // out as 1.
            var opt = PrintProfiles.MakeOptions(new AppConfig { PrintOffsetY = 5 }, "测试打印机", 0);
            Assert.Equal(-20, opt.OffsetY);
            Assert.Equal("tall", opt.Orientation);
            Assert.Equal(1, opt.Copies);
            PrintProfiles.Remove("测试打印机");
            Assert.Null(PrintProfiles.Get("测试打印机"));
        }

        [Fact]
        public void GeometryMarginRules()
        {
            // Margins are held to 5..40: 1 rises to 5, and 60 falls to 40.
            Assert.Equal(5, PrintGeometry.ClampMargin(1));
            Assert.Equal(40, PrintGeometry.ClampMargin(60));
            // Combining user margins of 1 on every side with MarginSet(7, 4, 2, 0) must give left
            // 7 and top 5.
            var eff = PrintGeometry.EffectiveMargins(new MarginSet(1), new MarginSet(7, 4, 2, 0));
            Assert.Equal(7, eff.Left);
            Assert.Equal(5, eff.Top);
            // Paper of 240 by 140 mm with 11 mm margins must be scaled by a factor between 0.98
            // and 0.99. Paper of 140 by 240 mm rotated 270 degrees must fit unscaled, with an ink
            // width of 120 mm to two decimal places.
            var plan = PrintGeometry.Compute(new PrintGeometryInput { PaperWMm = 240, PaperHMm = 140, UserMargins = new MarginSet(11) });
            Assert.True(plan.Scaled);
            Assert.InRange(plan.Scale, 0.98, 0.99);
            plan = PrintGeometry.Compute(new PrintGeometryInput { PaperWMm = 140, PaperHMm = 240, Rotation = 270 });
            Assert.False(plan.Scaled);
            Assert.Equal(120, plan.InkRectMm.Width, 2);
        }

        [Fact]
        public void CrashReportWritesReadableLog()
        {
            // The report file must hold the message, the exception type name, the context text and
            // the winsqlite3 name.
            string f = Crash.Report(new InvalidOperationException("测试异常"), "单元测试");
            string text = File.ReadAllText(f);
            Assert.Contains("测试异常", text);
            Assert.Contains("InvalidOperationException", text);
            Assert.Contains("单元测试", text);
            Assert.Contains("winsqlite3", text);
        }

        [Fact]
        public void JsonRoundTripsNestedValues()
        {
            // The dictionary mixes a string with a quote, a newline and a backslash, a number, a
            // bool, a list and a PaymentLayout object, so one round trip covers both escaping and
            // nesting.
            var d = Json.ParseObject(Json.Stringify(new System.Collections.Generic.Dictionary<string, object>
            {
                { "a", "x\"y\n\\" }, { "n", 1.5 }, { "b", true }, { "l", new System.Collections.Generic.List<object> { "p", 2 } },
                { "o", new PaymentLayout() }
            }, true));
            Assert.Equal("x\"y\n\\", Json.Str(d, "a", ""));
            Assert.Equal(1.5, Json.Num(d, "n", 0));
            Assert.True(Json.Bool(d, "b", false));
            Assert.Equal(2, Json.Arr(d, "l").Count);
            // The nested PaymentLayout must serialise with Style.Version set to 2.0.
            Assert.Equal("2.0", Json.Str(Json.Obj(Json.Obj(d, "o"), "Style"), "Version", ""));
            // An unterminated array must throw FormatException instead of returning a partial
            // object.
            Assert.Throws<FormatException>(() => Json.ParseObject("{\"a\": [1, 2"));
        }
    }
}
