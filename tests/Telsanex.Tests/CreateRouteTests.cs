/*
 * Posts JSON to the service's create routes through the shared ServiceFixture, then reads the
 * written rows back through the GET routes and checks them. Posted field names carry the Sage "$"
 * suffix, while rows read back key the same columns without it. All tests share one database, so
 * each uses its own customer numbers (T1 to T7), and some cases update seeded records such as ACME
 * and BOLT instead of adding new ones.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telsanex.Tests
{
    /// <summary>
    /// Joining the "service" collection gives this class the single ServiceFixture shared with
    /// ReadRouteTests, and xUnit runs the classes of one collection one after another rather than
    /// in parallel.
    /// </summary>
    [Collection("service")]
    public class CreateRouteTests
    {
        private readonly ServiceFixture service;

        public CreateRouteTests(ServiceFixture service)
        {
            this.service = service;
        }

        // Each create job answers success and its GET route returns what it wrote; an update keeps the address fields it leaves out.
        [Theory]
        [InlineData("customer", "{'ARDivisionNo$':'01','CustomerNo$':'T1','CustomerName$':'Test One','CreditLimit':750}", "customer/CustomerNo = 'T1'", "CreditLimit", "750")]
        [InlineData("shipto", "{'ARDivisionNo$':'01','CustomerNo$':'T1','ShipToCode$':'DOCK','ShipToName$':'Back dock'}", "shipto/ShipToCode = 'DOCK'", "ShipToName", "Back dock")]
        [InlineData("contact", "{'ARDivisionNo$':'01','CustomerNo$':'T1','ContactCode$':'AMY','ContactName$':'Amy Ash'}", "contact/ContactCode = 'AMY'", "ContactName", "Amy Ash")]
        [InlineData("customerdocuments", "{'ARDivisionNo$':'01','CustomerNo$':'T1','Document$':'QUOTE','DeliveryMethod$':'E','Copies':3}", "CustomerDocuments/CustomerNo = 'T1'", "Copies", "3")]
        [InlineData("customermemo", "{'ARDivisionNo$':'01','CustomerNo$':'T1','MemoCode$':'VISIT','MemoDate$':'20261201','MemoNotes$':'Met buyer'}", "customermemo/MemoCode = 'VISIT'", "MemoDate", "2026-12-01")]
        [InlineData("customer", "{'ARDivisionNo$':'01','CustomerNo$':'ACME','TelephoneNo$':'217-555-0199'}", "customer/CustomerNo = 'ACME'", "City", "Springfield")]
        [InlineData("shipto", "{'ARDivisionNo$':'01','CustomerNo$':'BOLT','ShipToCode$':'STORE','ShipToName$':'Bolt Outlet'}", "shipto/ShipToCode = 'STORE'", "ShipToCity", "Peoria")]
        [InlineData("itemmemo", "{'ItemCode$':'WIDGET','MemoCode$':'PACK','MemoNotes$':'Pack in tens'}", "itemmemo/MemoCode = 'PACK'", "MemoNotes", "Pack in tens")]
        public void CreateJobWritesWhatItsGetRouteReturns(string route, string json, string getRoute, string field, string expected)
        {
            // The data uses single quotes to stay readable; they are turned into the double quotes
            // JSON needs before posting.
            var created = service.Post(route, json.Replace('\'', '"'));
            // Passing the whole response as the message shows the service's error text when
            // success is false.
            Assert.True((bool)created["success"], created.ToString());

            // Assert.Single fails on zero rows or on several, so the filter must match exactly the
            // one record written or updated.
            var row = Assert.Single(service.Get(getRoute)["data"]);
            // Json.NET may parse a date column into a Date token, so it is formatted back before
            // comparing; MemoDate, posted as 20261201, has to read back as 2026-12-01.
            Assert.Equal(expected, row[field].Type == JTokenType.Date ? ((DateTime)row[field]).ToString("yyyy-MM-dd") : (string)row[field]);
        }

        [Fact]
        public void CustomerDocumentContactsAddLinesUnderTheDocument()
        {
            // The first object carries the document header and the first contact; the second
            // carries only a contact code.
            var created = service.Post("customerdocumentcontacts",
                "[{\"ARDivisionNo$\":\"01\",\"CustomerNo$\":\"T2\",\"Document$\":\"INVOICE\",\"DeliveryMethod$\":\"P\",\"ToContactCode$\":\"ANN\"},{\"ToContactCode$\":\"BEN\"}]");
            Assert.True((bool)created["success"], created.ToString());

            var rows = service.Get("CustomerDocumentContacts/CustomerNo = 'T2'")["data"];
            // Comparing whole sequences also checks that lines come back in the order they were
            // posted.
            Assert.Equal(new[] { "ANN", "BEN" }, rows.Select(r => (string)r["ToContactCode"]));
            // Document was sent only in the first object, so BEN's row has it only if lines take
            // their key values from the header.
            Assert.All(rows, r => Assert.Equal("INVOICE", (string)r["Document"]));
            Assert.Equal("P", (string)Assert.Single(service.Get("CustomerDocuments/CustomerNo = 'T2'")["data"])["DeliveryMethod"]);
        }

        [Fact]
        public void QuoteStoresHeaderAndOneLinePerItem()
        {
            // SalesOrderNo is given, so the service has to echo that number rather than draw the
            // next one.
            var created = service.Post("quote",
                "[{\"SalesOrderNo$\":\"0000500\",\"CustomerNo$\":\"T3\",\"CustomerPONo$\":\"PO-9\",\"ShipToName$\":\"Dock 4\",\"ItemCode$\":\"WIDGET\",\"QuantityOrdered\":4},{\"ItemCode$\":\"GADGET\",\"QuantityOrdered\":1}]");
            Assert.True((bool)created["success"], created.ToString());
            Assert.Equal("0000500", (string)created["SalesOrderNo$"]);

            var result = service.Get("quote/SO_SalesOrderHeader.SalesOrderNo = '0000500'");
            // total counts joined rows, one per line, so one header with two items gives 2.
            Assert.Equal(2, (int)result["total"]);
            var rows = result["data"];
            Assert.Equal(new[] { "WIDGET", "GADGET" }, rows.Select(r => (string)r["ItemCode"]));
            // LineSeqNo is not posted; for a new order with no lines stored, numbering counts up
            // from zero and gives 1 and 2.
            Assert.Equal(new[] { "1", "2" }, rows.Select(r => (string)r["LineSeqNo"]));
            Assert.All(rows, r => Assert.Equal("PO-9", (string)r["CustomerPONo"]));
            Assert.All(rows, r => Assert.Equal("Dock 4", (string)r["ShipToName"]));
            // OrderDate is not posted, so the service fills it with today's date.
            Assert.All(rows, r => Assert.Equal(DateTime.Today, (DateTime)r["OrderDate"]));
        }

        [Fact]
        public void RmaStoresHeaderAndOneLinePerItem()
        {
            var created = service.Post("rma",
                "[{\"RMANo$\":\"0000700\",\"CustomerNo$\":\"T4\",\"Comment$\":\"Bent\",\"ItemCode$\":\"WIDGET\",\"QuantityReturned\":2},{\"ItemCode$\":\"GADGET\",\"QuantityReturned\":1}]");
            Assert.True((bool)created["success"], created.ToString());

            // The RMA route returns headers only, so the two lines give one row.
            var header = Assert.Single(service.Get("RMA/RMANo = '0000700'")["data"]);
            Assert.Equal("T4", (string)header["CustomerNo"]);
            Assert.Equal("Bent", (string)header["Comment"]);
            Assert.Equal(DateTime.Today, (DateTime)header["RMADate"]);
            // RMANo is qualified with the header table because both joined tables have that
            // column.
            var lines = service.Get("rmadetail/RA_ReturnHeader.RMANo = '0000700'")["data"];
            // Quantities read back as text in posting order, 2 then 1.
            Assert.Equal(new[] { "2", "1" }, lines.Select(r => (string)r["QuantityReturned"]));
        }

        [Fact]
        public void QuoteAndRmaWithoutNumberTakeTheNextOne()
        {
            var quote = "[{\"CustomerNo$\":\"T5\",\"ItemCode$\":\"WIDGET\",\"QuantityOrdered\":1}]";
            // Without a number, the service asks for the next one. If the first post gets 0000501,
            // the second has to get 0000502, zero-padded to seven digits.
            int first = int.Parse((string)service.Post("quote", quote)["SalesOrderNo$"]);
            Assert.Equal((first + 1).ToString("D7"), (string)service.Post("quote", quote)["SalesOrderNo$"]);

            var rma = "[{\"CustomerNo$\":\"T5\",\"ItemCode$\":\"WIDGET\",\"QuantityReturned\":1}]";
            int firstRma = int.Parse((string)service.Post("rma", rma)["RMANo$"]);
            Assert.Equal((firstRma + 1).ToString("D7"), (string)service.Post("rma", rma)["RMANo$"]);
        }

        // A field the business object refuses, on a record or on a quote's, RMA's or document's header, fails the create.
        [Theory]
        [InlineData("customer", "{'ARDivisionNo$':'01','CustomerNo$':'T6','FavouriteColour$':'red'}", "customer/CustomerNo = 'T6'", "FavouriteColour$")]
        [InlineData("quote", "[{'SalesOrderNo$':'0000600','CustomerNo$':'T6','ItemCode$':'WIDGET','Discount':5}]", "quote/SO_SalesOrderHeader.SalesOrderNo = '0000600'", "Discount")]
        [InlineData("rma", "[{'RMANo$':'0000600','CustomerNo$':'T6','ItemCode$':'WIDGET','FavouriteColour$':'red'}]", "RMA/RMANo = '0000600'", "FavouriteColour$")]
        [InlineData("customerdocumentcontacts", "[{'ARDivisionNo$':'01','CustomerNo$':'T6','Document$':'INVOICE','ToContactCode$':'ANN','FavouriteColour$':'red'}]", "CustomerDocumentContacts/CustomerNo = 'T6'", "FavouriteColour$")]
        public void CreateWithFieldTheTableLacksFailsNamingIt(string route, string json, string getRoute, string field)
        {
            // The refused field must stop the whole create: nothing, header or line, may be stored
            // for it.
            var result = service.Post(route, json.Replace('\'', '"'));
            Assert.False((bool)result["success"], result.ToString());
            // The error sits in the first element of data, and it names the field as posted, "$"
            // included.
            Assert.Contains(field, (string)result["data"][0]["errormsg"]);
            Assert.Empty(service.Get(getRoute)["data"]);
        }

        [Fact]
        public void CustomerWithNewZipCodeAddsItOnce()
        {
            string customer = "{\"ARDivisionNo$\":\"01\",\"CustomerNo$\":\"T7\",\"City$\":\"Madison\",\"State$\":\"WI\",\"CountryCode$\":\"USA\",\"ZipCode$\":\"ZIP\"}";
            // The service is expected to add a SY_ZipCode row for 53703, taking its state code
            // from the customer's State field.
            Assert.True((bool)service.Post("customer", customer.Replace("ZIP", "53703"))["success"]);
            var zip = Assert.Single(service.Get("customsql/SELECT * FROM SY_ZipCode WHERE ZipCode = '53703'")["data"]);
            Assert.Equal("WI", (string)zip["StateCode"]);

            // Whether or not 62701 is stored before this post, exactly one row for it must remain
            // afterwards.
            Assert.True((bool)service.Post("customer", customer.Replace("ZIP", "62701"))["success"]);
            Assert.Single(service.Get("customsql/SELECT * FROM SY_ZipCode WHERE ZipCode = '62701'")["data"]);
        }
    }
}
