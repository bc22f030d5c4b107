/*
 * Tests what the page shows after an upload and before Confirm: a table row per file line with
 * code, name, system amount in stock-count units and counted amount, plus highlights, totals,
 * alerts for bad files, and that an uploaded file is not served back. Each test resets its own
 * shop, 31 to 34.
 */
using System;
using System.Net;
using Xunit;
using static UploadStockFile.Tests.Site;

namespace UploadStockFile.Tests
{
    public class UploadTests
    {
        static readonly DateTime Today = DateTime.Today;
        static readonly DateTime MonthStart = new DateTime(Today.Year, Today.Month, 1);

        [Fact]
        public void UploadShowsTheCountBesideTheSystemStock()
        {
            Reset(31);
            Material(31, 311, "Cola", 6, 1);
            Material(31, 312, "Fish & Chips", 1, 1);
            // Cola has 6 small units per stock-count unit, with 24 in a type 1 document last month
            // and 6 in a type 2 document today; Fish & Chips has 10 in a type 1 document.
            Document(31, 1, MonthStart.AddMonths(-1), 2, 311, 24);
            Document(31, 2, Today, 2, 311, 6);
            Document(31, 1, Today, 2, 312, 10);

            string page = Upload("ShopID=31&StaffID=5&StockType=1", "88311,4\n88312,7\nP&G-1,1\n");

            var rows = Rows(page);
            Assert.Equal(3, rows.Count);
            // The expected 3.00 is (24 − 6) / 6, so the type 2 document counts as stock going out.
            Assert.Equal("M311|Cola|3.00|4.00", rows[0].Cells);
            Assert.DoesNotContain("#FFD129", rows[0].Html);
            Assert.Equal("M312|Fish &amp; Chips|10.00|7.00", rows[1].Cells);
            // Only the Fish & Chips row, 10.00 in the system against 7.00 counted, carries the
            // #FFD129 colour.
            Assert.Contains("#FFD129", rows[1].Html);
            // An unknown code is shown with an empty name, 0.00 in the system and a red
            // background. It counts toward the message and the total of 3, and it disables
            // Confirm.
            Assert.Equal("P&amp;G-1||0.00|1.00", rows[2].Cells);
            Assert.Contains("background:red", rows[2].Html);
            Assert.Contains("พบสินค้าที่ไม่มีในระบบหรือไม่ได้ตั้งค่าการนับไว้ 1 ตัว", page);
            Assert.Contains("<span id=\"LabelTotal\">Total: 3</span>", page);
            Assert.Contains("value=\"Confirm\" disabled=\"disabled\"", page);
        }

        [Theory]
        [InlineData(1, 0, "5.00")]
        [InlineData(2, 0, "5.00")]
        [InlineData(3, 0, "12.00")]
        [InlineData(3, -1, "0.00")]
        public void EachStockTypeCountsItsOwnPeriod(int stockType, int months, string systemAmount)
        {
            Reset(32);
            // Rice is counted under all three stock types; the session dated at MonthStart becomes
            // the shop's business date, with 5 units on that day and 7 on the next.
            Material(32, 321, "Rice", 1, 1, 2, 3);
            Sql("insert into sessions (ShopID, SessionDate) values (32, @p0)", MonthStart);
            Document(32, 1, MonthStart, 2, 321, 5);
            Document(32, 1, MonthStart.AddDays(1), 2, 321, 7);

            // Daily and weekly expect 5.00, only the document on the session date; this month's
            // monthly count expects 12.00, 5 + 7; last month's expects 0.00, since both documents
            // come later.
            DateTime month = MonthStart.AddMonths(months);
            string page = Upload("ShopID=32&StaffID=5&StockType=" + stockType + "&Month=" + month.Month + "&Year=" + month.Year, "88321,5\n");

            Assert.Equal("M321|Rice|" + systemAmount + "|5.00", Assert.Single(Rows(page)).Cells);
            Assert.Contains("value=\"Confirm\" id=\"ButtonConfirm\"", page);
        }

        [Theory]
        [InlineData(true, "88331,1\nno amount\n88331,2\n", "รูปแบบไม่ถูกต้อง กรุณาตรวจสอบไฟล์นับสต๊อก")]
        [InlineData(true, "88331,1\n\n", "รูปแบบไม่ถูกต้อง กรุณาตรวจสอบไฟล์นับสต๊อก")]
        [InlineData(true, "no amount\n", "รูปแบบไม่ถูกต้อง กรุณาตรวจสอบไฟล์นับสต๊อก")]
        [InlineData(false, "88331,1\n", "ไม่พบข้อมูล กรุณาตรวจสอบการตั้งค่านับสต๊อก")]
        public void UploadAlerts(bool setUp, string file, string alert)
        {
            Reset(33);
            // An empty stockTypes array seeds no stockcountsetting row.
            Material(33, 331, "Salt", 1, setUp ? new[] { 1 } : new int[0]);

            Assert.Contains("alert('" + alert + "');", Upload("ShopID=33&StaffID=5&StockType=1", file));
        }

        [Fact]
        public void UploadedFileIsNotKeptAsAServerPage()
        {
            Reset(34);
            Material(34, 341, "Oil", 1, 1);

            // A file named count.aspx is still parsed as a count, and no page of that name can be
            // fetched afterwards.
            Assert.Equal("M341|Oil|0.00|2.00", Assert.Single(Rows(Upload("ShopID=34&StaffID=5&StockType=1", "88341,2\n", "count.aspx"))).Cells);
            Assert.Equal(HttpStatusCode.NotFound, Http.GetAsync(SiteUrl + "StockFile/count.aspx").Result.StatusCode);
        }
    }
}
