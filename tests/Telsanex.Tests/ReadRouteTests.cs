/*
 * Exercises the service's read side over the seeded database. Schema routes list a job's columns,
 * query routes take a SQL condition or "all" as their last path segment, customsql runs a whole
 * SELECT, and a token from login gates every route. JSON answers carry success and data, some also
 * total, and a failed query puts errormsg in data's first element. Assertions with exact counts
 * rely on the seed rows.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telsanex.Tests
{
    /// <summary>
    /// Shares the one ServiceFixture of the "service" collection, so these reads see rows the
    /// create tests have added.
    /// </summary>
    [Collection("service")]
    public class ReadRouteTests
    {
        private readonly ServiceFixture service;

        public ReadRouteTests(ServiceFixture service)
        {
            this.service = service;
        }

        // Each read job: its schema route lists the column (with "$" unless DECIMAL), its query route filters on it.
        [Theory]
        [InlineData("customerschema", "customer", "CustomerNo", "BOLT")]
        [InlineData("shiptoschema", "shipto", "ShipToCode", "STORE")]
        [InlineData("CustomerDocumentsschema", "CustomerDocuments", "Document", "STATEMENT")]
        [InlineData("CustomerDocumentContactsschema", "CustomerDocumentContacts", "ToContactCode", "TLEE")]
        [InlineData("RMAschema", "RMA", "CustomerNo", "BOLT")]
        [InlineData("salespersonschema", "salesperson", "SalespersonNo", "0200")]
        [InlineData("contactschema", "contact", "ContactCode", "TLEE")]
        [InlineData("paymentschema", "payment", "BankCode", "B")]
        [InlineData("taxscheduleschema", "taxschedule", "TaxSchedule", "NONTAX")]
        [InlineData("jobschema", "job", "JobNo", "J-200")]
        [InlineData("changeorderschema", "changeorder", "ChangeOrderNo", "CO-02")]
        [InlineData("catalogschema", "catalog", "ItemCode", "GADGET")]
        [InlineData("invoiceschema", "invoice", "CustomerNo", "BOLT")]
        [InlineData("invoicedetailschema", "invoice", "ItemCode", "GADGET")]
        [InlineData("quoteschema", "quote", "CustomerNo", "BOLT")]
        [InlineData("quotedetailschema", "quote", "ItemCode", "GADGET")]
        [InlineData("orderschema", "order", "CustomerNo", "BOLT")]
        [InlineData("orderdetailschema", "orderdetail", "ItemCode", "GADGET")]
        [InlineData("orderhistoryschema", "orderhistory", "CustomerNo", "BOLT")]
        [InlineData("orderdetailhistoryschema", "orderdetailhistory", "ItemCode", "GADGET")]
        [InlineData("customermemoschema", "customermemo", "MemoCode", "TERMS")]
        [InlineData("itemmemoschema", "itemmemo", "MemoCode", "RECALL")]
        public void ReadJobListsColumnsAndFiltersRows(string schemaRoute, string queryRoute, string column, string value)
        {
            var schema = service.Get(schemaRoute);
            Assert.True((bool)schema["success"]);
            // Only DECIMAL columns are listed without "$", so every column named here is expected
            // with it.
            Assert.Contains(column + "$", schema["data"].Select(c => (string)c["COLUMN_NAME"]));

            // The query filters by the "$" name, as the schema lists it, while result rows key the
            // same column without it.
            var result = service.Get(queryRoute + "/" + column + "$ = '" + value + "'");
            Assert.True((bool)result["success"]);
            Assert.NotEmpty(result["data"]);
            // Every returned row must hold the value, which shows the filter was applied and not
            // merely that matching rows exist.
            Assert.All(result["data"], row => Assert.Equal(value, (string)row[column]));
        }

        [Fact]
        public void SchemaRoutesMarkOnlyNonDecimalColumnsWithDollar()
        {
            var columns = service.Get("catalogschema")["data"].Select(c => (string)c["COLUMN_NAME"]).ToList();
            // StandardUnitPrice is decimal and so is listed bare, while ItemCode carries "$".
            Assert.Contains("StandardUnitPrice", columns);
            Assert.Contains("ItemCode$", columns);

            // RMAdetailschema answers a bare JSON array of names rather than a success/data
            // object, so the body is read raw; Get would fail parsing it as a JObject.
            var detail = JArray.Parse(service.Send(HttpMethod.Get, "RMAdetailschema", service.Token).Content.ReadAsStringAsync().Result);
            Assert.Equal(new[] { "RMANo$", "LineSeqNo$", "ItemCode$", "QuantityReturned", "ReasonCode$" }, detail.Select(c => (string)c));
        }

        [Fact]
        public void RmaDetailJoinsLinesToTheirHeader()
        {
            // ReasonCode is a detail column, and CustomerNo in the same row comes from the header,
            // which shows the join.
            var result = service.Get("rmadetail/ReasonCode = 'WRG'");
            Assert.True((bool)result["success"]);
            var row = Assert.Single(result["data"]);
            Assert.Equal("GADGET", (string)row["ItemCode"]);
            Assert.Equal("BOLT", (string)row["CustomerNo"]);
            Assert.Equal(1, (int)result["total"]);
        }

        [Fact]
        public void JoinRoutesKeepTheirFixedConditions()
        {
            var invoices = service.Get("invoice/all")["data"];
            // invoice/all still applies the route's built-in condition: no XD invoice may appear,
            // and two rows remain.
            Assert.Equal(2, invoices.Count());
            Assert.DoesNotContain(invoices, row => (string)row["InvoiceType"] == "XD");

            // The quote route keeps only orders of type Q, even without a filter.
            Assert.All(service.Get("quote/all")["data"], row => Assert.Equal("Q", (string)row["OrderType"]));
        }

        [Fact]
        public void CustomSqlRunsTheWholeSelect()
        {
            var schema = service.Get("customsqlschema/SELECT ItemCode, StandardUnitPrice FROM CI_Item");
            // A custom SELECT's schema lists exactly the selected columns, in order and without
            // "$".
            Assert.Equal(new[] { "ItemCode", "StandardUnitPrice" }, schema["data"].Select(c => (string)c["COLUMN_NAME"]));

            // Everything after customsql/ is run as SQL, including a comparison with a decimal
            // literal.
            var result = service.Get("customsql/SELECT SalespersonName FROM AR_Salesperson WHERE CommissionRate > 4.75");
            Assert.True((bool)result["success"]);
            Assert.Equal("Sam Seller", (string)Assert.Single(result["data"])["SalespersonName"]);
        }

        [Fact]
        public void AllFilterReturnsEveryRowAndCountsThem()
        {
            var result = service.Get("payment/all");
            Assert.True((bool)result["success"]);
            Assert.Equal(2, result["data"].Count());
            // With "all", total equals the number of rows returned.
            Assert.Equal(2, (int)result["total"]);
        }

        [Fact]
        public void QueryWhoseSqlFailsAnswersTheError()
        {
            var result = service.Get("customer/NoSuchColumn = 1");
            Assert.False((bool)result["success"]);
            // The SQL error text is passed back, so it names the unknown column.
            Assert.Contains("NoSuchColumn", (string)result["data"][0]["errormsg"]);
        }

        [Fact]
        public void LoginWithWrongPasswordFails()
        {
            var result = service.Login("wrong");
            // A wrong password gives success false and no token rather than an HTTP error.
            Assert.False((bool)result["success"]);
            Assert.Null(result["authToken"]);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not-a-token")]
        public void RouteWithoutValidTokenAnswers401(string token)
        {
            // Missing and malformed tokens both get a 401 status, not a JSON answer.
            Assert.Equal(HttpStatusCode.Unauthorized, service.Send(HttpMethod.Get, "customer/all", token).StatusCode);
        }

        // The read and create routes of catalog, orders, memos, ship-tos, quotes and RMAs check the token too.
        [Theory]
        [InlineData("catalogschema", null)]
        [InlineData("catalog/all", null)]
        [InlineData("order/all", null)]
        [InlineData("orderdetail/all", null)]
        [InlineData("customermemoschema", null)]
        [InlineData("customermemo/all", null)]
        [InlineData("itemmemoschema", null)]
        [InlineData("itemmemo/all", null)]
        [InlineData("RMAdetailschema", null)]
        [InlineData("shipto", "{'ARDivisionNo$':'01','CustomerNo$':'ANON','ShipToCode$':'X'}")]
        [InlineData("quote", "[{'CustomerNo$':'ANON','ItemCode$':'WIDGET','QuantityOrdered':1}]")]
        [InlineData("rma", "[{'CustomerNo$':'ANON','ItemCode$':'WIDGET','QuantityReturned':1}]")]
        [InlineData("customermemo", "{'ARDivisionNo$':'01','CustomerNo$':'ANON','MemoCode$':'X'}")]
        [InlineData("itemmemo", "{'ItemCode$':'WIDGET','MemoCode$':'ANON'}")]
        public void RouteWithoutTokenAnswers401(string route, string json)
        {
            // Routes with a body are posted and the others fetched; no token is sent either way.
            var method = json == null ? HttpMethod.Get : HttpMethod.Post;
            Assert.Equal(HttpStatusCode.Unauthorized, service.Send(method, route, null, json?.Replace('\'', '"')).StatusCode);
        }
    }
}
