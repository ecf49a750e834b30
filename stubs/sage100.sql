-- Stand-in for the Sage 100 company database that ODBC DSN SOTAMAS90 serves: the tables the service reads
-- and writes, with the columns src/telsanex.cs names, and a few sample rows. Sage's numbers are DECIMAL.
CREATE TABLE AR_Customer (ARDivisionNo VARCHAR, CustomerNo VARCHAR, CustomerName VARCHAR, AddressLine1 VARCHAR, City VARCHAR, State VARCHAR, ZipCode VARCHAR, CountryCode VARCHAR, TelephoneNo VARCHAR, EmailAddress VARCHAR, SalespersonNo VARCHAR, TaxSchedule VARCHAR, CreditLimit DECIMAL);
INSERT INTO AR_Customer VALUES ('01', 'ACME', 'Acme Supply', '12 Main St', 'Springfield', 'IL', '62701', 'USA', '217-555-0100', 'buyer@acme.example', '0100', 'IL', 5000);
INSERT INTO AR_Customer VALUES ('01', 'BOLT', 'Bolt Hardware', '9 Oak Ave', 'Peoria', 'IL', '61602', 'USA', '309-555-0142', 'office@bolt.example', '0200', 'IL', 2500);

CREATE TABLE SY_ZipCode (ZipCode VARCHAR, CountryCode VARCHAR, City VARCHAR, StateCode VARCHAR);
INSERT INTO SY_ZipCode VALUES ('62701', 'USA', 'Springfield', 'IL');
INSERT INTO SY_ZipCode VALUES ('61602', 'USA', 'Peoria', 'IL');

CREATE TABLE SO_ShipToAddress (ARDivisionNo VARCHAR, CustomerNo VARCHAR, ShipToCode VARCHAR, ShipToName VARCHAR, ShipToAddress1 VARCHAR, ShipToCity VARCHAR, ShipToState VARCHAR, ShipToZipCode VARCHAR, ShipToCountryCode VARCHAR);
INSERT INTO SO_ShipToAddress VALUES ('01', 'ACME', 'WH1', 'Acme Warehouse', '400 Dock Rd', 'Springfield', 'IL', '62701', 'USA');
INSERT INTO SO_ShipToAddress VALUES ('01', 'BOLT', 'STORE', 'Bolt Store', '9 Oak Ave', 'Peoria', 'IL', '61602', 'USA');

CREATE TABLE AR_CustomerContact (ARDivisionNo VARCHAR, CustomerNo VARCHAR, ContactCode VARCHAR, ContactName VARCHAR, Telephone1 VARCHAR, EmailAddress VARCHAR);
INSERT INTO AR_CustomerContact VALUES ('01', 'ACME', 'JSMITH', 'Jane Smith', '217-555-0101', 'jane@acme.example');
INSERT INTO AR_CustomerContact VALUES ('01', 'BOLT', 'TLEE', 'Tom Lee', '309-555-0143', 'tom@bolt.example');

CREATE TABLE AR_CustomerDocuments (ARDivisionNo VARCHAR, CustomerNo VARCHAR, Document VARCHAR, DeliveryMethod VARCHAR, Copies DECIMAL);
INSERT INTO AR_CustomerDocuments VALUES ('01', 'ACME', 'INVOICE', 'E', 1);
INSERT INTO AR_CustomerDocuments VALUES ('01', 'BOLT', 'STATEMENT', 'P', 2);

CREATE TABLE AR_CustomerDocumentContacts (ARDivisionNo VARCHAR, CustomerNo VARCHAR, Document VARCHAR, ToContactCode VARCHAR, ToCustomerNo VARCHAR, EmailAddress VARCHAR);
INSERT INTO AR_CustomerDocumentContacts VALUES ('01', 'ACME', 'INVOICE', 'JSMITH', 'ACME', 'jane@acme.example');
INSERT INTO AR_CustomerDocumentContacts VALUES ('01', 'BOLT', 'STATEMENT', 'TLEE', 'BOLT', 'tom@bolt.example');

CREATE TABLE RA_ReturnHeader (RMANo VARCHAR, RMADate DATE, ARDivisionNo VARCHAR, CustomerNo VARCHAR, Comment VARCHAR);
INSERT INTO RA_ReturnHeader VALUES ('0000001', '2026-03-02', '01', 'ACME', 'Damaged in transit');
INSERT INTO RA_ReturnHeader VALUES ('0000002', '2026-03-09', '01', 'BOLT', 'Wrong item');

CREATE TABLE RA_ReturnDetail (RMANo VARCHAR, LineSeqNo VARCHAR, ItemCode VARCHAR, QuantityReturned DECIMAL, ReasonCode VARCHAR);
INSERT INTO RA_ReturnDetail VALUES ('0000001', '1', 'WIDGET', 2, 'DMG');
INSERT INTO RA_ReturnDetail VALUES ('0000002', '1', 'GADGET', 1, 'WRG');

CREATE TABLE AR_Salesperson (SalespersonDivisionNo VARCHAR, SalespersonNo VARCHAR, SalespersonName VARCHAR, EmailAddress VARCHAR, CommissionRate DECIMAL);
INSERT INTO AR_Salesperson VALUES ('01', '0100', 'Sam Seller', 'sam@example.com', 5);
INSERT INTO AR_Salesperson VALUES ('01', '0200', 'Rita Rep', 'rita@example.com', 4.5);

CREATE TABLE AR_CashReceiptsHistory (DepositNo VARCHAR, ARDivisionNo VARCHAR, CustomerNo VARCHAR, CheckNo VARCHAR, BankCode VARCHAR, TransactionDate DATE, PostingAmt DECIMAL);
INSERT INTO AR_CashReceiptsHistory VALUES ('00001', '01', 'ACME', '1042', 'A', '2026-02-10', 1250.5);
INSERT INTO AR_CashReceiptsHistory VALUES ('00002', '01', 'BOLT', '311', 'B', '2026-02-12', 300);

CREATE TABLE SY_SalesTaxSchedule (TaxSchedule VARCHAR, Description VARCHAR, TaxCode VARCHAR);
INSERT INTO SY_SalesTaxSchedule VALUES ('IL', 'Illinois', 'IL');
INSERT INTO SY_SalesTaxSchedule VALUES ('NONTAX', 'Exempt', 'EX');

CREATE TABLE JC1_JobMaster (JobNo VARCHAR, Description VARCHAR, ARDivisionNo VARCHAR, CustomerNo VARCHAR, Status VARCHAR, ContractAmt DECIMAL);
INSERT INTO JC1_JobMaster VALUES ('J-100', 'Warehouse shelving', '01', 'ACME', 'A', 18000);
INSERT INTO JC1_JobMaster VALUES ('J-200', 'Store remodel', '01', 'BOLT', 'C', 42000);

CREATE TABLE JC_H3_TransactionDetailHistory (JobNo VARCHAR, ChangeOrderNo VARCHAR, CostCode VARCHAR, TransactionDate DATE, Comment VARCHAR, Amount DECIMAL);
INSERT INTO JC_H3_TransactionDetailHistory VALUES ('J-100', 'CO-01', '100-10', '2026-04-01', 'Extra shelving', 1500);
INSERT INTO JC_H3_TransactionDetailHistory VALUES ('J-200', 'CO-02', '200-20', '2026-04-15', 'Added lighting', 2200);

CREATE TABLE CI_Item (ItemCode VARCHAR, ItemDescription VARCHAR, ItemType VARCHAR, ProductLine VARCHAR, StandardUnitPrice DECIMAL, StandardUnitCost DECIMAL);
INSERT INTO CI_Item VALUES ('WIDGET', 'Steel widget', '1', 'HARD', 12.5, 7.25);
INSERT INTO CI_Item VALUES ('GADGET', 'Brass gadget', '1', 'HARD', 30, 18);

CREATE TABLE AR_InvoiceHistoryHeader (InvoiceNo VARCHAR, HeaderSeqNo VARCHAR, InvoiceType VARCHAR, InvoiceDate DATE, ARDivisionNo VARCHAR, CustomerNo VARCHAR, TaxableSalesAmt DECIMAL);
INSERT INTO AR_InvoiceHistoryHeader VALUES ('0100001', '000000', 'IN', '2026-01-20', '01', 'ACME', 25);
INSERT INTO AR_InvoiceHistoryHeader VALUES ('0100002', '000000', 'XD', '2026-01-21', '01', 'ACME', 0);
INSERT INTO AR_InvoiceHistoryHeader VALUES ('0100003', '000000', 'IN', '2026-01-22', '01', 'BOLT', 30);

CREATE TABLE AR_InvoiceHistoryDetail (InvoiceNo VARCHAR, HeaderSeqNo VARCHAR, DetailSeqNo VARCHAR, ItemCode VARCHAR, QuantityShipped DECIMAL, UnitPrice DECIMAL);
INSERT INTO AR_InvoiceHistoryDetail VALUES ('0100001', '000000', '000001', 'WIDGET', 2, 12.5);
INSERT INTO AR_InvoiceHistoryDetail VALUES ('0100002', '000000', '000001', 'WIDGET', 1, 12.5);
INSERT INTO AR_InvoiceHistoryDetail VALUES ('0100003', '000000', '000001', 'GADGET', 1, 30);

CREATE TABLE SO_SalesOrderHeader (SalesOrderNo VARCHAR, OrderDate DATE, OrderType VARCHAR, ARDivisionNo VARCHAR, CustomerNo VARCHAR, CustomerPONo VARCHAR, TaxSchedule VARCHAR, ShipToName VARCHAR, ShipToAddress1 VARCHAR, ShipToCity VARCHAR, ShipToState VARCHAR, ShipToZipCode VARCHAR);
INSERT INTO SO_SalesOrderHeader VALUES ('0000001', '2026-05-04', 'S', '01', 'ACME', 'PO-77', 'IL', 'Acme Warehouse', '400 Dock Rd', 'Springfield', 'IL', '62701');
INSERT INTO SO_SalesOrderHeader VALUES ('0000002', '2026-05-06', 'Q', '01', 'BOLT', 'PO-81', 'IL', 'Bolt Hardware', '9 Oak Ave', 'Peoria', 'IL', '61602');

CREATE TABLE SO_SalesOrderDetail (SalesOrderNo VARCHAR, LineSeqNo VARCHAR, ItemCode VARCHAR, CommentText VARCHAR, QuantityOrdered DECIMAL, UnitPrice DECIMAL);
INSERT INTO SO_SalesOrderDetail VALUES ('0000001', '1', 'WIDGET', '', 4, 12.5);
INSERT INTO SO_SalesOrderDetail VALUES ('0000002', '1', 'GADGET', 'Rush', 2, 30);

CREATE TABLE SO_SalesOrderHistoryHeader (SalesOrderNo VARCHAR, OrderDate DATE, OrderType VARCHAR, OrderStatus VARCHAR, ARDivisionNo VARCHAR, CustomerNo VARCHAR);
INSERT INTO SO_SalesOrderHistoryHeader VALUES ('0000901', '2025-11-03', 'S', 'C', '01', 'ACME');
INSERT INTO SO_SalesOrderHistoryHeader VALUES ('0000902', '2025-11-09', 'S', 'C', '01', 'BOLT');

CREATE TABLE SO_SalesOrderHistoryDetail (SalesOrderNo VARCHAR, LineSeqNo VARCHAR, ItemCode VARCHAR, QuantityOrdered DECIMAL);
INSERT INTO SO_SalesOrderHistoryDetail VALUES ('0000901', '1', 'WIDGET', 10);
INSERT INTO SO_SalesOrderHistoryDetail VALUES ('0000902', '1', 'GADGET', 3);

CREATE TABLE AR_CustomerMemo (ARDivisionNo VARCHAR, CustomerNo VARCHAR, MemoCode VARCHAR, SeqNo VARCHAR, MemoDate DATE, MemoNotes VARCHAR);
INSERT INTO AR_CustomerMemo VALUES ('01', 'ACME', 'CREDIT', '000000', '2026-01-05', 'Raised credit limit');
INSERT INTO AR_CustomerMemo VALUES ('01', 'BOLT', 'TERMS', '000000', '2026-01-06', 'Net 30 agreed');

CREATE TABLE IM_ItemMemo (ItemCode VARCHAR, MemoCode VARCHAR, SeqNo VARCHAR, MemoDate DATE, MemoNotes VARCHAR);
INSERT INTO IM_ItemMemo VALUES ('WIDGET', 'SUPPLY', '000000', '2026-01-07', 'Second source approved');
INSERT INTO IM_ItemMemo VALUES ('GADGET', 'RECALL', '000000', '2026-01-08', 'Check lot numbers');
