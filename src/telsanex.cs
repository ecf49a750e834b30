/*
 * Exposes a JSON-over-HTTP service that reads and writes records in a Sage 100 company. Login
 * checks configured credentials and stores a GUID token in a static list. validateAuth later
 * compares the AuthToken header of each data request with that list. Read endpoints send SQL
 * through ODBC via GetSageSchema, GetSageData, GetNestedSageData or GetSageSchemaSQL, each of
 * which returns either the rows or a one-element error array, and wrap the result with success and
 * total fields. Create endpoints turn the request body into a DataTable, open a ProvideX session
 * (user, company, date, module, program task), and for each row set the key values, call nSetKey,
 * set the remaining columns and call nWrite; header/line objects add one line per row through
 * oLines. Every response is UTF-8 JSON in a MemoryStream, and exceptions raised inside a try block
 * come back as success:false with a data array of {error, errormsg}.
 */
using System.IO;
using System.Data.Odbc;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System;
using System.ServiceModel.Web;
using System.Net;
using Microsoft.VisualBasic;
using System.Linq;
using System.Security.Policy;
using System.Web;

namespace Telsanex
{
    /// <summary>
    /// Implements Itelsanex. The only state that outlives a call is the static token list. Every
    /// request builds its own ODBC connections and ProvideX sessions, closing connections in
    /// finally blocks and disposing api and session objects through using blocks.
    /// </summary>
    public class telsanex : Itelsanex
    {
        /// <summary>
        /// Tokens issued by Login. The field is static, so every service instance and request
        /// thread shares it, which is why both the Add in Login and the Contains in validateAuth
        /// lock on the list. Matching is exact, case-sensitive string equality, so a token must be
        /// sent back exactly as Login returned it.
        /// </summary>
        private static List<string> authTokens = new List<string>();

        /// <summary>
        /// Guard called at the start of every data endpoint. When the call sits before a method's
        /// try block, the WebFaultException reaches the client as an HTTP 401. When it sits inside
        /// a try (CreateCustomer, CreateCustomerDocuments, CreateCustomerDocumentContacts_bad), the
        /// catch turns it into a success:false JSON body instead.
        /// </summary>
        private void validateAuth()
        {
            // Reads the header from the current WCF web request, so this method only works while a
            // web operation is in progress.
            string authToken = WebOperationContext.Current.IncomingRequest.Headers["AuthToken"];
            // A missing header gives null and an empty one gives "", and both are rejected before
            // the list is consulted.
            if (string.IsNullOrEmpty(authToken))
            {
                throw new WebFaultException(HttpStatusCode.Unauthorized);
            }

            // Validate the token if it's in the authenticate token collection
            lock (authTokens)
            {
                // Lookup is a linear scan of every issued token, so its cost grows with the number
                // of successful logins.
                if (!authTokens.Contains(authToken))
                {
                    throw new WebFaultException(HttpStatusCode.Unauthorized);
                }
            }
        }


        /// <summary>
        /// Accepts a JSON object with username and password and compares both with the ServiceUser
        /// and ServicePass settings using ordinal, case-sensitive equality. On a match it issues a
        /// new token. The reply is {"authToken": guid, "success": true} or just {"success": false}.
        /// Malformed JSON or any other exception yields success:false plus the error array. Login
        /// itself needs no token.
        /// </summary>
        public Stream Login(Stream content)
        {
            var result = new JObject();

            try
            {
                // Validate license for login operation
                validateLicense();

                // A body that is not a JSON object makes JObject.Parse throw, and the catch below
                // reports the parser's message to the caller.
                string reqString = new StreamReader(content).ReadToEnd();
                JObject jObject = JObject.Parse(reqString);
                bool ok = false;
                // SelectToken returns null for an absent property and the string cast keeps it
                // null, so a missing field fails the IsNullOrEmpty test and ok stays false. A
                // numeric token is cast to its text form instead.
                string userName = (string)jObject.SelectToken("username");
                string password = (string)jObject.SelectToken("password");
                if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
                {
                    // Both settings must match. An empty ServiceUser or ServicePass setting can
                    // never match, because empty inputs were already excluded.
                    ok = userName == Properties.Settings.Default.ServiceUser && password == Properties.Settings.Default.ServicePass;
                }
                if (ok)
                {
                    // Default Guid format: 36 characters made of 32 hex digits and four hyphens.
                    // Clients send this exact text in the AuthToken header.
                    string guid = Guid.NewGuid().ToString();
                    result["authToken"] = guid;
                    lock (authTokens)
                    {
                        // The token becomes valid for every later request in this process as soon
                        // as it is added here, even before the response is written.
                        authTokens.Add(guid);
                    }
                }
                result["success"] = ok;
                // On success the reply lists authToken before success, because JObject keeps
                // insertion order.
                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
            catch (Exception ex)
            {
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                // data holds the one-element array [{"error":"Error ","errormsg":message}], the
                // error shape that every method in this class produces.
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }


        private void validateLicense()
        {
        }


        /// <summary>
        /// Pads MemberID to at least 32 characters by appending every second printable ASCII code
        /// from 33 upward (33, 35, 37, ...). It uses that text as the passphrase for AESD, then
        /// removes 8 characters from each end of the decrypted text. Example: a 28-character
        /// MemberID gains codes 33, 35, 37 and 39 and stops at 32; a 40-character one is used
        /// unchanged. Any exception, including a null MemberID, returns an empty string.
        /// </summary>
        private string Decrypt256(string s, string MemberID)
        {
            try
            {
                var v = MemberID;
                // The loop can append at most 47 characters (odd codes 33 through 125), which is
                // enough for an empty MemberID to reach 32.
                for (int i = 33; i <= 126; i += 2)
                {
                    if (v.Length >= 32) break;
                    v += ((char)i).ToString();
                }
                // AESD returns an exception message instead of throwing, so v1 is always a string
                // here.
                var v1 = AESD(s, v);
                // Substring(8, Length - 16) keeps only the middle. A 24-character result yields
                // its middle 8 characters, and anything shorter than 16 throws
                // ArgumentOutOfRangeException, which the catch turns into "".
                var newString = v1.Substring(8, (v1.Length - 16));
                return newString;
            }
            catch (Exception e)
            {
                // Every failure, whether in padding, decryption or trimming, collapses to the same
                // empty-string result.
                return "";
            }
        }

        /// <summary>
        /// Decrypts text of the form &lt;base64 IV&gt;==&lt;base64 ciphertext&gt; with AES in CBC
        /// mode. The key is the SHA-256 hash of the ASCII passphrase, giving 32 bytes and therefore
        /// AES-256. RijndaelManaged keeps its default 128-bit block and PKCS7 padding, so the IV
        /// must decode to 16 bytes. The plaintext is decoded as ASCII, and failures return the
        /// exception message instead of throwing.
        /// </summary>
        private string AESD(string ciphertext, string key)
        {
            RijndaelManaged AES = new RijndaelManaged();
            // SHA256Cng is the CNG-backed SHA-256 implementation. Its only use is hashing the
            // passphrase into a 32-byte key.
            SHA256Cng SHA = new SHA256Cng();

            // iv starts empty so the variable exists before the try. It is always reassigned from
            // the split before use.
            string iv = "";
            try
            {
                // A 16-byte IV always encodes to 22 base64 characters plus "==", so the first
                // piece with "==" added back restores it exactly. The split gives 2 pieces when
                // the ciphertext's base64 has no "==" ending and 3 when it does. In the 3-piece
                // case the padding is added back to the ciphertext.
                String[] split = ciphertext.Split(new[] { "==" }, StringSplitOptions.None);
                iv = split[0] + "==";
                // With only one piece (no "==" anywhere), split[1] throws IndexOutOfRangeException
                // and the catch returns its message.
                ciphertext = (split.Length == 3) ? split[1] + "==" : split[1];

                // Encoding.ASCII replaces non-ASCII characters in the passphrase with '?' before
                // hashing, so two passphrases that differ only in such characters produce the same
                // key.
                AES.Key = SHA.ComputeHash(Encoding.ASCII.GetBytes(key));
                // Assigning an IV whose length is not 16 bytes throws CryptographicException,
                // which is reported through the catch like any other failure.
                AES.IV = Convert.FromBase64String(iv);
                AES.Mode = CipherMode.CBC; // Assume CBC mode
                // The decryptor uses the Key, IV and Mode values assigned just above, so those
                // assignments must stay before this call.
                ICryptoTransform objtransform = AES.CreateDecryptor();

                byte[] input = Convert.FromBase64String(ciphertext);
                // TransformFinalBlock decrypts the whole buffer and removes the PKCS7 padding.
                // Bytes above 127 in the result come out as '?' under ASCII decoding.
                return Encoding.ASCII.GetString(objtransform.TransformFinalBlock(input, 0, input.Length));
            }
            catch (Exception e)
            {
                // The message text is returned as if it were plaintext, so Decrypt256 then trims
                // it like any other result.
                return e.Message;
            }
        }


        /// <summary>
        /// Creates AR customer records from a single JSON object whose property names are Sage
        /// field names; ARDivisionNo$ and CustomerNo$ are required. The body is wrapped in [ ] so
        /// it deserializes to a one-row DataTable, and each row drives its own AR_Customer_bus
        /// object inside one session. A write result other than 1 returns success:false
        /// immediately. Otherwise the reply echoes the last row's division and customer numbers.
        /// </summary>
        public Stream CreateCustomer(Stream content)
        {
            var result = new JObject();

            try
            {
                // This call sits inside the try, so an invalid token produces a success:false JSON
                // body rather than an HTTP 401.
                validateAuth();

                // Only the exact value "Y" enables the per-field checks below. With any other
                // value, a failed nSetValue is ignored and only the final nWrite decides the
                // outcome.
                string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

                // The whole body is read as text because it is logged before it is parsed.
                string reqString = new StreamReader(content).ReadToEnd();
                // Logging happens before parsing, so even a malformed request leaves a trace in
                // the ErrorFile log.
                Log("CreateCustomer REQ: " + reqString);
                // Reformatting and then stripping "\r\n" gives a single-line object. Line breaks
                // inside string values are escaped in JSON text, so only formatting breaks are
                // removed.
                var cleanJSON = JObject.Parse(reqString).ToString();
                cleanJSON = cleanJSON.Replace("\r\n", "");
                // The brackets turn the object into a one-element array, because the DataTable
                // converter expects an array of row objects.
                cleanJSON = "[" + cleanJSON + "]";

                // Each property becomes a column and the object becomes row 0. Every cell is read
                // back through ToString below, so the inferred column types only matter for how
                // values print.
                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ARCustomerNo = "";
                string ARDivisionNo = "";
                string columnName = "";
                string cellValue = "";


                // reval holds the return code of the last call to a business object. In this
                // method 1 means success and 0 means failure, and it is overwritten by every call.
                int reval = 0;
                string sError = "";
                string sBusError = "";
                string SageCountry = "";
                string SageState = "";
                string SageCity = "";
                string SageZip = "";


                // Sage 100 Proc Implementation

                string PVXPath = Properties.Settings.Default.PVXPath;

                // api and session are disposed at the end of their using blocks, so every request
                // starts and tears down its own ProvideX environment. Init must run before any
                // NewObject call.
                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    // PVXPath comes from settings and points Init at the Sage installation. A
                    // wrong path makes this call throw, and the catch reports it.
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        // Session setup runs in a fixed order: user and company, then module date
                        // and module, then the program task. Every create method here repeats this
                        // sequence.
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        // DateTime.Today.ToString() formats the date with the server's current
                        // culture, so the text sent depends on the host's regional settings.
                        session.InvokeMethod("nSetDate", "A/R", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "A/R");

                        // nLookupTask returns the task id of the AR_Customer_ui program, which
                        // nSetProgram then makes current. The result is cast straight to int, so a
                        // non-integer return throws InvalidCastException into the catch.
                        int nTask_custUI = (int)session.InvokeMethod("nLookupTask", "AR_Customer_ui");
                        session.InvokeMethod("nSetProgram", nTask_custUI);

                        for (int l = 0; l < dt.Rows.Count; l++)
                        {
                            // A new business object for every row keeps one row's keys and values
                            // from carrying over into the next. session.GetObject() binds it to
                            // the configured session.
                            var customer = new DispatchObject(api.InvokeMethod("NewObject", "AR_Customer_bus", session.GetObject()));

                            ARDivisionNo = dt.Rows[l]["ARDivisionNo$"].ToString();
                            // A request without the ARDivisionNo$ column makes the DataRow indexer
                            // throw ArgumentException, which the catch reports as the error
                            // message.
                            reval = (int)customer.InvokeMethod("nSetKeyValue", "ARDivisionNo$", ARDivisionNo);


                            ARCustomerNo = dt.Rows[l]["CustomerNo$"].ToString();
                            // The customer number is the second key part. The return codes of
                            // these key calls are overwritten without being checked.
                            reval = (int)customer.InvokeMethod("nSetKeyValue", "CustomerNo$", ARCustomerNo);

                            // nSetKey runs after both key values are set and before any field is
                            // set. Its return code is likewise not examined.
                            reval = (int)customer.InvokeMethod("nSetKey");

                            // Columns are visited in the order the properties appeared in the
                            // request object.
                            foreach (DataColumn column in dt.Columns)
                            {
                                // The two key columns are skipped because they were already
                                // applied as key values.
                                if (column.ColumnName != "ARDivisionNo$" && column.ColumnName != "CustomerNo$")
                                {
                                    columnName = column.ColumnName;
                                    // ToString turns a DBNull cell into "", so a JSON null becomes
                                    // an empty string value on the object.
                                    cellValue = dt.Rows[l][columnName].ToString();

                                    // The four address fields are captured as the loop passes
                                    // them, so the zip-code step after the loop sees them whatever
                                    // their column order.
                                    if (columnName == "CountryCode$")
                                    {
                                        SageCountry = cellValue;
                                    }
                                    if (columnName == "State$")
                                    {
                                        SageState = cellValue;
                                    }
                                    if (columnName == "City$")
                                    {
                                        SageCity = cellValue;
                                    }
                                    if (columnName == "ZipCode$")
                                    {
                                        SageZip = cellValue;
                                    }


                                    // Numeric rule shared by the create methods: a value that
                                    // IsNumeric accepts is sent as a decimal unless the column
                                    // name contains Date, No or Code (case-sensitive). Example: a
                                    // column Amount with "2500.50" goes as 2500.50m, while
                                    // ZipCode$ with "02134" contains Code and goes as text,
                                    // keeping the leading zero.
                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal d;
                                        // If TryParse fails on a value that IsNumeric accepted, d
                                        // stays 0 and 0 is what gets sent.
                                        decimal.TryParse(cellValue, out d); // Explicitly convert the string to a decimal  
                                        // The field is set under its column name exactly as the
                                        // request spelled it, including any trailing $.
                                        reval = (int)customer.InvokeMethod("nSetValue", columnName, d);
                                    }
                                    else
                                    {
                                        // All other values, including dates and empty strings, are
                                        // passed as the raw cell text.
                                        reval = (int)customer.InvokeMethod("nSetValue", columnName, cellValue);
                                    }

                                    // if Extra Error Handling on, Check Last Error Message from sage business rule
                                    if (extraerrorhandling == "Y" && reval == 0)
                                    {
                                        // Both the session's and the object's last error messages
                                        // are read. Messages containing Options, Module or is not
                                        // numeric are treated as noise and cleared, and any
                                        // remaining text aborts the request. Example: reval 0 with
                                        // an empty session message and an object message
                                        // mentioning Module clears both, so the loop continues.
                                        sError = session.GetProperty("sLastErrorMsg").ToString();
                                        // IndexOf without a comparison type uses
                                        // culture-sensitive, case-sensitive matching, so "options"
                                        // in lower case is not filtered.
                                        if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                        {
                                            sError = "";
                                        }

                                        // The object's message is checked separately because a
                                        // field rule can fail on the business object while the
                                        // session reports nothing.
                                        sBusError = customer.GetProperty("sLastErrorMsg").ToString();
                                        if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                        {
                                            sBusError = "";
                                        }

                                        // A message that survives the filter on either side is
                                        // enough to abort, and both texts go into the exception
                                        // message.
                                        if (sError != "" || sBusError != "")
                                        {
                                            throw new Exception("Error adding customer " + ARCustomerNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                        }
                                    }

                                }
                            }


                            // Validate ZipCode if needed

                            if (SageZip != "" && SageCity != "" && SageState != "" && SageCountry != "")
                            {
                                // Runs only when all four address parts are non-empty. It may open
                                // a second session to add the zip code to SY_ZipCode, and any
                                // exception it throws ends this request through the catch.
                                validateZipCode(SageZip, SageCountry, SageCity, SageState);
                            }
                            // Zip, city and state are applied again after the zip step, so the
                            // request's values are the last ones set on the object. The Contains
                            // checks stop a column absent from the request from being set to an
                            // empty string.
                            if (dt.Columns.Contains("ZipCode$"))
                            {
                                reval = (int)customer.InvokeMethod("nSetValue", "ZipCode$", SageZip); 
                            }
                            if (dt.Columns.Contains("City$"))
                            {
                                reval = (int)customer.InvokeMethod("nSetValue", "City$", SageCity);
                            }
                            if (dt.Columns.Contains("State$"))
                            {
                                reval = (int)customer.InvokeMethod("nSetValue", "State$", SageState);
                            }
                            


                            Log("About to invoke nWrite");
                            // nWrite commits the current row. Rows written by earlier iterations
                            // stay committed even if this one fails.
                            reval = (int)customer.InvokeMethod("nWrite");
                            Log("nWrite reval: " + reval.ToString());
                            // sBusError is refreshed here and logged below. The failure reply that
                            // follows uses only the session message.
                            sBusError = customer.GetProperty("sLastErrorMsg").ToString();

                            Log(session.GetProperty("sLastErrorMsg").ToString());
                            Log(customer.GetProperty("sLastErrorMsg").ToString());


                            // Any result other than 1 returns at once. Later rows are not
                            // attempted, and the using blocks still dispose the session on the way
                            // out.
                            if (reval != 1)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                // The session's last error message is read afresh for both the log
                                // line and the reply, so both carry the same text.
                                Log("Error adding customer " + ARCustomerNo + "  " + session.GetProperty("sLastErrorMsg")?.ToString());

                                var error1 = new { error = "Error ", errormsg = "Error adding customer " + ARCustomerNo + "  " + session.GetProperty("sLastErrorMsg")?.ToString() };

                                var c1 = JsonConvert.SerializeObject(new[] { error1 });
                                result["success"] = false;
                                result["data"] = JArray.Parse(c1);

                                // This early return bypasses the success fields below, and the
                                // reply carries only success and data.
                                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
                            }

                        }


                    }
                }


                // After the loop these hold the last row's keys. For the single-object body
                // accepted here, that is the only row.
                result["ARDivisionNo$"] = ARDivisionNo;
                result["CustomerNo$"] = ARCustomerNo;
                // Success is reported only after every row's nWrite returned 1.
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes to the log, while the
                // client receives only ex.Message.
                Log(ex.ToString());
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                // Any keys set on result before the exception remain in the reply alongside
                // success and data.
                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }


        /// <summary>
        /// Returns the AR_Customer column list from GetSageSchema. Non-decimal names carry a
        /// trailing $, ready to be used as property names in a CreateCustomer body.
        /// </summary>
        public Stream GetCustomerSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_Customer");

            // The success rule is a length check on the serialized array: more than 10 characters
            // is treated as success. An empty array serializes as "[]", only 2 characters, and
            // reports false.
            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries AR_Customer with filter used as a SQL WHERE condition, or returns every row when
        /// filter is exactly "all". Each row becomes an object keyed by column name, without the $
        /// suffix.
        /// </summary>
        public Stream GetCustomers(string filter)
        {
            validateAuth();
            var result = new JObject();

            // Stripping every $ lets field names copied from the schema endpoint, such as
            // CustomerNo$, match ODBC column names such as CustomerNo. It also removes any $
            // inside quoted literal values in the filter.
            string whereclause = filter.Replace("$", "");

            // GetSageData compares the stripped text with "all". Since "all" has no $, that
            // special value passes through unchanged.
            result["data"] = GetSageData("AR_Customer", whereclause );
            string data = result["data"].ToString();
            // success is false whenever the serialized data contains the lowercase text error
            // anywhere. That covers GetSageData's error array and also any row value containing
            // that word.
            if ( data.Contains("error") )
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts every occurrence of the text CustomerNo in the JSON, not rows, so any
            // other key or value containing that text adds to it.
            var regex = new Regex("CustomerNo");
            int count = regex.Matches(data).Count;

            // total is a number of text matches and can differ from the number of objects in data.
            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Returns the AR_Salesperson column list with the same success rule as the other schema
        /// endpoints.
        /// </summary>
        public Stream GetSalespersonSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_Salesperson");

            // An error array from GetSageSchema is longer than 10 characters, so only an empty
            // column list yields false here.
            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries AR_Salesperson with the caller's WHERE condition, or all rows when filter is
        /// "all".
        /// </summary>
        public Stream GetSalesperson(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            // The same $ stripping and error-text success rule as GetCustomers apply.
            result["data"] = GetSageData("AR_Salesperson", whereclause );

            if (result["data"].ToString().Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total is fixed at 0 here rather than counted, so clients cannot size the result from
            // this field.
            result["total"] = 0;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Adds AR customer contacts from one JSON object with ARDivisionNo$, CustomerNo$ and
        /// ContactCode$ as keys. Parsing happens before the try, so malformed JSON escapes the
        /// method as an unhandled exception. The ExtraErrorHandling setting is not consulted:
        /// failed nSetValue calls are ignored, and only a write result other than 1 aborts, with
        /// both error messages in the text.
        /// </summary>
        public Stream CreateContact(Stream content)
        {
            validateAuth();

            // The body is read and parsed outside the try block, so neither step's failure becomes
            // a JSON error reply.
            string reqString = new StreamReader(content).ReadToEnd();
            var cleanJSON = JObject.Parse(reqString).ToString();
            cleanJSON = cleanJSON.Replace("\r\n", "");
            // As in CreateCustomer, the single object is wrapped into a one-element array for the
            // DataTable converter.
            cleanJSON = "[" + cleanJSON + "]";


            var result = new JObject();
            try
            {

                // Deserialization sits inside the try, so a body the converter cannot map still
                // yields a success:false reply.
                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ARCustomerNo = "";
                string ARDivisionNo = "";
                string ARContact = "";
                string columnName = "";
                string cellValue = "";


                int reval = 0;

                // Sage 100 Proc Implementation

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        session.InvokeMethod("nSetDate", "A/R", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "A/R");

                        // Contacts are maintained under the AR_CustomerContact_ui task, looked up
                        // in the A/R module set just above.
                        int nTask_contUI = (int)session.InvokeMethod("nLookupTask", "AR_CustomerContact_ui");
                        session.InvokeMethod("nSetProgram", nTask_contUI);

                        for (int l = 0; l < dt.Rows.Count; l++)
                        {
                            // One AR_CustomerContact_bus object per row, bound to the shared
                            // session.
                            var contact = new DispatchObject(api.InvokeMethod("NewObject", "AR_CustomerContact_bus", session.GetObject()));

                            ARDivisionNo = dt.Rows[l]["ARDivisionNo$"].ToString();
                            reval = (int)contact.InvokeMethod("nSetKeyValue", "ARDivisionNo$", ARDivisionNo);


                            ARCustomerNo = dt.Rows[l]["CustomerNo$"].ToString();
                            reval = (int)contact.InvokeMethod("nSetKeyValue", "CustomerNo$", ARCustomerNo);

                            // The contact code is the third key part and is required. A request
                            // without it fails at this indexer.
                            ARContact = dt.Rows[l]["ContactCode$"].ToString();
                            reval = (int)contact.InvokeMethod("nSetKeyValue", "ContactCode$", ARContact);

                            // nSetKey runs only after all three key values are in place.
                            reval = (int)contact.InvokeMethod("nSetKey");

                            foreach (DataColumn column in dt.Columns)
                            {
                                // The three key columns are excluded from field setting because
                                // they were applied as key values.
                                if (column.ColumnName != "ARDivisionNo$" && column.ColumnName != "CustomerNo$" && column.ColumnName != "ContactCode$")
                                {
                                    columnName = column.ColumnName;
                                    cellValue = dt.Rows[l][columnName].ToString();



                                    // Same numeric rule as CreateCustomer: values are sent as
                                    // decimals only when IsNumeric accepts them and the column
                                    // name lacks Date, No and Code.
                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal d;
                                        decimal.TryParse(cellValue, out d); // Explicitly convert the string to a decimal  
                                        reval = (int)contact.InvokeMethod("nSetValue", columnName, d);
                                    }
                                    else
                                    {
                                        reval = (int)contact.InvokeMethod("nSetValue", columnName, cellValue);
                                    }
                                }
                            }

                            // Each row is written before the next row's object is created, so a
                            // failure leaves earlier contacts saved.
                            reval = (int)contact.InvokeMethod("nWrite");
                            if (reval != 1)
                            {
                                // The ?. operators turn a null error property into an empty piece
                                // of the message rather than a NullReferenceException.
                                throw new Exception("Error adding contact " + ARCustomerNo + "-" + ARContact + "  " + session.GetProperty("sLastErrorMsg")?.ToString() + " - " + contact.GetProperty("sLastErrorMsg")?.ToString());
                            }
                        }


                    }
                }


                // The reply echoes the last row's three key values.
                result["ARDivisionNo$"] = ARDivisionNo;
                result["CustomerNo$"] = ARCustomerNo;
                result["ContactCode$"] = ARContact;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                // Error replies from this method are not logged, unlike CreateCustomer.
                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }


        /// <summary>
        /// Returns the AR_CustomerContact column list with the standard length-based success rule.
        /// </summary>
        public Stream GetContactSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_CustomerContact");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries AR_CustomerContact with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetContacts(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("AR_CustomerContact", whereclause);
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of the text ContactCode in the serialized rows.
            var regex = new Regex("ContactCode");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Returns the AR_CashReceiptsHistory column list.
        /// </summary>
        public Stream GetCashReceiptsHistorySchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_CashReceiptsHistory");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries AR_CashReceiptsHistory with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetCashReceiptsHistory(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("AR_CashReceiptsHistory", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of BankCode, so it matches the row count only when each row
            // mentions that text exactly once.
            var regex = new Regex("BankCode");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Returns the SY_SalesTaxSchedule column list.
        /// </summary>
        public Stream GetTaxScheduleSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("SY_SalesTaxSchedule");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries SY_SalesTaxSchedule with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetTaxSchedules(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("SY_SalesTaxSchedule", whereclause);
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // Counting the text TaxSchedule also counts any other key or value that contains it.
            var regex = new Regex("TaxSchedule");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Returns the JC1_JobMaster column list.
        /// </summary>
        public Stream GetJobSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("JC1_JobMaster");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries JC1_JobMaster with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetJobs(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("JC1_JobMaster", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // The pattern Job matches those three letters anywhere, so every key containing them
            // adds one per row it appears in.
            var regex = new Regex("Job");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Returns the column list of JC_H3_TransactionDetailHistory, the table this service uses
        /// for change orders.
        /// </summary>
        public Stream GetChangeOrderSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("JC_H3_TransactionDetailHistory");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries JC_H3_TransactionDetailHistory with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetChangeOrders(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("JC_H3_TransactionDetailHistory", whereclause);
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of the text ChangeOrder in the JSON.
            var regex = new Regex("ChangeOrder");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// filter here is a complete SQL statement. GetSageSchemaSQL executes it and reports the
        /// result's column names and .NET type names.
        /// </summary>
        public Stream GetCustomSQLSchema(string filter)
        {
            validateAuth();
            var result = new JObject();


            // The statement runs in full, so producing the column list also executes the query
            // against the company data.
            result["data"] = GetSageSchemaSQL(filter);

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Runs the caller's filter as a complete SQL statement through GetNestedSageData and
        /// returns its rows.
        /// </summary>
        public Stream GetCustomSQL(string filter)
        {
            validateAuth();

            var result = new JObject();
            // Unlike the table endpoints, no $ stripping is applied, so the SQL must use plain
            // column names.
            var sql = filter;

            // The statement is sent to the ODBC driver exactly as received.
            result["data"] = GetNestedSageData(sql);
            if (result["data"].ToString().Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total is fixed at 0 for custom queries.
            result["total"] = 0;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns the CI_Item column list.
        /// </summary>
        public Stream GetItemSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("CI_Item");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries CI_Item with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetItems(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("CI_Item", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of ItemCode in the serialized rows.
            var regex = new Regex("ItemCode");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns the AR_InvoiceHistoryHeader column list.
        /// </summary>
        public Stream GetARInvoiceHistorySchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_InvoiceHistoryHeader");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns the AR_InvoiceHistoryDetail column list.
        /// </summary>
        public Stream GetARInvoiceHistoryDetailSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_InvoiceHistoryDetail");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns invoice history detail rows joined to their headers, one row per detail line
        /// with header columns included. Invoices with type XD are excluded.
        /// </summary>
        public Stream GetARInvoiceHistory(string filter)
        {
            validateAuth();
            var result = new JObject();
            string whereclause = filter.Replace("$", "");
            // The comma join with its WHERE equalities acts as an inner join on InvoiceNo plus
            // HeaderSeqNo, so a detail row without a matching header is left out.
            string sql = "SELECT * FROM AR_InvoiceHistoryDetail, AR_InvoiceHistoryHeader ";
            sql += "WHERE AR_InvoiceHistoryDetail.InvoiceNo = AR_InvoiceHistoryHeader.InvoiceNo AND ";
            sql += "AR_InvoiceHistoryDetail.HeaderSeqNo = AR_InvoiceHistoryHeader.HeaderSeqNo ";
            // InvoiceType is unqualified, so the driver must resolve it to a single table in the
            // join.
            sql += "AND InvoiceType <> 'XD' ";
            // The test uses the raw filter, and "all" contains no $, so it matches the stripped
            // value as well.
            if (filter != "all")
            {
                // Example: filter CustomerNo$='ABC' becomes ... AND InvoiceType <> 'XD'  AND
                // CustomerNo='ABC'. The extra space is harmless in SQL.
                sql = sql + " AND " + whereclause;
            }
            result["data"] = GetNestedSageData(sql);

            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }

            // DetailSeqNo appears once per detail row in the joined output, so total tracks line
            // count as long as no other key or value contains that text.
            var regex = new Regex("DetailSeqNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns the SO_SalesOrderHeader column list. The same header table serves quotes and
        /// orders.
        /// </summary>
        public Stream GetQuoteSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("SO_SalesOrderHeader");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Orders and quotes share the header table, so this returns the quote schema.
        /// </summary>
        public Stream GetOrderSchema()
        {
            validateAuth();

            // GetQuoteSchema checks the token again, which is a repeated header lookup against the
            // same request.
            return GetQuoteSchema();
        }

        /// <summary>
        /// Returns the SO_SalesOrderHistoryHeader column list.
        /// </summary>
        public Stream GetOrderHistorySchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("SO_SalesOrderHistoryHeader");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Returns the SO_SalesOrderDetail column list, the same table CreateQuote consults to
        /// route fields to lines.
        /// </summary>
        public Stream GetQuoteDetailSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("SO_SalesOrderDetail");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns the same detail schema as GetQuoteDetailSchema.
        /// </summary>
        public Stream GetOrderDetailSchema()
        {
            validateAuth();

            return GetQuoteDetailSchema();
        }

        /// <summary>
        /// Returns the SO_SalesOrderHistoryDetail column list.
        /// </summary>
        public Stream GetOrderDetailHistorySchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("SO_SalesOrderHistoryDetail");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns quote lines joined to their headers, limited to headers with OrderType 'Q'.
        /// </summary>
        public Stream GetQuotes(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");
            // The comma join links each detail line to its header by SalesOrderNo.
            string sql = "SELECT * FROM SO_SalesOrderDetail, SO_SalesOrderHeader ";
            sql += "WHERE SO_SalesOrderDetail.SalesOrderNo = SO_SalesOrderHeader.SalesOrderNo ";
            // The trailing space keeps the optional AND clause separated from this condition.
            sql += "AND OrderType = 'Q' ";
            if (filter != "all")
            {
                sql = sql + " AND " + whereclause;
            }
            result["data"] = GetNestedSageData(sql);

            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }

            // LineSeqNo appears once per detail line in the joined rows.
            var regex = new Regex("LineSeqNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries SO_SalesOrderHeader with the stripped filter. No OrderType condition is added,
        /// so quotes and other order types are included unless the filter narrows them.
        /// </summary>
        public Stream GetOrders(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            // Header rows only; line detail comes from GetOrderDetails.
            result["data"] = GetSageData("SO_SalesOrderHeader", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            var regex = new Regex("SalesOrderNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries SO_SalesOrderHistoryHeader with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetOrderHistory(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("SO_SalesOrderHistoryHeader", whereclause);
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            var regex = new Regex("SalesOrderNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns all sales order detail lines joined to their headers, for every order type,
        /// optionally narrowed by the filter.
        /// </summary>
        public Stream GetOrderDetails(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");
            // Same join as GetQuotes but without the OrderType = 'Q' condition.
            string sql = "SELECT * FROM SO_SalesOrderDetail, SO_SalesOrderHeader ";
            sql += "WHERE SO_SalesOrderDetail.SalesOrderNo = SO_SalesOrderHeader.SalesOrderNo ";
            if (filter != "all")
            {
                sql = sql + " AND " + whereclause;
            }
            result["data"] = GetNestedSageData(sql);

            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }

            var regex = new Regex("LineSeqNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Queries SO_SalesOrderHistoryDetail alone. There is no base WHERE clause, so the filter
        /// is attached with WHERE rather than AND.
        /// </summary>
        public Stream GetOrderDetailHistory(string filter)
        {
            validateAuth();

            var result = new JObject();

            string whereclause = filter.Replace("$", "");
            // No join is made here, so header columns are not part of these rows.
            string sql = "SELECT * FROM SO_SalesOrderHistoryDetail";
            if (filter != "all")
            {
                // Example: filter SalesOrderNo$='0001' gives SELECT * FROM
                // SO_SalesOrderHistoryDetail WHERE SalesOrderNo='0001'.
                sql = sql + " WHERE " + whereclause;
            }
            result["data"] = GetNestedSageData(sql);

            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }

            var regex = new Regex("LineSeqNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Creates one quote from a JSON array with one object per line. Row 0 also supplies the
        /// header: the order number (or the next number issued), the customer, the PO and the tax
        /// schedule. Each column is routed to the line object when its name is in the
        /// SO_SalesOrderDetail schema and to the header object otherwise. Each line is written as
        /// it is completed, and the header is written once after the loop. The reply returns the
        /// order number.
        /// </summary>
        public Stream CreateQuote(Stream content)
        {
            validateAuth();

            // Read before the try, together with the body, so a settings failure here is not
            // converted into a JSON reply.
            string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

            string reqString = new StreamReader(content).ReadToEnd();
            // The raw body is logged before parsing, so a rejected request is still recorded.
            Log("CreateQuote REQ: " + reqString);
            // The body must be a JSON array. JArray.Parse throws on a single object, and because
            // this runs before the try, that exception leaves the method unhandled.
            var cleanJSON = JArray.Parse(reqString).ToString();
            cleanJSON = cleanJSON.Replace("\r\n", "");
            var result = new JObject();

            try
            {
                // A row that lacks a property another row has holds DBNull in that column, and the
                // field loop skips DBNull cells.
                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string SalesOrderNo = "";
                string ARDivisionNo = "";
                string ARCustomerNo = "";
                string CustomerPONo = "";
                string columnName = "";
                string cellValue = "";
                string sError = "";
                string sBusError = "";
                string TaxSchedule = "";

                // dValue is shared by every numeric field, and each TryParse overwrites it.
                decimal dValue;


                int reval = 0;
                // Sage 100 Proc Implementation

                string[] AllLineFields = GetSODetailSchema();


                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        // Module S/O with the current date. The quote is written through the sales
                        // order business object under this module.
                        session.InvokeMethod("nSetDate", "S/O", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "S/O");

                        // The SO_SalesOrder_ui task must be current before SO_SalesOrder_bus is
                        // created below.
                        int nTask_salesOrderUI = (int)session.InvokeMethod("nLookupTask", "SO_SalesOrder_ui");
                        session.InvokeMethod("nSetProgram", nTask_salesOrderUI);

                        // Sales Order ui Master Record
                        var soBus = new DispatchObject(api.InvokeMethod("NewObject", "SO_SalesOrder_bus", session.GetObject()));
                        // oLines is the line-detail object that belongs to soBus. Lines are added
                        // and written through it, and soBus.nWrite after the loop commits the
                        // header.
                        var soLines = new DispatchObject(soBus.GetProperty("oLines"));


                        // Each iteration handles one array element, and every element becomes one
                        // line.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Header work happens only on row 0. Later rows still pass non-line
                            // columns to soBus in the field loop, so a header field repeated in a
                            // later row overwrites the earlier value.
                            if (i == 0)
                            {
                                // Only do these once and not on each temi in the items array in the json
                                if (dt.Columns.Contains("SalesOrderNo$"))
                                {
                                    // An empty SalesOrderNo$ value is treated the same as an
                                    // absent column, and a number is requested from Sage.
                                    SalesOrderNo = dt.Rows[i]["SalesOrderNo$"].ToString();
                                }
                                if (SalesOrderNo == "") // get the next quote number from sage
                                {
                                    // Element 0 starts as that text, and after a call that returns
                                    // 1 it is read back as the issued order number.
                                    object[] parmsByRef = new object[] { "NextSalesOrder$" };
                                    // InvokeMethodByRef is used here so the called method can
                                    // write back into parmsByRef.
                                    reval = (int)soBus.InvokeMethodByRef("nGetNextSalesOrderNo", parmsByRef);
                                    if (reval == 1)
                                    {
                                        // The issued number becomes the key below and is also
                                        // returned to the caller.
                                        SalesOrderNo = parmsByRef[0].ToString();
                                    }
                                    else
                                    {
                                        // Without a number the quote cannot be keyed, so the
                                        // request stops before any header value is set.
                                        throw new Exception("Error getting next quote number");
                                    }
                                }

                                // OrderHeader - Key
                                reval = (int)soBus.InvokeMethod("nSetKeyValue", "SalesOrderNo$", SalesOrderNo);
                                // Makes the order number current on soBus. Neither key call's
                                // return code is checked.
                                reval = (int)soBus.InvokeMethod("nSetKey");

                                // OrderHeader - Default Type of Quote
                                reval = (int)soBus.InvokeMethod("nSetValue", "OrderType$", "Q");

                                // OrderHeader - Default Order Date
                                reval = (int)soBus.InvokeMethod("nSetValue", "OrderDate$", DateTime.Today.ToString("yyyyMMdd"));

                                // OrderHeader - GRab Customer
                                if (dt.Columns.Contains("ARDivisionNo$"))
                                {
                                    // Division comes only from row 0, like the other header keys.
                                    ARDivisionNo = dt.Rows[i]["ARDivisionNo$"].ToString();
                                }
                                else
                                {
                                    // Division defaults to "00" when the request has no
                                    // ARDivisionNo$ column.
                                    ARDivisionNo = "00";
                                }
                                reval = (int)soBus.InvokeMethod("nSetValue", "ARDivisionNo$", ARDivisionNo);

                                // CustomerNo$ is required. A missing column throws
                                // ArgumentException into the catch.
                                ARCustomerNo = dt.Rows[i]["CustomerNo$"].ToString();
                                reval = (int)soBus.InvokeMethod("nSetValue", "CustomerNo$", ARCustomerNo);

                                // if Extra Error Handling on, Check Last Error Message from sage business rule
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    // A zero return from setting the customer is checked with the
                                    // three-phrase noise filter, and any surviving message aborts
                                    // with the customer number in the text.
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                    if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                    {
                                        sError = "";
                                    }

                                    sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                    if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                    {
                                        sBusError = "";
                                    }

                                    if (sError != "" || sBusError != "")
                                    {
                                        throw new Exception("Error setting customer number " + ARCustomerNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                    }
                                }

                                // OrderHeader - Default Start
                                if (dt.Columns.Contains("CustomerPONo$"))
                                {
                                    // The PO number is taken from row 0 only.
                                    CustomerPONo = dt.Rows[i]["CustomerPONo$"].ToString();
                                }
                                else
                                {
                                    CustomerPONo = "";
                                }

                                // When the column is absent, the PO is still set, to an empty
                                // string.
                                reval = (int)soBus.InvokeMethod("nSetValue", "CustomerPONo$", CustomerPONo);

                                // if Extra Error Handling on, Check Last Error Message from sage business rule
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                    if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                    {
                                        sError = "";
                                    }

                                    sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                    if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                    {
                                        sBusError = "";
                                    }

                                    if (sError != "" || sBusError != "")
                                    {
                                        throw new Exception("Error setting customer PO " + CustomerPONo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                    }
                                }

                                if (dt.Columns.Contains("TaxSchedule$"))
                                {
                                    // The tax schedule is applied only when the column exists, so
                                    // without it the header keeps whatever value it already holds.
                                    TaxSchedule = dt.Rows[i]["TaxSchedule$"].ToString();
                                    reval = (int)soBus.InvokeMethod("nSetValue", "TaxSchedule$", TaxSchedule);

                                    // if Extra Error Handling on, Check Last Error Message from sage business rule
                                    if (extraerrorhandling == "Y" && reval == 0)
                                    {
                                        sError = session.GetProperty("sLastErrorMsg").ToString();
                                        if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                        {
                                            sError = "";
                                        }

                                        sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                        if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                        {
                                            sBusError = "";
                                        }

                                        if (sError != "" || sBusError != "")
                                        {
                                            throw new Exception("Error setting tax schedule " + TaxSchedule + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                        }
                                    }
                                }



                                // First Call to nAddLine() initializes blank new line  (only do once)
                                reval = (int)soLines.InvokeMethod("nAddLine");
                                // The result of the first nAddLine and both error messages are
                                // logged whatever the setting, which traces line creation in the
                                // ErrorFile log.
                                Log("nAddLine1 reval: " + reval.ToString());
                                Log(session.GetProperty("sLastErrorMsg").ToString());
                                Log(soBus.GetProperty("sLastErrorMsg").ToString());

                                // if Extra Error Handling on, Check Last Error Message from sage business rule
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    // Here the session message is cleared only for Options or
                                    // Module. Unlike the other checks, a session message saying is
                                    // not numeric is kept and aborts the request.
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                    if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1)
                                    {
                                        sError = "";
                                    }

                                    sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                    if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                    {
                                        sBusError = "";
                                    }

                                    if (sError != "" || sBusError != "")
                                    {
                                        throw new Exception("Error adding line " + SalesOrderNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                    }
                                }

                            }
                            else
                            {
                                // Calls to nAddline subsequent line iterations after 1st one (only do it for more than 1)
                                reval = (int)soLines.InvokeMethod("nAddLine");
                                // Rows after the first each start a new line before their fields
                                // are set, so line fields always land on the line just added.
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                    if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                    {
                                        sError = "";
                                    }

                                    sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                    if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                    {
                                        sBusError = "";
                                    }

                                    if (sError != "" || sBusError != "")
                                    {
                                        throw new Exception("Error adding line " + SalesOrderNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                    }
                                }

                            }




                            // Columns loop to grab all the columns in the arrays of Each object and set the Sage values.
                            // This is passing columns only found for the parent Sage table linking
                            foreach (DataColumn column in dt.Columns)
                            {
                                // The name is read before the filter because the DBNull check
                                // below needs it.
                                columnName = column.ColumnName;
                                // Skips header columns already applied on row 0, plus DBNull cells
                                // from properties that are absent or null in this element.
                                // OrderType$ is excluded because it is always forced to Q above.
                                if ( columnName != "SalesOrderNo$" && columnName != "ARDivisionNo$" && columnName != "CustomerNo$" && columnName != "CustomerPONo$" && columnName != "OrderType$" && columnName != "TaxSchedule$" && dt.Rows[i][columnName] != DBNull.Value)
                                {
                                    cellValue = dt.Rows[i][columnName].ToString();
                                    // Besides Date, No and Code, columns whose names start with
                                    // UDF are excluded from the decimal path, so user-defined
                                    // fields are always sent as text here.
                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code") && !columnName.StartsWith("UDF"))
                                    {
                                        // If parsing fails, dValue keeps whatever it held before,
                                        // which can be a previous field's number.
                                        decimal.TryParse(cellValue, out dValue); // Explicitly convert the string to a decimal
                                        // The match uses exact, case-sensitive equality, including
                                        // the trailing $. Example: a numeric field goes to soLines
                                        // only if its bare name, which has no $ because decimal
                                        // columns are listed without one, is in AllLineFields;
                                        // otherwise it falls to the soBus branch below.
                                        if (Array.Exists(AllLineFields, element => element == columnName)) // Handle setting a field on the quote line detail
                                        {
                                            reval = (int)soLines.InvokeMethod("nSetValue", columnName, dValue);

                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                // For line fields, the object-level message comes
                                                // from soLines rather than soBus.
                                                sBusError = soLines.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + SalesOrderNo + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Handle setting a field on the quote header
                                            reval = (int)soBus.InvokeMethod("nSetValue", columnName, dValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                // For header fields, the object-level message comes
                                                // from soBus, as in the other header checks.
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + SalesOrderNo + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }

                                        }
                                    }
                                    else
                                    {
                                        // cellValue not numeric
                                        if (Array.Exists(AllLineFields, element => element == columnName))
                                        {
                                            // Text values for line fields go to the current line
                                            // through soLines.
                                            reval = (int)soLines.InvokeMethod("nSetValue", columnName, cellValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                sBusError = soLines.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + SalesOrderNo + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Header fields whose names start with ShipTo go
                                            // through nSetValueNoValidate; every other header text
                                            // field uses nSetValue.
                                            if (columnName.StartsWith("ShipTo"))
                                            {
                                                // The return code of nSetValueNoValidate is still
                                                // tested by the error check that follows.
                                                reval = (int)soBus.InvokeMethod("nSetValueNoValidate", columnName, cellValue);
                                            }
                                            else
                                            {
                                                reval = (int)soBus.InvokeMethod("nSetValue", columnName, cellValue);
                                            }
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + SalesOrderNo + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                            // Each line is written once its fields are set and before the next
                            // nAddLine.
                            reval = (int)soLines.InvokeMethod("nWrite");
                            Log("nWrite1 reval: " + reval.ToString());
                            Log(session.GetProperty("sLastErrorMsg").ToString());
                            Log(soBus.GetProperty("sLastErrorMsg").ToString());
                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                            if (extraerrorhandling == "Y" && reval == 0)
                            {
                                // In ExtraErrorHandling mode a zero return throws whatever the
                                // messages say, even when both were blanked, so a failed line
                                // write always aborts in that mode.
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                {
                                    sError = "";
                                }

                                sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                {
                                    sBusError = "";
                                }

                                // Earlier lines already written stay on the object, but the header
                                // write below is never reached.
                                throw new Exception("Error writing line for Quote " + SalesOrderNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                            }
                        }


                        // The header is written once after every line. With the setting off, the
                        // result is only logged, and the method goes on to return success:true.
                        reval = (int)soBus.InvokeMethod("nWrite");
                        Log("nWrite2 reval: " + reval.ToString());
                        Log(session.GetProperty("sLastErrorMsg").ToString());
                        Log(soBus.GetProperty("sLastErrorMsg").ToString());
                        // if Extra Error Handling on, Check Last Error Message from sage business rule
                        if (extraerrorhandling == "Y" && reval == 0)
                        {
                            // As with line writes, a zero header write in this mode always throws,
                            // and the filtered messages only shape the text.
                            sError = session.GetProperty("sLastErrorMsg").ToString();
                            if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                            {
                                sError = "";
                            }

                            sBusError = soBus.GetProperty("sLastErrorMsg").ToString();
                            if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                            {
                                sBusError = "";
                            }

                            throw new Exception("Error writing Quote " + SalesOrderNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                        }

                    }
                }

                // The reply returns the order number, whether it came from the request or was
                // issued by Sage.
                result["SalesOrderNo$"] = SalesOrderNo;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }


        /// <summary>
        /// Reads column metadata for one table from the ODBC Columns schema collection, restricted
        /// to that table name. It appends $ to every non-DECIMAL column name to match
        /// business-object field naming and returns the schema rows as a JArray. Each element keeps
        /// every metadata column the driver supplies, such as COLUMN_NAME and TYPE_NAME. Errors
        /// return the one-element error array.
        /// </summary>
        public JArray GetSageSchema(string tableName)
        {
            // The connection string comes from settings. The connection is opened inside the try
            // and closed in finally.
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            DataTable schemaTable = new DataTable();

            try
            {
                conn.Open();

                Log("Schema: " + tableName);
                // The restrictions are catalog, schema and table, and null leaves the first two
                // open. An unknown table returns zero rows, which serializes to [].
                string[] restrictions = new string[] { null, null, tableName };
                // The collection name Columns is the standard ADO.NET metadata collection that
                // ODBC connections expose.
                schemaTable = conn.GetSchema("Columns", restrictions);
                Log("Rows: " + schemaTable.Rows.Count.ToString());
                Log("Columns: " + schemaTable.Columns.Count.ToString());
                // Retrieve schema information for the table

                foreach (DataRow row in schemaTable.Rows)
                {
                    // DataRow lookup falls back to case-insensitive matching, so Type_Name finds
                    // the driver's TYPE_NAME column. Example: a CHAR column CustomerNo becomes
                    // CustomerNo$, while a DECIMAL column keeps its bare name.
                    if (row["Type_Name"].ToString() != "DECIMAL")
                    {
                        // Renaming happens in the DataTable before serialization, so the JSON
                        // already carries the suffixed names.
                        row["COLUMN_NAME"] = row["COLUMN_NAME"]?.ToString() + "$";
                    }
                }

                // Formatting.None produces compact JSON, which is logged in full and then parsed
                // back into a JArray.
                string jsonString = JsonConvert.SerializeObject(schemaTable, Formatting.None);
                Log("JSON: " + jsonString);
                // Parsing the serialized text turns the DataTable into JSON tokens that can be
                // placed directly in the response object.
                return JArray.Parse(jsonString);

            }
            catch (Exception ex)
            {
                var error = new { error = "Error ", errormsg = ex.Message };
                // The exception message is wrapped in the same error array shape that the callers
                // test for.
                return JArray.Parse(JsonConvert.SerializeObject(new[] { error }));
            }
            finally
            {
                // Close on a connection that never opened does nothing, so this runs safely after
                // an Open failure.
                conn.Close();
            }

        }

        /// <summary>
        /// Executes the given statement and describes its result columns: each row holds the column
        /// name, the .NET type name and an empty size. Errors return the error array.
        /// </summary>
        public JArray GetSageSchemaSQL(string sql)
        {
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            DataTable schemaTable = new DataTable();

            OdbcCommand cmd = new OdbcCommand();
            // The statement text is used exactly as passed in.
            cmd.CommandText = sql;
            cmd.Connection = conn;
            
            try
            {
                // The connection is opened inside the try, so a failure to connect is returned as
                // the error array.
                conn.Open();

                // Execute the query and obtain the result reader
                OdbcDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);

                // Retrieve schema information from the result reader
                schemaTable.Columns.Add("COLUMN_NAME");
                // The DataTable is built by hand with three text columns. That is why
                // GetSageSchema's driver metadata fields are absent here.
                schemaTable.Columns.Add("TYPE_NAME");
                schemaTable.Columns.Add("COLUMN_SIZE");

                // FieldCount comes from the result's metadata, so the names are available before
                // any row is read.
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // TYPE_NAME holds .NET names such as String or Decimal rather than driver
                    // names, and no $ suffix is added.
                    schemaTable.Rows.Add(reader.GetName(i), reader.GetFieldType(i).Name, "");
                }

                // Null cells are left out of the serialized rows. COLUMN_SIZE is an empty string
                // rather than null, so it still appears.
                var jsonString = JsonConvert.SerializeObject(schemaTable, new JsonSerializerSettings() { Formatting = Formatting.None, NullValueHandling = NullValueHandling.Ignore });

                return JArray.Parse(jsonString);

            }
            catch (Exception ex)
            {
                var error = new { error = "Error ", errormsg = ex.Message };
                return JArray.Parse(JsonConvert.SerializeObject(new[] { error }));
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns the SO_SalesOrderDetail field names in the same $ convention as GetSageSchema,
        /// for CreateQuote's line/header routing. On any failure it returns whatever it had
        /// gathered, often an empty array, instead of throwing.
        /// </summary>
        public string[] GetSODetailSchema()
        {
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            DataTable schemaTable = new DataTable();


            List<string> tmp = new List<string>();

            try
            {
                conn.Open();
                // The table name is fixed, so this list always describes quote and order lines.
                string tableName = "SO_SalesOrderDetail";

                // Retrieve schema information for the table
                string[] restrictions = new string[] { "", "", tableName };
                // Empty strings are used for the catalog and schema restrictions, where
                // GetSageSchema uses null.
                schemaTable = conn.GetSchema("Columns", restrictions);

                foreach (DataRow row in schemaTable.Rows)
                {
                    // Non-DECIMAL names get $ and DECIMAL names stay bare, so the list matches the
                    // keys a caller builds from GetQuoteDetailSchema.
                    if (row["Type_Name"].ToString() != "DECIMAL")
                    {
                        tmp.Add(row["COLUMN_NAME"].ToString() + "$");
                    }
                    else
                        tmp.Add(row["COLUMN_NAME"].ToString());
                }

                // List order follows the driver's column order, but callers only test whether a
                // name is present.
                return tmp.ToArray();

            }
            catch (Exception)
            {
                // Whatever was collected before the failure is returned as it stands.
                return tmp.ToArray();
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Appends one timestamped line to the file named by the ErrorFile setting.
        /// File.AppendAllText creates the file if needed and throws on an invalid path. A Log call
        /// inside a try block therefore turns a logging failure into an error reply.
        /// </summary>
        private void Log(string text)
        {
            // The timestamp uses a fixed year-month-day hour:minute:second pattern with a 24-hour
            // clock, followed by a space, the text and CRLF.
            File.AppendAllText(Properties.Settings.Default.ErrorFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n");
        }

        /// <summary>
        /// Runs SELECT * FROM tableName, adding WHERE filter unless filter is exactly "all". It
        /// loads the rows into a DataTable and returns them as a JArray. The SQL, the row and
        /// column counts and the full JSON are logged. Errors return the one-element error array.
        /// </summary>
        public JArray GetSageData(string tableName, string filter)
        {
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            DataTable dataTable = new DataTable();

            OdbcCommand cmd = new OdbcCommand();
            // Example: tableName AR_Customer with filter ARDivisionNo='01' runs SELECT * FROM
            // AR_Customer WHERE ARDivisionNo='01'.
            string sql = "SELECT * FROM " + tableName;
            // The filter is attached as given, so it must be a complete condition in the driver's
            // SQL dialect.
            if (filter != "all")
            {
                sql = sql + " WHERE " + filter;
            }
            // Logging happens before the try, so a failure writing the log escapes this method
            // instead of becoming the error array.
            Log(sql);
            cmd.CommandText = sql;
            cmd.Connection = conn;
            
            try
            {
                conn.Open();

                // Execute the query and obtain the result reader
                OdbcDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // DataTable.Load reads every row from the reader. CommandBehavior.CloseConnection
                // ties the connection's lifetime to the reader, and finally closes it as well.
                dataTable.Load(reader);
                Log("Rows: " + dataTable.Rows.Count.ToString());
                Log("Columns: " + dataTable.Columns.Count.ToString());

                // Serialize the DataTable to a JSON string
                string jsonString = JsonConvert.SerializeObject(dataTable, new JsonSerializerSettings() { Formatting = Formatting.None, NullValueHandling = NullValueHandling.Ignore });
                Log("JSON: " + jsonString);
                // The whole JSON is written to the log before it is returned, so large results
                // produce equally large log entries.
                return JArray.Parse(jsonString);
            }
            catch (Exception ex)
            {
                var error = new { error = "Error ", errormsg = ex.Message };
                // An exception during open, execute or load makes the error array the only element
                // returned.
                return JArray.Parse(JsonConvert.SerializeObject(new[] { error }));
            }
            finally
            {
                conn.Close();
            }
        }


        /// <summary>
        /// Executes the given SQL as-is, for joins and caller-supplied statements. It serializes
        /// the rows and builds the error array like GetSageData but writes nothing to the log.
        /// </summary>
        public JArray GetNestedSageData(string sql)
        {
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            DataTable dataTable = new DataTable();

            OdbcCommand cmd = new OdbcCommand();
            cmd.CommandText = sql;
            cmd.Connection = conn;
            
            try
            {
                conn.Open();

                // Execute the query and obtain the result reader
                OdbcDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // The rows are loaded the same way as in GetSageData, so joined tables with
                // identically named columns depend on how the driver names them in the result.
                dataTable.Load(reader);

                // Serialize the DataTable to a JSON string
                string jsonString = JsonConvert.SerializeObject(dataTable, new JsonSerializerSettings() { Formatting = Formatting.None, NullValueHandling = NullValueHandling.Ignore });
                return JArray.Parse(jsonString);
            }
            catch (Exception ex)
            {
                var error = new { error = "Error ", errormsg = ex.Message };
                return JArray.Parse(JsonConvert.SerializeObject(new[] { error }));
            }
            finally
            {
                conn.Close();
            }
        }



        /// <summary>
        /// Returns the SO_ShipToAddress column list.
        /// </summary>
        public Stream GetShipToSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("SO_ShipToAddress");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries SO_ShipToAddress with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetShipTos(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("SO_ShipToAddress", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of ShipToCode in the serialized rows.
            var regex = new Regex("ShipToCode");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        //SO_ShipToAddress
        public Stream CreateShipTo(Stream content)
        {
            // Adds ship-to addresses, one SO_ShipToAddress_bus object per row keyed by
            // ARDivisionNo$, CustomerNo$ and ShipToCode$. It follows CreateCustomer's pattern of
            // column loop, zip-code step and re-applied zip, city and state, using the
            // ShipTo-prefixed names. validateAuth runs before the try, so a bad token gives an
            // HTTP 401 rather than a JSON error body.
            validateAuth();

            var result = new JObject();

            try
            {
                string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

                string reqString = new StreamReader(content).ReadToEnd();
                // Each call overwrites a fixed file with the raw body, so only the most recent
                // request is kept there. A write failure is reported through the catch.
                File.WriteAllText(@"C:\inetpub\wwwroot\Telsanex\logfile.txt", reqString);
                // A single object is expected and wrapped into a one-row array below.
                var cleanJSON = JObject.Parse(reqString).ToString();
                cleanJSON = cleanJSON.Replace("\r\n", "");
                cleanJSON = "[" + cleanJSON + "]";

                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ARCustomerNo = "";
                string ARDivisionNo = "";
                string ShipTo = "";
                string columnName = "";
                string cellValue = "";


                int reval = 0;
                string sError = "";
                string sBusError = "";
                string SageCountry = "";
                string SageState = "";
                string SageCity = "";
                string SageZip = "";


                // Sage 100 Proc Implementation

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        session.InvokeMethod("nSetDate", "S/O", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "S/O");

                        int nTask_shipToUI = (int)session.InvokeMethod("nLookupTask", "SO_ShipToAddress_ui");
                        session.InvokeMethod("nSetProgram", nTask_shipToUI);

                        // Runs under the S/O module and the SO_ShipToAddress_ui task, both set
                        // just above.
                        for (int l = 0; l < dt.Rows.Count; l++)
                        {
                            // A new business object per row keeps earlier rows' keys off later
                            // ones.
                            var shipTo = new DispatchObject(api.InvokeMethod("NewObject", "SO_ShipToAddress_bus", session.GetObject()));

                            ARDivisionNo = dt.Rows[l]["ARDivisionNo$"].ToString();
                            reval = (int)shipTo.InvokeMethod("nSetKeyValue", "ARDivisionNo$", ARDivisionNo);

                            ARCustomerNo = dt.Rows[l]["CustomerNo$"].ToString();
                            reval = (int)shipTo.InvokeMethod("nSetKeyValue", "CustomerNo$", ARCustomerNo);

                            // ShipToCode$ is required along with division and customer. A missing
                            // column throws into the catch.
                            ShipTo = dt.Rows[l]["ShipToCode$"].ToString();
                            reval = (int)shipTo.InvokeMethod("nSetKeyValue", "ShipToCode$", ShipTo);

                            reval = (int)shipTo.InvokeMethod("nSetKey");
                            foreach (DataColumn column in dt.Columns)
                            {
                                // The three key columns are skipped, and every other column is set
                                // as a field.
                                if (column.ColumnName != "ARDivisionNo$" && column.ColumnName != "CustomerNo$" && column.ColumnName != "ShipToCode$")
                                {
                                    columnName = column.ColumnName;
                                    cellValue = dt.Rows[l][columnName].ToString();

                                    // The ShipTo-prefixed address parts are captured for the
                                    // zip-code step, whatever their column order.
                                    if (columnName == "ShipToCountryCode$")
                                    {
                                        SageCountry = cellValue;
                                    }
                                    if (columnName == "ShipToState$")
                                    {
                                        SageState = cellValue;
                                    }
                                    if (columnName == "ShipToCity$")
                                    {
                                        SageCity = cellValue;
                                    }
                                    if (columnName == "ShipToZipCode$")
                                    {
                                        SageZip = cellValue;
                                    }



                                    // Same numeric rule as CreateCustomer. ShipToZipCode$ contains
                                    // Code, so it is always sent as text.
                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal d;
                                        decimal.TryParse(cellValue, out d); // Explicitly convert the string to a decimal  
                                        reval = (int)shipTo.InvokeMethod("nSetValue", columnName, d);
                                    }
                                    else
                                    {
                                        reval = (int)shipTo.InvokeMethod("nSetValue", columnName, cellValue);
                                    }

                                    // if Extra Error Handling on, Check Last Error Message from sage business rule
                                    if (extraerrorhandling == "Y" && reval == 0)
                                    {
                                        sError = session.GetProperty("sLastErrorMsg").ToString();
                                        if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                        {
                                            sError = "";
                                        }

                                        sBusError = shipTo.GetProperty("sLastErrorMsg").ToString();
                                        if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                        {
                                            sBusError = "";
                                        }

                                        if (sError != "" || sBusError != "")
                                        {
                                            throw new Exception("Error adding shipto " + ARCustomerNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                        }
                                    }

                                }
                            }

                            // Validate ZipCode if needed

                            if (SageZip != "" && SageCity != "" && SageState != "" && SageCountry != "")
                            {
                                // validateZipCode receives the country, city and state given for
                                // this ship-to address.
                                validateZipCode(SageZip, SageCountry, SageCity, SageState);
                            }
                            // Re-applied after the zip step, and only for columns the request
                            // actually included.
                            if (dt.Columns.Contains("ShipToZipCode$"))
                            {
                                reval = (int)shipTo.InvokeMethod("nSetValue", "ShipToZipCode$", SageZip);
                            }
                            if (dt.Columns.Contains("ShipToCity$"))
                            {
                                reval = (int)shipTo.InvokeMethod("nSetValue", "ShipToCity$", SageCity);
                            }
                            if (dt.Columns.Contains("ShipToState$"))
                            {
                                reval = (int)shipTo.InvokeMethod("nSetValue", "ShipToState$", SageState);
                            }

                            // The write result is examined only when ExtraErrorHandling is Y and a
                            // message survives the noise filter. Otherwise the loop continues and
                            // the reply reports success.
                            reval = (int)shipTo.InvokeMethod("nWrite");
                            if (extraerrorhandling == "Y" && reval == 0)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                {
                                    sError = "";
                                }

                                sBusError = shipTo.GetProperty("sLastErrorMsg").ToString();
                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                {
                                    sBusError = "";
                                }

                                if (sError != "" || sBusError != "")
                                {
                                    // The message names the customer and the ship-to code joined
                                    // by a hyphen.
                                    throw new Exception("Error adding shipto " + ARCustomerNo + "-" + ShipTo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                }
                            }

                        }


                    }
                }


                result["ARDivisionNo$"] = ARDivisionNo;
                result["CustomerNo$"] = ARCustomerNo;
                // The reply echoes the last row's three key values.
                result["ShipToCode$"] = ShipTo;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }


        /// <summary>
        /// Returns the AR_CustomerDocuments column list.
        /// </summary>
        public Stream GetCustomerDocumentsSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_CustomerDocuments");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Queries AR_CustomerDocuments with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetCustomerDocuments(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("AR_CustomerDocuments", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // Counting CustomerNo also counts any other key or value containing that text, so
            // total can exceed the number of rows.
            var regex = new Regex("CustomerNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Writes AR_CustomerDocuments records keyed by ARDivisionNo$, CustomerNo$ and Document$,
        /// one business object per row, under the A/R module and the AR_Customer_ui task. Field and
        /// write failures are reported only when ExtraErrorHandling is Y. Otherwise the reply
        /// reports success with the last row's keys.
        /// </summary>
        public Stream CreateCustomerDocuments(Stream content)
        {
            var result = new JObject();

            try
            {
                // Inside the try, so a bad token yields a success:false JSON body.
                validateAuth();

                string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

                string reqString = new StreamReader(content).ReadToEnd();
                // The raw body is logged without a prefix, before parsing.
                Log(reqString);
                var cleanJSON = JObject.Parse(reqString).ToString();
                cleanJSON = cleanJSON.Replace("\r\n", "");
                cleanJSON = "[" + cleanJSON + "]";

                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ARCustomerNo = "";
                string ARDivisionNo = "";
                string ARDocument = "";
                string columnName = "";
                string cellValue = "";


                int reval = 0;
                string sError = "";
                string sBusError = "";


                // Sage 100 Proc Implementation

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        session.InvokeMethod("nSetDate", "A/R", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "A/R");

                        // Documents are written under the customer maintenance task rather than a
                        // task of their own.
                        int nTask_custUI = (int)session.InvokeMethod("nLookupTask", "AR_Customer_ui");
                        session.InvokeMethod("nSetProgram", nTask_custUI);

                        for (int l = 0; l < dt.Rows.Count; l++)
                        {
                            // One AR_CustomerDocuments_bus object per row, bound to this request's
                            // session.
                            var customerdoc = new DispatchObject(api.InvokeMethod("NewObject", "AR_CustomerDocuments_bus", session.GetObject()));

                            ARDivisionNo = dt.Rows[l]["ARDivisionNo$"].ToString();
                            reval = (int)customerdoc.InvokeMethod("nSetKeyValue", "ARDivisionNo$", ARDivisionNo);


                            ARCustomerNo = dt.Rows[l]["CustomerNo$"].ToString();
                            reval = (int)customerdoc.InvokeMethod("nSetKeyValue", "CustomerNo$", ARCustomerNo);


                            // Document$ is the third required key.
                            ARDocument = dt.Rows[l]["Document$"].ToString();
                            reval = (int)customerdoc.InvokeMethod("nSetKeyValue", "Document$", ARDocument);

                            reval = (int)customerdoc.InvokeMethod("nSetKey");

                            foreach (DataColumn column in dt.Columns)
                            {
                                // The three key columns are excluded from field setting.
                                if (column.ColumnName != "ARDivisionNo$" && column.ColumnName != "CustomerNo$" && column.ColumnName != "Document$")
                                {
                                    columnName = column.ColumnName;
                                    cellValue = dt.Rows[l][columnName].ToString();

                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal d;
                                        decimal.TryParse(cellValue, out d); // Explicitly convert the string to a decimal  
                                        reval = (int)customerdoc.InvokeMethod("nSetValue", columnName, d);
                                    }
                                    else
                                    {
                                        reval = (int)customerdoc.InvokeMethod("nSetValue", columnName, cellValue);
                                    }

                                    // if Extra Error Handling on, Check Last Error Message from sage business rule
                                    if (extraerrorhandling == "Y" && reval == 0)
                                    {
                                        sError = session.GetProperty("sLastErrorMsg").ToString();
                                        if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                        {
                                            sError = "";
                                        }

                                        sBusError = customerdoc.GetProperty("sLastErrorMsg").ToString();
                                        if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                        {
                                            sBusError = "";
                                        }

                                        if (sError != "" || sBusError != "")
                                        {
                                            throw new Exception("Error adding customer " + ARCustomerNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                        }
                                    }

                                }
                            }

                            // Each document row is written before the next row's object is
                            // created.
                            reval = (int)customerdoc.InvokeMethod("nWrite");
                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                            if (extraerrorhandling == "Y" && reval == 0)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                {
                                    sError = "";
                                }

                                sBusError = customerdoc.GetProperty("sLastErrorMsg").ToString();
                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                {
                                    sBusError = "";
                                }

                                if (sError != "" || sBusError != "")
                                {
                                    throw new Exception("Error adding customer document setting " + ARCustomerNo + "-" + ARDocument + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                }
                            }
                        }


                    }
                }


                result["ARDivisionNo$"] = ARDivisionNo;
                result["CustomerNo$"] = ARCustomerNo;
                // The reply echoes the division, customer and document of the last row.
                result["Document$"] = ARDocument;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }

        /// <summary>
        /// Returns the AR_CustomerDocumentContacts column list.
        /// </summary>
        public Stream GetCustomerDocumentContactsSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_CustomerDocumentContacts");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }


        /// <summary>
        /// Returns the AR_CustomerDocumentContacts field names in the $ convention.
        /// CreateCustomerDocumentContacts uses them to decide whether a field goes to a contact
        /// line or to the document header. On failure it returns what it gathered so far.
        /// </summary>
        public string[] GetARCustDocContactSchema()
        {
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            DataTable schemaTable = new DataTable();


            List<string> tmp = new List<string>();

            try
            {
                conn.Open();
                // The table name is fixed to the contact table whose rows are the lines.
                string tableName = "AR_CustomerDocumentContacts";

                // Retrieve schema information for the table
                string[] restrictions = new string[] { "", "", tableName };
                // Empty strings leave the catalog and schema unrestricted, as in
                // GetSODetailSchema.
                schemaTable = conn.GetSchema("Columns", restrictions);

                foreach (DataRow row in schemaTable.Rows)
                {
                    if (row["Type_Name"].ToString() != "DECIMAL")
                    {
                        tmp.Add(row["COLUMN_NAME"].ToString() + "$");
                    }
                    else
                        tmp.Add(row["COLUMN_NAME"].ToString());
                }

                // Order is irrelevant to the caller, which only tests whether a name is present.
                return tmp.ToArray();

            }
            catch (Exception)
            {
                return tmp.ToArray();
            }
            finally
            {
                conn.Close();
            }
        }


        /// <summary>
        /// Queries AR_CustomerDocumentContacts with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetCustomerDocumentContacts(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("AR_CustomerDocumentContacts", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of ToContactCode in the serialized rows.
            var regex = new Regex("ToContactCode");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Adds contact lines to one customer document. The body is a JSON array, and row 0
        /// supplies ARDivisionNo$ (default "00"), CustomerNo$ and Document$. Each row adds one line
        /// through the oLines object of AR_CustomerDocuments_bus. Fields named in the contact
        /// schema go to the line and all others to the document header. Lines are written per row
        /// and the header once at the end.
        /// </summary>
        public Stream CreateCustomerDocumentContacts(Stream content)
        {
            validateAuth();

            string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

            string reqString = new StreamReader(content).ReadToEnd();
            // A JSON array is required. Parsing runs before the try, so a malformed body leaves
            // the method unhandled.
            var cleanJSON = JArray.Parse(reqString).ToString();
            cleanJSON = cleanJSON.Replace("\r\n", "");


            var result = new JObject();
            try
            {

                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ARDivisionNo = "";
                string ARCustomerNo = "";
                string ARDocument = "";
                string columnName = "";
                string cellValue = "";
                string sError = "";
                string sBusError = "";
                // newHeader records whether the document key was set.
                bool newHeader = false;
                decimal dValue;

                int reval = 0;
                // Sage 100 Proc Implementation

                string[] AllLineFields = GetARCustDocContactSchema();

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        session.InvokeMethod("nSetDate", "A/R", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "A/R");


                        // The task is looked up as AR_Customer_UI under the A/R module.
                        int nTask_custUI = (int)session.InvokeMethod("nLookupTask", "AR_Customer_UI");
                        session.InvokeMethod("nSetProgram", nTask_custUI);

                        // Contacts are written as lines of a document header object, not as
                        // standalone records.
                        var customerBus = new DispatchObject(api.InvokeMethod("NewObject", "AR_CustomerDocuments_bus", session.GetObject()));
                        
                        // oLines belongs to customerBus, so the lines are committed in the context
                        // of the keyed document.
                        var customerLines = new DispatchObject(customerBus.GetProperty("oLines"));

                        // Each element of the array produces one contact line.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Keys are read and set only on the first element.
                            if (i == 0)
                            {
                                // Only do this once and not on each item in the json array - not on ARDivisionNo or CustomerNo - but for ToCustomerNo$
                                if (dt.Columns.Contains("ARDivisionNo$"))
                                {
                                    // Division comes from row 0 when present.
                                    ARDivisionNo = dt.Rows[i]["ARDivisionNo$"].ToString();
                                }
                                else
                                {
                                    // Without an ARDivisionNo$ column the division defaults to
                                    // "00".
                                    ARDivisionNo = "00";
                                }

                                // Without a CustomerNo$ column the customer number stays empty,
                                // and the key block below is skipped.
                                if (dt.Columns.Contains("CustomerNo$"))
                                {
                                    ARCustomerNo = dt.Rows[i]["CustomerNo$"].ToString();
                                }

                                if (dt.Columns.Contains("Document$"))
                                {
                                    // Without a Document$ column the document stays empty, and the
                                    // key block is skipped.
                                    ARDocument = dt.Rows[i]["Document$"].ToString();
                                }

                                // Key
                                if (!newHeader && ARDivisionNo != "" && ARCustomerNo != "" && ARDocument != "")
                                {
                                    // The three key values are set in order, and nSetKey completes
                                    // the key.
                                    reval = (int)customerBus.InvokeMethod("nSetKeyValue", "ARDivisionNo$", ARDivisionNo);
                                    reval = (int)customerBus.InvokeMethod("nSetKeyValue", "CustomerNo$", ARCustomerNo);
                                    reval = (int)customerBus.InvokeMethod("nSetKeyValue", "Document$", ARDocument);
                                    reval = (int)customerBus.InvokeMethod("nSetKey");
                                    // The flag is set once the key has been applied.
                                    newHeader = true;
                                }
                                // When the key block was skipped, reval is still the initial 0, so
                                // with ExtraErrorHandling Y this throws. With the setting off,
                                // line adding continues on an unkeyed header.
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    throw new Exception("Error setting customer document " + ARCustomerNo + "-" + ARDocument + "  " + session.GetProperty("sLastErrorMsg")?.ToString());
                                }


                                // First Call to nAddLine() initializes blank new line
                                reval = (int)customerLines.InvokeMethod("nAddLine");
                                // A zero return from the first nAddLine is filtered for the usual
                                // noise phrases before it aborts.
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                    if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                    {
                                        sError = "";
                                    }

                                    sBusError = customerBus.GetProperty("sLastErrorMsg").ToString();
                                    if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                    {
                                        sBusError = "";
                                    }

                                    if (sError != "" || sBusError != "")
                                    {
                                        throw new Exception("Error adding line " + ARCustomerNo + "-" +ARDocument+ "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                    }
                                }
                            }
                            else
                            {
                                // Each later row adds its own line before its fields are set.
                                reval = (int)customerLines.InvokeMethod("nAddLine");
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                    if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                    {
                                        sError = "";
                                    }

                                    sBusError = customerBus.GetProperty("sLastErrorMsg").ToString();
                                    if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                    {
                                        sBusError = "";
                                    }

                                    if (sError != "" || sBusError != "")
                                    {
                                        throw new Exception("Error adding line " + ARCustomerNo + "-" + ARDocument + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                    }
                                }

                            }



                            foreach (DataColumn column in dt.Columns)
                            {
                                columnName = column.ColumnName;
                                // Only the three header keys and DBNull cells are skipped.
                                // Prefixed names such as ToCustomerNo$ pass through to the routing
                                // below.
                                if (columnName != "Document$" && columnName != "ARDivisionNo$" && columnName != "CustomerNo$" && dt.Rows[i][columnName] != DBNull.Value)
                                {
                                    cellValue = dt.Rows[i][columnName].ToString();
                                    // Numeric values go as decimals unless the name contains Date,
                                    // No or Code. Contact codes are therefore always text.
                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal.TryParse(cellValue, out dValue); // Explicitly convert the string to a decimal
                                        // Membership is tested against the contact table's names,
                                        // exactly and including any trailing $.
                                        if (Array.Exists(AllLineFields, element => element == columnName)) // Handle setting a field on the line detail
                                        {
                                            reval = (int)customerLines.InvokeMethod("nSetValue", columnName, dValue);

                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                sBusError = customerLines.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + ARCustomerNo + "-" + ARDocument + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Handle setting a field on the generic object
                                            reval = (int)customerBus.InvokeMethod("nSetValue", columnName, dValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                sBusError = customerBus.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + ARCustomerNo + "-" + ARDocument + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }

                                        }
                                    }
                                    else
                                    {

                                        // Text values use the same routing: line when the name is
                                        // in the contact schema, header otherwise.
                                        if (Array.Exists(AllLineFields, element => element == columnName))
                                        {
                                            reval = (int)customerLines.InvokeMethod("nSetValue", columnName, cellValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                sBusError = customerLines.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + ARCustomerNo + "-" + ARDocument + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }
                                        }
                                        else
                                        {
                                            reval = (int)customerBus.InvokeMethod("nSetValue", columnName, cellValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                                {
                                                    sError = "";
                                                }

                                                sBusError = customerBus.GetProperty("sLastErrorMsg").ToString();
                                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                                {
                                                    sBusError = "";
                                                }

                                                if (sError != "" || sBusError != "")
                                                {
                                                    throw new Exception("Error setting field " + ARCustomerNo + "-" + ARDocument + "  " + columnName + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                                }
                                            }
                                        }

                                    }
                                }
                            }

                            // Each line is written before the next element is processed. A failure
                            // throws only in ExtraErrorHandling mode, and the text carries only
                            // the session message.
                            reval = (int)customerLines.InvokeMethod("nWrite");
                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                            if (extraerrorhandling == "Y" && reval == 0)
                            {
                                throw new Exception("Error writing line for CustomerDocument " + ARCustomerNo + "-" + ARDocument + "  " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                            }
                        }


                        // The document header is written once after all lines, under the same
                        // conditional failure check.
                        reval = (int)customerBus.InvokeMethod("nWrite");
                        // if Extra Error Handling on, Check Last Error Message from sage business rule
                        if (extraerrorhandling == "Y" && reval == 0)
                        {
                            throw new Exception("Error writing CustomerDocument " + ARCustomerNo + "-" + ARDocument + "  " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                        }

                    }
                }

                // The reply key joins customer and document with a hyphen. Example: customer ABC
                // and document INV give "ABC-INV".
                result["CustomerDocument"] = ARCustomerNo + "-" + ARDocument;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));

            }
        }

        /// <summary>
        /// Writes AR_CustomerDocumentContacts records directly, one AR_CustomerDocumentContacts_bus
        /// object per row keyed by ARDivisionNo$, CustomerNo$ and Document$, from a single JSON
        /// object. No program task is set on the session before these objects are created.
        /// </summary>
        public Stream CreateCustomerDocumentContacts_bad(Stream content)
        {
            var result = new JObject();


            try
            {
                // Inside the try, so a bad token becomes a JSON error body.
                validateAuth();

                string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

                string reqString = new StreamReader(content).ReadToEnd();
                // Overwrites the same fixed file with each raw body before parsing.
                File.WriteAllText(@"C:\inetpub\wwwroot\Telsanex\logfile.txt", reqString);
                var cleanJSON = JObject.Parse(reqString).ToString();
                cleanJSON = cleanJSON.Replace("\r\n", "");
                cleanJSON = "[" + cleanJSON + "]";


                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ARCustomerNo = "";
                string ARDivisionNo = "";
                string ARDocument = "";
                string columnName = "";
                string cellValue = "";


                int reval = 0;
                string sError = "";
                string sBusError = "";


                // Sage 100 Proc Implementation

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        session.InvokeMethod("nSetDate", "A/R", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "A/R");

                        // Each row of the one-row table gets its own business object.
                        for (int l = 0; l < dt.Rows.Count; l++)
                        {
                            // The contact table's own business object is created here, not the
                            // document header.
                            var customerdoccontact = new DispatchObject(api.InvokeMethod("NewObject", "AR_CustomerDocumentContacts_bus", session.GetObject()));

                            ARDivisionNo = dt.Rows[l]["ARDivisionNo$"].ToString();
                            reval = (int)customerdoccontact.InvokeMethod("nSetKeyValue", "ARDivisionNo$", ARDivisionNo);
                            if (reval == 0)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                sBusError = customerdoccontact.GetProperty("sLastErrorMsg").ToString();
                            }


                            ARCustomerNo = dt.Rows[l]["CustomerNo$"].ToString();
                            reval = (int)customerdoccontact.InvokeMethod("nSetKeyValue", "CustomerNo$", ARCustomerNo);
                            if (reval == 0)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                sBusError = customerdoccontact.GetProperty("sLastErrorMsg").ToString();
                            }
                            ARDocument = dt.Rows[l]["Document$"].ToString();
                            reval = (int)customerdoccontact.InvokeMethod("nSetKeyValue", "Document$", ARDocument);
                            if (reval == 0)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                sBusError = customerdoccontact.GetProperty("sLastErrorMsg").ToString();
                            }



                            // The key is completed once all three key values are set.
                            reval = (int)customerdoccontact.InvokeMethod("nSetKey");
                            if (reval == 0)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                sBusError = customerdoccontact.GetProperty("sLastErrorMsg").ToString();
                            }

                            foreach (DataColumn column in dt.Columns)
                            {
                                // The key columns are excluded, and every other column becomes a
                                // field on the contact record.
                                if (column.ColumnName != "ARDivisionNo$" && column.ColumnName != "CustomerNo$" && column.ColumnName != "Document$")
                                {
                                    columnName = column.ColumnName;
                                    cellValue = dt.Rows[l][columnName].ToString();

                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal d;
                                        decimal.TryParse(cellValue, out d); // Explicitly convert the string to a decimal  
                                        reval = (int)customerdoccontact.InvokeMethod("nSetValue", columnName, d);

                                    }
                                    else
                                    {
                                        reval = (int)customerdoccontact.InvokeMethod("nSetValue", columnName, cellValue);

                                    }

                                    // if Extra Error Handling on, Check Last Error Message from sage business rule
                                    if (extraerrorhandling == "Y" && reval == 0)
                                    {
                                        sError = session.GetProperty("sLastErrorMsg").ToString();
                                        if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                        {
                                            sError = "";
                                        }

                                        sBusError = customerdoccontact.GetProperty("sLastErrorMsg").ToString();
                                        if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                        {
                                            sBusError = "";
                                        }

                                        if (sError != "" || sBusError != "")
                                        {
                                            throw new Exception("Error adding customer document contact setting " + ARCustomerNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                        }
                                    }

                                }
                            }

                            // Each record is written on its own. A failure aborts only in
                            // ExtraErrorHandling mode with a message that survives the filter.
                            reval = (int)customerdoccontact.InvokeMethod("nWrite");

                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                            if (extraerrorhandling == "Y" && reval == 0)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                {
                                    sError = "";
                                }

                                sBusError = customerdoccontact.GetProperty("sLastErrorMsg").ToString();
                                if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                {
                                    sBusError = "";
                                }

                                if (sError != "" || sBusError != "")
                                {
                                    throw new Exception("Error adding customer document contact setting " + ARCustomerNo + "  " + sError + " - " + sBusError); // throw this to our web api http response object.
                                }
                            }
                        }


                    }
                }


                result["ARDivisionNo$"] = ARDivisionNo;
                result["CustomerNo$"] = ARCustomerNo;
                result["Document$"] = ARDocument;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));

            }
        }



        /// <summary>
        /// Returns the RA_ReturnHeader column list.
        /// </summary>
        public Stream GetRMASchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("RA_ReturnHeader");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns the RA_ReturnDetail field names in the $ convention, which CreateRMA uses to
        /// route fields to lines or header. On failure it returns what was gathered so far.
        /// </summary>
        public string[] GetRMADetailSchema()
        {
            // This method reads the current request's AuthToken header, so it only works while a
            // web operation is in progress.
            validateAuth();
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            DataTable schemaTable = new DataTable();


            List<string> tmp = new List<string>();

            try
            {
                conn.Open();
                // The table name is fixed to the return detail table.
                string tableName = "RA_ReturnDetail";

                // Retrieve schema information for the table
                string[] restrictions = new string[] { "", "", tableName };
                schemaTable = conn.GetSchema("Columns", restrictions);

                foreach (DataRow row in schemaTable.Rows)
                {
                    if (row["Type_Name"].ToString() != "DECIMAL")
                    {
                        tmp.Add(row["COLUMN_NAME"].ToString() + "$");
                    }
                    else
                        tmp.Add(row["COLUMN_NAME"].ToString());
                }

                return tmp.ToArray();

            }
            catch (Exception)
            {
                return tmp.ToArray();
            }
            finally
            {
                conn.Close();
            }
        }




        /// <summary>
        /// Queries RA_ReturnHeader with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetRMAs(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("RA_ReturnHeader", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of RMANo in the serialized header rows.
            var regex = new Regex("RMANo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Returns return-detail lines joined to their RA_ReturnHeader rows on RMANo, optionally
        /// narrowed by the filter.
        /// </summary>
        public Stream GetRMADetails(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");
            // Every joined row carries both the detail and the header columns.
            string sql = "SELECT * FROM RA_ReturnDetail, RA_ReturnHeader ";
            sql += "WHERE RA_ReturnDetail.RMANo = RA_ReturnHeader.RMANo ";
            // The raw filter is compared with "all"; any other value is attached with AND after
            // its $ signs are stripped.
            if (filter != "all")
            {
                sql = sql + " AND " + whereclause;
            }
            result["data"] = GetNestedSageData(sql);

            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }

            // LineSeqNo appears once per detail line in the joined output.
            var regex = new Regex("LineSeqNo");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }




        /// <summary>
        /// Returns the AR_CustomerMemo column list.
        /// </summary>
        public Stream GetCustomerMemoSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("AR_CustomerMemo");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries AR_CustomerMemo with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetCustomerMemos(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("AR_CustomerMemo", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of MemoCode in the serialized rows.
            var regex = new Regex("MemoCode");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Writes customer memos from one JSON object, one AR_CustomerMemo_bus object per row keyed
        /// by ARDivisionNo$, CustomerNo$, MemoCode$ and SeqNo$, under the A/R module and the
        /// AR_Customer_ui task. A write result other than 1 returns success:false at once with both
        /// error messages.
        /// </summary>
        public Stream CreateCustomerMemo(Stream content)
        {
            validateAuth();

            var result = new JObject();
            try
            {
                // Read inside the try, so a settings failure comes back as a JSON error.
                string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

                string reqString = new StreamReader(content).ReadToEnd();
                // The body is logged with a method prefix before parsing.
                Log("CreateCustomerMemo REQ: " + reqString);
                var cleanJSON = JObject.Parse(reqString).ToString();
                cleanJSON = cleanJSON.Replace("\r\n", "");
                cleanJSON = "[" + cleanJSON + "]";

                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ARCustomerNo = "";
                string ARDivisionNo = "";
                string columnName = "";
                string cellValue = "";
                string sError = "";
                string sBusError = "";
                string MemoCode = "";
                // SeqNo defaults to six zeros when the request has no SeqNo$ column. The value is
                // held outside the row loop.
                string SeqNo = "000000";

                decimal dValue;


                int reval = 0;
                // Sage 100 Proc Implementation

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        session.InvokeMethod("nSetDate", "A/R", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "A/R");

                        int nTask_custUI = (int)session.InvokeMethod("nLookupTask", "AR_Customer_ui");
                        session.InvokeMethod("nSetProgram", nTask_custUI);

                        // Memo by Customer ui Master Record
                        for (int l = 0; l < dt.Rows.Count; l++)
                        {
                            // One memo business object per row, bound to this request's session.
                            var MemoBus = new DispatchObject(api.InvokeMethod("NewObject", "AR_CustomerMemo_bus", session.GetObject()));

                            ARDivisionNo = dt.Rows[l]["ARDivisionNo$"].ToString();
                            reval = (int)MemoBus.InvokeMethod("nSetKeyValue", "ARDivisionNo$", ARDivisionNo);

                            ARCustomerNo = dt.Rows[l]["CustomerNo$"].ToString();
                            reval = (int)MemoBus.InvokeMethod("nSetKeyValue", "CustomerNo$", ARCustomerNo);

                            MemoCode = dt.Rows[l]["MemoCode$"].ToString();
                            reval = (int)MemoBus.InvokeMethod("nSetKeyValue", "MemoCode$", MemoCode);

                            // The sequence number is optional, and the default is used when the
                            // column is absent.
                            if (dt.Columns.Contains("SeqNo$"))
                            {
                                // When the column is present, each row supplies its own sequence
                                // number.
                                SeqNo = dt.Rows[l]["SeqNo$"].ToString();
                            }
                            // SeqNo$ is always set as a key value, defaulted or not.
                            reval = (int)MemoBus.InvokeMethod("nSetKeyValue", "SeqNo$", SeqNo);

                            reval = (int)MemoBus.InvokeMethod("nSetKey");

                            foreach (DataColumn column in dt.Columns)
                            {
                                columnName = column.ColumnName;
                                // All four key columns, including SeqNo$, are excluded from field
                                // setting.
                                if (columnName != "ARDivisionNo$" && columnName != "CustomerNo$" && columnName != "MemoCode$" && columnName != "SeqNo$")
                                {
                                    cellValue = dt.Rows[l][columnName].ToString();

                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal.TryParse(cellValue, out dValue); // Explicitly convert the string to a decimal  
                                        reval = (int)MemoBus.InvokeMethod("nSetValue", columnName, dValue);
                                    }
                                    else
                                    {
                                        reval = (int)MemoBus.InvokeMethod("nSetValue", columnName, cellValue);
                                    }

                                    // if Extra Error Handling on, Check Last Error Message from sage business rule
                                    if (extraerrorhandling == "Y" && reval == 0)
                                    {
                                        sError = session.GetProperty("sLastErrorMsg").ToString();
                                        if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                        {
                                            sError = "";
                                        }

                                        sBusError = MemoBus.GetProperty("sLastErrorMsg").ToString();
                                        if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                        {
                                            sBusError = "";
                                        }

                                        if (sError != "" || sBusError != "")
                                        {
                                            // The exception text includes only the session's
                                            // message, although the check above also considered
                                            // MemoBus's message.
                                            throw new Exception("Error adding customer memo" + ARCustomerNo + "  " + MemoCode + " " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                                        }
                                    }
                                }
                            }

                            // The memo is written once its fields are set.
                            reval = (int)MemoBus.InvokeMethod("nWrite");
                            // The object's message is captured before the result test, and on
                            // failure both messages go into the log and the reply.
                            sBusError = MemoBus.GetProperty("sLastErrorMsg").ToString();
                            // Anything other than 1 counts as failure here, whatever
                            // ExtraErrorHandling says.
                            if (reval != 1)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                Log("Error adding customer memo " + ARCustomerNo + "  " + MemoCode + " " + session.GetProperty("sLastErrorMsg")?.ToString() + " " + MemoBus.GetProperty("sLastErrorMsg")?.ToString());

                                // The reply's message names customer and memo code followed by the
                                // session and object messages.
                                var error1 = new { error = "Error ", errormsg = "Error adding customer memo " + ARCustomerNo + "  " + MemoCode + " " + session.GetProperty("sLastErrorMsg")?.ToString() + " " + MemoBus.GetProperty("sLastErrorMsg")?.ToString() };
                              
                                var c1 = JsonConvert.SerializeObject(new[] { error1 });
                                result["success"] = false;
                                result["data"] = JArray.Parse(c1);

                                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
                            }
                        }
                    }
                }

                // The reply echoes the last row's division, customer and memo code.
                result["ARDivisionNo$"] = ARDivisionNo;
                result["CustomerNo$"] = ARCustomerNo;
                result["MemoCode$"] = MemoCode;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }


        /// <summary>
        /// Returns the IM_ItemMemo column list.
        /// </summary>
        public Stream GetItemMemoSchema()
        {
            validateAuth();
            var result = new JObject();


            result["data"] = GetSageSchema("IM_ItemMemo");

            if (result["data"].ToString().Length > 10)
            {
                result["success"] = true;
            }
            else
            {
                result["success"] = false;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Queries IM_ItemMemo with the stripped filter, or every row for "all".
        /// </summary>
        public Stream GetItemMemos(string filter)
        {
            validateAuth();
            var result = new JObject();

            string whereclause = filter.Replace("$", "");

            result["data"] = GetSageData("IM_ItemMemo", whereclause );
            string data = result["data"].ToString();
            if (data.Contains("error"))
            {
                result["success"] = false;
            }
            else
            {
                result["success"] = true;
            }
            // total counts occurrences of MemoCode in the serialized rows.
            var regex = new Regex("MemoCode");
            int count = regex.Matches(data).Count;

            result["total"] = count;

            return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
        }

        /// <summary>
        /// Writes item memos from one JSON object, one IM_ItemMemo_bus object per row keyed by
        /// ItemCode$, MemoCode$ and SeqNo$ (default six zeros), under the C/I module and the
        /// CI_ItemCode_UI task. A write result other than 1 returns success:false at once.
        /// </summary>
        public Stream CreateItemMemo(Stream content)
        {
            validateAuth();

            var result = new JObject();
            try
            {
                string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

                string reqString = new StreamReader(content).ReadToEnd();
                var cleanJSON = JObject.Parse(reqString).ToString();
                cleanJSON = cleanJSON.Replace("\r\n", "");
                cleanJSON = "[" + cleanJSON + "]";

                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string ItemCode = "";
                string columnName = "";
                string cellValue = "";
                string sError = "";
                string sBusError = "";
                string MemoCode = "";
                // The default sequence is used whenever the request has no SeqNo$ column.
                string SeqNo = "000000";

                decimal dValue;


                int reval = 0;
                // Sage 100 Proc Implementation

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        // Item memos use the C/I module date and module.
                        session.InvokeMethod("nSetDate", "C/I", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "C/I");

                        // The task is looked up under the C/I module set just above.
                        int nTask_ItemUI = (int)session.InvokeMethod("nLookupTask", "CI_ItemCode_UI");
                        session.InvokeMethod("nSetProgram", nTask_ItemUI);

                        for (int l = 0; l < dt.Rows.Count; l++)
                        {
                            // A new memo object per row, bound to this request's session.
                            var ItemMemoBus = new DispatchObject(api.InvokeMethod("NewObject", "IM_ItemMemo_bus", session.GetObject()));

                            // ItemCode$ is required, and a missing column throws into the catch.
                            ItemCode = dt.Rows[l]["ItemCode$"].ToString();
                            reval = (int)ItemMemoBus.InvokeMethod("nSetKeyValue", "ItemCode$", ItemCode);

                            MemoCode = dt.Rows[l]["MemoCode$"].ToString();
                            reval = (int)ItemMemoBus.InvokeMethod("nSetKeyValue", "MemoCode$", MemoCode);

                            if (dt.Columns.Contains("SeqNo$"))
                            {
                                SeqNo = dt.Rows[l]["SeqNo$"].ToString();
                            }
                            reval = (int)ItemMemoBus.InvokeMethod("nSetKeyValue", "SeqNo$", SeqNo);

                            reval = (int)ItemMemoBus.InvokeMethod("nSetKey");

                            foreach (DataColumn column in dt.Columns)
                            {
                                columnName = column.ColumnName;
                                // The three key columns are excluded from field setting.
                                if (columnName != "ItemCode$" && columnName != "MemoCode$" && columnName != "SeqNo$")
                                {
                                    cellValue = dt.Rows[l][columnName].ToString();

                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal.TryParse(cellValue, out dValue); // Explicitly convert the string to a decimal  
                                        reval = (int)ItemMemoBus.InvokeMethod("nSetValue", columnName, dValue);
                                    }
                                    else
                                    {
                                        reval = (int)ItemMemoBus.InvokeMethod("nSetValue", columnName, cellValue);
                                    }

                                    // if Extra Error Handling on, Check Last Error Message from sage business rule
                                    if (extraerrorhandling == "Y" && reval == 0)
                                    {
                                        sError = session.GetProperty("sLastErrorMsg").ToString();
                                        if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                                        {
                                            sError = "";
                                        }

                                        sBusError = ItemMemoBus.GetProperty("sLastErrorMsg").ToString();
                                        if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                                        {
                                            sBusError = "";
                                        }

                                        if (sError != "" || sBusError != "")
                                        {
                                            // Only the session message goes into this exception
                                            // text.
                                            throw new Exception("Error adding item memo" + ItemCode + "  " + MemoCode + " " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                                        }
                                    }
                                }
                            }

                            // Each memo is written as soon as its fields are set.
                            reval = (int)ItemMemoBus.InvokeMethod("nWrite");
                            sBusError = ItemMemoBus.GetProperty("sLastErrorMsg").ToString();
                            if (reval != 1)
                            {
                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                Log("Error adding item memo " + ItemCode + "  " + MemoCode + " " + session.GetProperty("sLastErrorMsg")?.ToString() + " " + ItemMemoBus.GetProperty("sLastErrorMsg")?.ToString());

                                // The reply carries only the session message, while the log line
                                // above also carries the object's message.
                                var error1 = new { error = "Error ", errormsg = "Error adding item memo " + ItemCode + "  " + MemoCode + " " + session.GetProperty("sLastErrorMsg")?.ToString()};

                                var c1 = JsonConvert.SerializeObject(new[] { error1 });
                                result["success"] = false;
                                result["data"] = JArray.Parse(c1);

                                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
                            }
                        }
                    }
                }

                result["ItemCode$"] = ItemCode;
                result["MemoCode$"] = MemoCode;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }


        /// <summary>
        /// Creates one return authorization from a JSON array, one element per return line. Row 0
        /// supplies the header: the RMA number or the next one issued, the customer, and the
        /// current date as RMADate$. Columns are routed to the line object when their name is in
        /// the RA_ReturnDetail schema and to the header otherwise. Lines are written per row and
        /// the header once at the end.
        /// </summary>
        public Stream CreateRMA(Stream content)
        {
            validateAuth();

            string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

            string reqString = new StreamReader(content).ReadToEnd();
            // The body must be a JSON array, and it is parsed before the try, so a parse failure
            // leaves the method unhandled.
            var cleanJSON = JArray.Parse(reqString).ToString();
            cleanJSON = cleanJSON.Replace("\r\n", "");

            var result = new JObject();
            try
            {
                // Each array element becomes one row and therefore one return line.
                var dt = JsonConvert.DeserializeObject<DataTable>(cleanJSON);
                string RMANo = "";
                string ARDivisionNo = "";
                string ARCustomerNo = "";
                string columnName = "";
                string cellValue = "";
                string sError = "";

                decimal dValue;

                int reval = 0;

                // Sage 100 Proc Implementation

                string[] AllLineFields = GetRMADetailSchema();

                string PVXPath = Properties.Settings.Default.PVXPath;

                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        // Returns use the R/A module date and module.
                        session.InvokeMethod("nSetDate", "R/A", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "R/A");


                        // The RA_Return_UI task is made current before the business object is
                        // created.
                        int nTask_RMAUI = (int)session.InvokeMethod("nLookupTask", "RA_Return_UI");
                        session.InvokeMethod("nSetProgram", nTask_RMAUI);

                        // RMA ui Master Record
                        var RABus = new DispatchObject(api.InvokeMethod("NewObject", "RA_Return_Bus", session.GetObject()));
                        // RALines belongs to RABus. Lines are added and written through it, and
                        // RABus is written after the loop.
                        var RALines = new DispatchObject(RABus.GetProperty("oLines"));


                        // Each element adds exactly one line.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Header keys and defaults are set only on the first element.
                            if (i == 0)
                            {
                                // Only do these once and not on each item in the items array in the json
                                if (dt.Columns.Contains("RMANo$"))
                                {
                                    RMANo = dt.Rows[i]["RMANo$"].ToString();
                                }
                                // An empty RMANo$ value is treated like an absent column, and a
                                // number is requested.
                                if (RMANo == "") // get the next RMA number from sage
                                {
                                    // Element 0 is read back as the issued RMA number when the
                                    // call returns 1.
                                    object[] parmsByRef = new object[] { "NextRMANo$" };
                                    reval = (int)RABus.InvokeMethodByRef("nGetNextRMANo", parmsByRef);
                                    if (reval == 1)
                                    {
                                        RMANo = parmsByRef[0].ToString();
                                    }
                                    else
                                    {
                                        throw new Exception("Error getting next RMA number");
                                    }
                                }

                                // RMA - Key
                                reval = (int)RABus.InvokeMethod("nSetKeyValue", "RMANo$", RMANo);
                                // Neither key call's return code is checked.
                                reval = (int)RABus.InvokeMethod("nSetKey");

                                // RMA - Default RMA Date
                                reval = (int)RABus.InvokeMethod("nSetValue", "RMADate$", DateTime.Today.ToString("yyyyMMdd"));

                                // RMA - Grab Customer
                                if (dt.Columns.Contains("ARDivisionNo$"))
                                {
                                    ARDivisionNo = dt.Rows[i]["ARDivisionNo$"].ToString();
                                }
                                else
                                {
                                    // Without an ARDivisionNo$ column the division defaults to
                                    // "00".
                                    ARDivisionNo = "00";
                                }
                                reval = (int)RABus.InvokeMethod("nSetValue", "ARDivisionNo$", ARDivisionNo);

                                // CustomerNo$ is required, and a missing column throws into the
                                // catch.
                                ARCustomerNo = dt.Rows[i]["CustomerNo$"].ToString();
                                reval = (int)RABus.InvokeMethod("nSetValue", "CustomerNo$", ARCustomerNo);

                                // if Extra Error Handling on, Check Last Error Message from sage business rule
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    // In this mode, a zero return from setting the customer aborts
                                    // with the session message and no noise filtering.
                                    throw new Exception("Error setting customer number " + ARCustomerNo + "  " + session.GetProperty("sLastErrorMsg")?.ToString());
                                }

                                // First Call to nAddLine() initializes blank new line  (only do once)
                                reval = (int)RALines.InvokeMethod("nAddLine");
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                    // RMA checks use a single filter: a zero return aborts unless
                                    // the session message contains Options. An empty message also
                                    // aborts, because IndexOf on an empty string returns -1.
                                    if (sError.IndexOf("Options") == -1)
                                    {
                                        throw new Exception("Error adding line " + RMANo + "  " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                                    }
                                }
                            }
                            else
                            {
                                // Calls to Add Line subsequent line iterations after 1st one (only do it for more than 1)
                                reval = (int)RALines.InvokeMethod("nAddLine");
                                // sError is refreshed only on a zero return, and the next
                                // condition tests that same case.
                                if (extraerrorhandling == "Y" && reval == 0)
                                {
                                    sError = session.GetProperty("sLastErrorMsg").ToString();
                                }
                                // The same single Options filter applies to later lines.
                                if (extraerrorhandling == "Y" && reval == 0 && sError.IndexOf("Options") == -1)
                                {
                                    throw new Exception("Error adding line " + RMANo + "  " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                                }

                            }


                            // Columns loop to grab all the columns in the arrays of Each object and set the Sage values.
                            // This is passing columns only found for the parent Sage table linking
                            foreach (DataColumn column in dt.Columns)
                            {
                                columnName = column.ColumnName;
                                // Only RMANo$, ARDivisionNo$, CustomerNo$ and DBNull cells are
                                // skipped.
                                if (columnName != "RMANo$" && columnName != "ARDivisionNo$" && columnName != "CustomerNo$" && dt.Rows[i][columnName] != DBNull.Value)
                                {
                                    cellValue = dt.Rows[i][columnName].ToString();
                                    // The numeric rule here has no UDF exclusion, unlike
                                    // CreateQuote.
                                    if (Information.IsNumeric(cellValue) && !columnName.Contains("Date") && !columnName.Contains("No") && !columnName.Contains("Code"))
                                    {
                                        decimal.TryParse(cellValue, out dValue); // Explicitly convert the string to a decimal
                                        if (Array.Exists(AllLineFields, element => element == columnName)) // Handle setting a field on the RMA line detail
                                        {
                                            reval = (int)RALines.InvokeMethod("nSetValue", columnName, dValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") == -1)
                                                {
                                                    // The object-level text comes from RALines.
                                                    throw new Exception("Error setting field " + RMANo + "  " + columnName + "  " + session.GetProperty("sLastErrorMsg")?.ToString() + " - " + RALines.GetProperty("sLastErrorMsg")?.ToString());
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Handle setting a field on the RMA header
                                            reval = (int)RABus.InvokeMethod("nSetValue", columnName, dValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") == -1)
                                                {
                                                    throw new Exception("Error setting field " + RMANo + "  " + columnName + "  " + session.GetProperty("sLastErrorMsg")?.ToString() + " - " + RALines.GetProperty("sLastErrorMsg")?.ToString());
                                                }
                                            }

                                        }
                                    }
                                    else
                                    {
                                        // cellValue not numeric
                                        if (Array.Exists(AllLineFields, element => element == columnName))
                                        {
                                            reval = (int)RALines.InvokeMethod("nSetValue", columnName, cellValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") == -1)
                                                {
                                                    throw new Exception("Error setting field " + RMANo + "  " + columnName + "  " + session.GetProperty("sLastErrorMsg")?.ToString() + " - " + RALines.GetProperty("sLastErrorMsg")?.ToString());
                                                }
                                            }
                                        }
                                        else
                                        {
                                            reval = (int)RABus.InvokeMethod("nSetValue", columnName, cellValue);
                                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                                            if (extraerrorhandling == "Y" && reval == 0)
                                            {
                                                sError = session.GetProperty("sLastErrorMsg").ToString();
                                                if (sError.IndexOf("Options") == -1)
                                                {
                                                    throw new Exception("Error setting field " + RMANo + "  " + columnName + "  " + session.GetProperty("sLastErrorMsg")?.ToString() + " - " + RALines.GetProperty("sLastErrorMsg")?.ToString());
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                            // Each line is written before the next element. A failure throws only
                            // in ExtraErrorHandling mode.
                            reval = (int)RALines.InvokeMethod("nWrite");
                            // if Extra Error Handling on, Check Last Error Message from sage business rule
                            if (extraerrorhandling == "Y" && reval == 0)
                            {
                                throw new Exception("Error writing line for RMA " + RMANo + "  " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                            }
                        }


                        // The header is written once after all lines, under the same conditional
                        // check.
                        reval = (int)RABus.InvokeMethod("nWrite");
                        // if Extra Error Handling on, Check Last Error Message from sage business rule
                        if (extraerrorhandling == "Y" && reval == 0)
                        {
                            throw new Exception("Error writing RMA " + RMANo + "  " + session.GetProperty("sLastErrorMsg")?.ToString()); // throw this to our web api http response object.
                        }

                    }
                }

                // The reply returns the RMA number, whether supplied or issued.
                result["RMANo$"] = RMANo;
                result["success"] = true;

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())); ;
            }
            catch (Exception ex)
            {
                // Create an error object
                var error = new { error = "Error ", errormsg = ex.Message };

                // Serialize the error object and format the result
                var c = JsonConvert.SerializeObject(new[] { error });
                result["success"] = false;
                result["data"] = JArray.Parse(c);

                return new MemoryStream(Encoding.UTF8.GetBytes(result.ToString()));
            }
        }



        /// <summary>
        /// Adds a zip code to SY_ZipCode when DoesZipExist finds no row for it, using its own
        /// ProvideX session. Any exception propagates to the calling create method, whose catch
        /// reports it.
        /// </summary>
        private void validateZipCode(string zip, string country, string city, string state)
        {
            // Sage 100 Proc Implementation
            string PVXPath = Properties.Settings.Default.PVXPath;
            // reval starts at 0 and is overwritten by each business-object call.
            int reval = 0;
            string sError = "";
            string sBusError = "";
            // Read here, so the zip insert follows the same setting as its caller.
            string extraerrorhandling = Properties.Settings.Default.ExtraErrorHandling;

            // DoesZipExist returns a row count, or a nonzero value when its query fails, so only a
            // confirmed zero leads to an insert.
            if (DoesZipExist(zip) == 0)
            {
                using (var api = new DispatchObject("ProvideX.Script"))
                {
                    api.InvokeMethod("Init", PVXPath);

                    using (var session = new DispatchObject(api.InvokeMethod("NewObject", "SY_Session")))
                    {
                        session.InvokeMethod("nSetUser", Properties.Settings.Default.SageUser, Properties.Settings.Default.SagePW);
                        session.InvokeMethod("nSetCompany", Properties.Settings.Default.SageCompany);
                        // Module L/M with the current date. This session is separate from the
                        // caller's and lives only for this insert.
                        session.InvokeMethod("nSetDate", "L/M", DateTime.Today.ToString());
                        session.InvokeMethod("nSetModule", "L/M");

                        // The SY_ZipCode_ui task is made current before the zip business object is
                        // created.
                        int nTask_zipcodeUI = (int)session.InvokeMethod("nLookupTask", "SY_ZipCode_ui");
                        session.InvokeMethod("nSetProgram", nTask_zipcodeUI);

                        var zipcodebus = new DispatchObject(api.InvokeMethod("NewObject", "SY_ZipCode_bus", session.GetObject()));

                        // The key is country plus zip, while DoesZipExist checks only ZipCode. A
                        // zip already stored under another country therefore counts as present and
                        // is not added.
                        reval = (int)zipcodebus.InvokeMethod("nSetKeyValue", "CountryCode$", country);
                        reval = (int)zipcodebus.InvokeMethod("nSetKeyValue", "ZipCode$", zip);

                        reval = (int)zipcodebus.InvokeMethod("nSetKey");

                        reval = (int)zipcodebus.InvokeMethod("nSetValue", "City$", city);
                        // The caller's state value is stored in StateCode$.
                        reval = (int)zipcodebus.InvokeMethod("nSetValue", "StateCode$", state);


                        // The record is written once the key and both fields are set.
                        reval = (int)zipcodebus.InvokeMethod("nWrite");

                        // A write failure is reported only in ExtraErrorHandling mode and only
                        // when a message survives the noise filter.
                        if (extraerrorhandling == "Y" && reval == 0)
                        {
                            sError = session.GetProperty("sLastErrorMsg").ToString();
                            if (sError.IndexOf("Options") != -1 || sError.IndexOf("Module") != -1 || sError.IndexOf("is not numeric") != -1)
                            {
                                sError = "";
                            }

                            sBusError = zipcodebus.GetProperty("sLastErrorMsg").ToString();
                            if (sBusError.IndexOf("Options") != -1 || sBusError.IndexOf("Module") != -1 || sBusError.IndexOf("is not numeric") != -1)
                            {
                                sBusError = "";
                            }

                            if (sError != "" || sBusError != "")
                            {
                                // The exception text contains only the session message and reaches
                                // the caller's catch.
                                throw new Exception("Error adding zipcode " + zip + "  " + session.GetProperty("sLastErrorMsg")?.ToString());
                            }
                        }
                        // The return inside the using block still disposes both the session and
                        // the api object.
                        return;
                    }
                }
            }
            else
            {
                return;
            }


        }

        /// <summary>
        /// Counts SY_ZipCode rows whose ZipCode equals zip. Single quotes are doubled, so O'X
        /// becomes 'O''X' inside the literal, and a null zip is treated as an empty string.
        /// </summary>
        public int DoesZipExist(string zip)
        {
            OdbcConnection conn = new OdbcConnection(Properties.Settings.Default.Sage100ConnectionString);
            OdbcCommand cmd = new OdbcCommand();
            DataTable dataTable = new DataTable();
            // Only ZipCode is compared. The country plays no part in this existence check.
            string sql = "SELECT ZipCode FROM SY_ZipCode WHERE ZipCode = '" + (zip ?? "").Replace("'", "''") + "'";

            Log(sql);
            cmd.CommandText = sql;
            cmd.Connection = conn;

            try
            {
                conn.Open();

                // Execute the query and obtain the result reader
                OdbcDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // All matching rows are loaded, and their count is the return value.
                dataTable.Load(reader);
                // 0 means absent, and any positive count means present.
                return dataTable.Rows.Count;
            }
            catch (Exception ex)
            {
                var error = new { error = "Error ", errormsg = ex.Message };
                var json = JsonConvert.SerializeObject(new[] { error });
                // The failure is logged in the same {error, errormsg} array shape used in
                // responses.
                Log("DoesZipExist error: " + json);
                return 666; // we want to skip zipcode additions more often than add them - addz already are done on customer level if we error here.
            }
            finally
            {
                // The connection is closed here on every path.
                conn.Close();
            }

        }


        /// <summary>
        /// Named form of the {error, errormsg} object. Its public fields serialize under the same
        /// names as the anonymous error objects used throughout this class.
        /// </summary>
        public class ErrorData
        {
            public string error;
            public string errormsg;
        }
    }
}
