/*
 * Helpers shared by the page tests. Sql runs a scalar query against the local stockcount database
 * with values bound as @p0, @p1 and so on. Reset, Material and Document seed rows for one shop.
 * Get, Upload and Confirm call the page as a browser would, carrying view state from the previous
 * response. Parallel runs are disabled for the assembly because all tests share one database and
 * one site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UploadStockFile.Tests
{
    /// <summary>
    /// Drives the page served by start.sh as a browser does, and seeds and reads its database.
    /// </summary>
    public static class Site
    {
        public const string SiteUrl = "http://127.0.0.1:8080/";
        /// <summary>
        /// The URL ends with '?' so callers append only the query string.
        /// </summary>
        const string PageUrl = SiteUrl + "UploadStockFile.aspx?";
        const string Db = "Server=127.0.0.1;Database=stockcount;User ID=stockcount;Password=stockcount";
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };

        public static object Sql(string sql, params object[] values)
        {
            using var conn = new MySqlConnection(Db);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd.ExecuteScalar();
        }

        /// <summary>Removes what earlier runs left for the shop.</summary>
        public static void Reset(int shopId)
        {
            // Details are deleted first because they are found through the shop's documents, which
            // the next statement removes.
            Sql("delete dd from docdetail dd join document d on d.DocumentID=dd.DocumentID where d.ShopID=@p0;" +
                "delete from document where ShopID=@p0; delete from sessions where ShopID=@p0; delete from stockcountsetting where ShopID=@p0", shopId);
        }

        /// <summary>A material with bar code "88" + id, counted by the shop with the stock types in a unit of unitSmallRatio small units.</summary>
        public static void Material(int shopId, int materialId, string name, decimal unitSmallRatio, params int[] stockTypes)
        {
            // replace into lets reruns reseed the same material. The unitlarge row reuses the
            // material id as its own id, and the bar code becomes "88" + id. Reset clears
            // stockcountsetting beforehand, so the plain insert per stock type does not duplicate
            // rows.
            Sql("replace into materials values (@p0, @p1, @p2, 1); replace into unitlarge values (@p0, @p0, 'Pack', 1, @p3);" +
                "replace into products values (@p0, @p4, @p2); replace into barcodedetail values (@p0, @p0)",
                materialId, "M" + materialId, name, unitSmallRatio, "88" + materialId);
            foreach (int stockType in stockTypes)
                Sql("insert into stockcountsetting values (@p0, @p1, @p2, @p1)", shopId, materialId, stockType);
        }

        /// <summary>A document of the shop; with a material, one detail of it.</summary>
        public static void Document(int shopId, int typeId, DateTime date, int status, int materialId = 0, decimal amount = 0)
        {
            // The detail row is selected from dual only when @p4 <> 0, so a materialId of 0
            // inserts the document alone; last_insert_id() is the document just inserted on this
            // connection.
            Sql("insert into document (ShopID, DocumentTypeID, DocumentDate, DocumentStatus) values (@p0, @p1, @p2, @p3);" +
                "insert into docdetail (DocumentID, MaterialID, MaterialAmount) select last_insert_id(), @p4, @p5 from dual where @p4 <> 0",
                shopId, typeId, date, status, materialId, amount);
        }

        public static string Get(string query)
        {
            // Retries once a second while the site answers 502 Bad Gateway or the request throws.
            // Past 60 tries a 502 is passed to Ok, which fails the test, and an exception is no
            // longer caught.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    HttpResponseMessage response = Http.GetAsync(PageUrl + query).Result;
                    if (response.StatusCode != HttpStatusCode.BadGateway || tries > 60)
                        return Ok(response);
                }
                catch (AggregateException) when (tries < 60) { }
                Thread.Sleep(1000);
            }
        }

        /// <summary>Opens the page and uploads the file's text with BtnUpload.</summary>
        public static string Upload(string query, string fileText, string fileName = "count.txt")
        {
            // The page is fetched first for its view state; posting the button's name and text
            // makes the page run that button's click.
            MultipartFormDataContent form = Form(Get(query), "BtnUpload", "Upload");
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(fileText)), "FileUpload1", fileName);
            return Ok(Http.PostAsync(PageUrl + query, form).Result);
        }

        /// <summary>Presses ButtonConfirm on the page that an upload answered.</summary>
        public static string Confirm(string query, string page)
        {
            // The view state comes from the page passed in, so it has to be the page that Upload
            // returned.
            return Ok(Http.PostAsync(PageUrl + query, Form(page, "ButtonConfirm", "Confirm")).Result);
        }

        /// <summary>The rows of the table: their cells' texts joined by '|', then the row's HTML.</summary>
        public static List<(string Cells, string Html)> Rows(string page)
        {
            // Takes each row that starts with a td cell, skips its first cell and joins the raw
            // cell HTML: a row x, M311, Cola, 3.00, 4.00 gives "M311|Cola|3.00|4.00". Entities
            // such as &amp; are kept.
            return Regex.Matches(page, "<tr><td.*?</tr>").Select(row => (string.Join("|",
                Regex.Matches(row.Value, "<td[^>]*>(.*?)</td>").Skip(1).Select(cell => cell.Groups[1].Value)), row.Value)).ToList();
        }

        static MultipartFormDataContent Form(string page, string button, string text)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            foreach (string field in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
            {
                // Expects the name, id and value attributes in that order; a field that is not
                // found is left out of the form.
                Match value = Regex.Match(page, "name=\"" + field + "\" id=\"" + field + "\" value=\"([^\"]*)\"");
                if (value.Success)
                    form.Add(new StringContent(value.Groups[1].Value), field);
            }
            form.Add(new StringContent(text), button);
            return form;
        }

        static string Ok(HttpResponseMessage response)
        {
            string page = response.Content.ReadAsStringAsync().Result;
            // A non-success status fails the test with the page body as its message.
            Assert.True(response.IsSuccessStatusCode, page);
            return page;
        }
    }
}
