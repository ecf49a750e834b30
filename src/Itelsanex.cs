/*
 * Declares the HTTP contract of a WCF REST service, with one operation per route, grouped by
 * record kind: customer, ship-to, documents, RMA, contact, order, invoice, quote, memo and others.
 * Most kinds pair a GET "...schema" route with a GET "kind/{filter}" route, and some kinds add a
 * POST route on the bare kind name that takes a JSON body. Every operation except
 * GetRMADetailSchema returns a Stream, so the implementing class writes the response bytes itself
 * instead of WCF serializing a value. The WebGet and WebInvoke templates only take effect when the
 * implementing class is exposed through a web HTTP endpoint behavior.
 */
namespace Telsanex {
    using System;
    using System.IO;
    using System.Data.Odbc;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.ServiceModel.Activation;
    using System.Runtime.Serialization.Json;
    using Properties;
    using Microsoft.VisualBasic;
    using Newtonsoft.Json;

    // NOTE: You can use the "Rename" command on the "Refactor" menu to change the interface name "Itelsanex" in both code and config file together.
    [ServiceContract]
    public interface Itelsanex {
		/// <summary>
		/// A lone Stream parameter receives the raw request body unparsed, so reading and decoding
		/// the JSON is left to the implementation; every POST operation in this contract takes its
		/// body this way.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "customer",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateCustomer(Stream content);

		[OperationContract(Name = "customerschema")]
		[WebGet(UriTemplate = "customerschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetCustomerSchema();

		/// <summary>
		/// The OperationContract Name "customer" differs from that of the Name-less CreateCustomer
		/// operation, which WCF names after its method, so the two do not clash; the WebGet and WebInvoke
		/// templates differ by verb and by the "{filter}" segment.
		/// </summary>
		[OperationContract(Name = "customer")]
        [WebGet(UriTemplate = "customer/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetCustomers(string filter);

        /// <summary>
        /// The literal "shipto" is shared with the GET template "shipto/{filter}"; WCF separates
        /// them by verb and by the extra segment, so both can stay on the same base path.
        /// </summary>
        [OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "shipto",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateShipTo(Stream content);

		[OperationContract(Name = "shiptoschema")]
		[WebGet(UriTemplate = "shiptoschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetShipToSchema();

		/// <summary>
		/// {filter} binds exactly one path segment to the parameter of the same name, so a value
		/// with an unescaped slash adds a segment and matches no template; renaming the parameter
		/// without the template makes the service fail to open.
		/// </summary>
		[OperationContract(Name = "shipto")]
        [WebGet(UriTemplate = "shipto/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetShipTos(string filter);

		[OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "customerdocuments",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateCustomerDocuments(Stream content);

		/// <summary>
		/// The template is written in mixed case, unlike the lowercase POST "customerdocuments"
		/// route, so clients must use the template text as written here.
		/// </summary>
		[OperationContract(Name = "CustomerDocumentsschema")]
		[WebGet(UriTemplate = "CustomerDocumentsschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetCustomerDocumentsSchema();

		/// <summary>
		/// The Name "customerdocuments" sets only the operation name; the URL clients call comes
		/// from the UriTemplate "CustomerDocuments/{filter}", which differs in case from the name.
		/// </summary>
		[OperationContract(Name = "customerdocuments")]
        [WebGet(UriTemplate = "CustomerDocuments/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetCustomerDocuments(string filter);

		[OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "customerdocumentcontacts",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateCustomerDocumentContacts(Stream content);

		[OperationContract(Name = "CustomerDocumentContactsschema")]
		[WebGet(UriTemplate = "CustomerDocumentContactsschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetCustomerDocumentContactsSchema();

		[OperationContract(Name = "CustomerDocumentContacts")]
        [WebGet(UriTemplate = "CustomerDocumentContacts/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetCustomerDocumentContacts(string filter);

        [OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "rma",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateRMA(Stream content);

		[OperationContract(Name = "RMAschema")]
		[WebGet(UriTemplate = "RMAschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetRMASchema();

		/// <summary>
		/// This returns string[] rather than Stream, so WCF serializes it itself per
		/// ResponseFormat, and the body is a JSON array of strings rather than bytes written by the
		/// implementation.
		/// </summary>
		[OperationContract(Name = "RMAdetailschema")]
		[WebGet(UriTemplate = "RMAdetailschema", ResponseFormat = WebMessageFormat.Json)]
		string[] GetRMADetailSchema();

		/// <summary>
		/// "RMA" is distinct from the Name-less CreateRMA, which WCF names after its method; two
		/// operations with the same name in one contract make the service fail to open, so each new
		/// Name must be unique.
		/// </summary>
		[OperationContract(Name = "RMA")]
        [WebGet(UriTemplate = "RMA/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetRMAs(string filter);

        /// <summary>
        /// RMA details have only read routes, with no POST, and their schema route above returns a
        /// string array instead of a stream.
        /// </summary>
        [OperationContract(Name = "rmadetail")]
        [WebGet(UriTemplate = "rmadetail/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetRMADetails(string filter);

        [OperationContract(Name = "salespersonschema")]
		[WebGet(UriTemplate = "salespersonschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetSalespersonSchema();

		[OperationContract(Name = "salesperson")]
        [WebGet(UriTemplate = "salesperson/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetSalesperson(string filter);

        [OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "contact",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateContact(Stream content);

		[OperationContract(Name = "contactschema")]
		[WebGet(UriTemplate = "contactschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetContactSchema();

		[OperationContract(Name = "contact")]
        [WebGet(UriTemplate = "contact/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetContacts(string filter);

        /// <summary>
        /// The public route is "payment" while the method is GetCashReceiptsHistory; because Name
        /// is set, renaming the method changes neither the URL nor the operation name, and the same
        /// holds for the catalog and invoice routes below.
        /// </summary>
        [OperationContract(Name = "paymentschema")]
		[WebGet(UriTemplate = "paymentschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetCashReceiptsHistorySchema();

		[OperationContract(Name = "payment")]
        [WebGet(UriTemplate = "payment/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetCashReceiptsHistory(string filter);

        [OperationContract(Name = "taxscheduleschema")]
        [WebGet(UriTemplate = "taxscheduleschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetTaxScheduleSchema();

		[OperationContract(Name = "taxschedule")]
        [WebGet(UriTemplate = "taxschedule/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetTaxSchedules(string filter);

        [OperationContract(Name = "jobschema")]
		[WebGet(UriTemplate = "jobschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetJobSchema();

		[OperationContract(Name = "job")]
        [WebGet(UriTemplate = "job/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetJobs(string filter);

        [OperationContract(Name = "changeorderschema")]
		[WebGet(UriTemplate = "changeorderschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetChangeOrderSchema();

		[OperationContract(Name = "changeorder")]
        [WebGet(UriTemplate = "changeorder/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetChangeOrders(string filter);

        /// <summary>
        /// The route "catalogschema" maps to GetItemSchema, so a search for "catalog" in method
        /// names will not find these two operations.
        /// </summary>
        [OperationContract(Name = "catalogschema")]
		[WebGet(UriTemplate = "catalogschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetItemSchema();

		[OperationContract(Name = "catalog")]
        [WebGet(UriTemplate = "catalog/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetItems(string filter);

        [OperationContract(Name = "invoiceschema")]
		[WebGet(UriTemplate = "invoiceschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetARInvoiceHistorySchema();

		[OperationContract(Name = "invoicedetailschema")]
		[WebGet(UriTemplate = "invoicedetailschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetARInvoiceHistoryDetailSchema();

		[OperationContract(Name = "invoice")]
        [WebGet(UriTemplate = "invoice/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetARInvoiceHistory(string filter);

        [OperationContract(Name = "quoteschema")]
        [WebGet(UriTemplate = "quoteschema", ResponseFormat = WebMessageFormat.Json)]
        Stream GetQuoteSchema();

        [OperationContract(Name = "quotedetailschema")]
        [WebGet(UriTemplate = "quotedetailschema", ResponseFormat = WebMessageFormat.Json)]
        Stream GetQuoteDetailSchema();

        [OperationContract(Name = "quote")]
        [WebGet(UriTemplate = "quote/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetQuotes(string filter);
        
        /// <summary>
        /// This POST is declared after its GET routes, but declaration order plays no part in
        /// matching: WCF dispatches on verb and template, and the literal "quote" does not collide
        /// with "quote/{filter}".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "quote",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        Stream CreateQuote(Stream content);
        
        [OperationContract(Name = "orderschema")]
        [WebGet(UriTemplate = "orderschema", ResponseFormat = WebMessageFormat.Json)]
        Stream GetOrderSchema();

        [OperationContract(Name = "orderdetailschema")]
        [WebGet(UriTemplate = "orderdetailschema", ResponseFormat = WebMessageFormat.Json)]
        Stream GetOrderDetailSchema();

        [OperationContract(Name = "order")]
        [WebGet(UriTemplate = "order/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetOrders(string filter);

        [OperationContract(Name = "orderdetail")]
        [WebGet(UriTemplate = "orderdetail/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetOrderDetails(string filter);

        /// <summary>
        /// The history routes mirror the current order routes one for one, each with its own schema
        /// route, so adding a field to one set leaves the other unchanged.
        /// </summary>
        [OperationContract(Name = "orderhistoryschema")]
		[WebGet(UriTemplate = "orderhistoryschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetOrderHistorySchema();

		[OperationContract(Name = "orderdetailhistoryschema")]
		[WebGet(UriTemplate = "orderdetailhistoryschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetOrderDetailHistorySchema();

		[OperationContract(Name = "orderhistory")]
        [WebGet(UriTemplate = "orderhistory/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetOrderHistory(string filter);

        [OperationContract(Name = "orderdetailhistory")]
        [WebGet(UriTemplate = "orderdetailhistory/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetOrderDetailHistory(string filter);

        [OperationContract(Name = "customermemoschema")]
        [WebGet(UriTemplate = "customermemoschema", ResponseFormat = WebMessageFormat.Json)]
        Stream GetCustomerMemoSchema();

        [OperationContract(Name = "customermemo")]
        [WebGet(UriTemplate = "customermemo/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetCustomerMemos(string filter);

		/// <summary>
		/// As with the other create routes, the POST literal matches the GET base path
		/// "customermemo", and the two are told apart by verb and segment count.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "customermemo",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateCustomerMemo(Stream content);

		[OperationContract(Name = "itemmemoschema")]
		[WebGet(UriTemplate = "itemmemoschema", ResponseFormat = WebMessageFormat.Json)]
		Stream GetItemMemoSchema();

		[OperationContract(Name = "itemmemo")]
        [WebGet(UriTemplate = "itemmemo/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetItemMemos(string filter);

		[OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "itemmemo",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream CreateItemMemo(Stream content);

		/// <summary>
		/// Unlike every other schema route, this one requires a {filter} segment, so a request to
		/// bare "customsqlschema" matches no template.
		/// </summary>
		[OperationContract(Name = "customsqlschema")]
		[WebGet(UriTemplate = "customsqlschema/{filter}", ResponseFormat = WebMessageFormat.Json)]
		Stream GetCustomSQLSchema(string filter);

		/// <summary>
		/// The filter segment arrives as one URL-decoded string, and what it is run against is
		/// decided entirely by the implementation.
		/// </summary>
		[OperationContract(Name = "customsql")]
        [WebGet(UriTemplate = "customsql/{filter}", ResponseFormat = WebMessageFormat.Json)]
        Stream GetCustomSQL(string filter);

		/// <summary>
		/// Login is a POST whose body is read as a raw stream, so any credentials travel in the
		/// request body instead of in the URL path.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST",
			UriTemplate = "login",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json)]
		Stream Login(Stream content);
    }
}
