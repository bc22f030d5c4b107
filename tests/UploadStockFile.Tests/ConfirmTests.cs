/*
 * End-to-end tests of the page's Confirm button: they seed shop 41 or 42, upload a count file,
 * press Confirm, then read document and docdetail back. The first theory checks that stock types
 * 1, 2 and 3 save into document types 5, 6 and 7, dated at last month's end for monthly and today
 * otherwise, and that confirming again keeps one document with the new amount. The second checks
 * the alert shown for each refusal and that no working document is written.
 */
using System;
using Xunit;
using static UploadStockFile.Tests.Site;

namespace UploadStockFile.Tests
{
    public class ConfirmTests
    {
        static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// The first of this month minus one day is the last day of the previous month.
        /// </summary>
        static readonly DateTime LastMonthEnd = new DateTime(Today.Year, Today.Month, 1).AddDays(-1);
        static readonly string LastMonth = "&Month=" + LastMonthEnd.Month + "&Year=" + LastMonthEnd.Year;

        /// <summary>
        /// Returns one string for the working documents that staff 5 saved on that date, each
        /// detail as material/amount/current/unit. group_concat comma-joins several details, so a
        /// duplicate would fail the equality checks.
        /// </summary>
        const string CountedDetails = "select group_concat(concat_ws('/', dd.MaterialID, dd.MaterialAmount, dd.CurrentAmount, dd.UnitLargeID)) " +
            "from document d join docdetail dd on dd.DocumentID=d.DocumentID where d.ShopID=@p0 and d.DocumentTypeID=@p1 and d.DocumentDate=@p2 and d.DocumentStatus=1 and d.StaffID=5";

        [Theory]
        [InlineData(1, 5)]
        [InlineData(2, 6)]
        [InlineData(3, 7)]
        public void ConfirmSavesTheCountAsAStockCountDocument(int stockType, int documentType)
        {
            Reset(41);
            // Six small units make one stock-count unit; a type 1 document carries 12 small units
            // at last month's end, and an approved type 4 (carry-forward) document dated today is
            // present.
            Material(41, 411, "Flour", 6, stockType);
            Document(41, 1, LastMonthEnd, 2, 411, 12);
            Document(41, 4, Today, 2);
            string query = "ShopID=41&StaffID=5&StockType=" + stockType + LastMonth;
            DateTime documentDate = stockType == 3 ? LastMonthEnd : Today;

            string page = Upload(query, "88411,3\n");
            // An upload for shop 44 between this upload and its confirm must not change what shop
            // 41's confirm saves; the expected amount stays 3, not 9.
            Upload("ShopID=44&StaffID=5&StockType=1", "88411,9\n");
            Assert.Contains("window.close();", Confirm(query, page));
            // 3 is the uploaded count, 2.0000 is the system stock of 12 small units divided by 6,
            // and 411 is the unit id, which Material seeds equal to the material id.
            Assert.Equal("411/3.0000/2.0000/411", Sql(CountedDetails, 41, documentType, documentDate));

            Assert.Contains("window.close();", Confirm(query, Upload(query, "88411,4\n")));
            Assert.Equal("411/4.0000/2.0000/411", Sql(CountedDetails, 41, documentType, documentDate));
            // The second confirm replaces the details instead of adding a second document.
            Assert.Equal(1L, Sql("select count(*) from document where ShopID=41 and DocumentTypeID=@p0", documentType));
        }

        [Theory]
        [InlineData(1, "", 0, "คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้")]
        [InlineData(2, "", -1, "คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้")]
        [InlineData(3, "approved", 0, "คุณได้ทำการอนุมัติการนับสต๊อกรายเดือนแล้ว คุณจะไม่สามารถแก้ไขข้อมูลได้")]
        [InlineData(3, "next month", 0, "ยังไม่ถึงวันสิ้นเดือน ไม่อนุญาตให้บันทึกสต๊อก")]
        public void ConfirmRefusals(int stockType, string monthly, int carryForwardMonths, string alert)
        {
            Reset(42);
            Material(42, 421, "Sugar", 1, stockType);
            if (carryForwardMonths < 0)
                Document(42, 4, Today.AddMonths(carryForwardMonths), 2);
            if (monthly == "approved")
                Document(42, 7, LastMonthEnd, 2);
            DateTime month = monthly == "next month" ? Today.AddMonths(1) : LastMonthEnd;
            string query = "ShopID=42&StaffID=5&StockType=" + stockType + "&Month=" + month.Month + "&Year=" + month.Year;

            string page = Confirm(query, Upload(query, "88421,1\n"));

            Assert.Contains("alert('" + alert + "');", page);
            Assert.DoesNotContain("window.close();", page);
            // Every refusal leaves shop 42 with no working document.
            Assert.Equal(0L, Sql("select count(*) from document where ShopID=42 and DocumentStatus=1"));
        }
    }
}
