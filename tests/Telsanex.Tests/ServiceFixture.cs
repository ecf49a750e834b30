/*
 * Builds the test environment once for the "service" collection: a fresh SQLite database made from
 * sage100.sql, ODBC settings taken from the output folder, and the service opened on a free
 * loopback port with a logged-in token. Tests then call Get, Post or Send, which go through Client
 * and attach Token, and Dispose closes the host when the collection ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telsanex.Tests
{
    /// <summary>
    /// Opens the service as the start does, on a loopback port, over a new stand-in database made from stubs/sage100.sql.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private readonly WebServiceHost host;
        public readonly HttpClient Client = new HttpClient();
        public readonly string Token;

        public ServiceFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The relative paths below, sage100.db and sage100.sql, resolve against the test
            // output folder.
            Directory.SetCurrentDirectory(dir);
            // ODBCINI points unixODBC at odbc.ini in that folder, and it must be set before any
            // connection opens.
            Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(dir, "odbc.ini"));
            // Deleting first makes every run start from the script alone; File.Delete does nothing
            // when the file is absent.
            File.Delete("sage100.db");
            using (var sqlite = Process.Start(new ProcessStartInfo("sqlite3", "sage100.db \".read sage100.sql\"") { UseShellExecute = false }))
            {
                sqlite.WaitForExit();
                // A nonzero sqlite3 exit fails the fixture, and with it every test of the
                // collection.
                Assert.Equal(0, sqlite.ExitCode);
            }

            // Port 0 lets the system pick a free port; the listener is stopped so that the host
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Client.BaseAddress = new Uri("http://localhost:" + port + "/");
            host = Program.Open(Client.BaseAddress.ToString());

            // All later Get and Post calls reuse this token.
            Token = (string)Login("your-service-password")["authToken"];
        }

        public JObject Login(string password)
        {
            return Post("login", "{\"username\":\"sage100service\",\"password\":\"" + password + "\"}");
        }

        public HttpResponseMessage Send(HttpMethod method, string route, string token, string json = null)
        {
            var request = new HttpRequestMessage(method, route);
            if (token != null) request.Headers.Add("AuthToken", token);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return Client.SendAsync(request).Result;
        }

        public JObject Get(string route)
        {
            // Parses every answer as a JObject, so routes that answer with an array or an empty
            // 401 need Send instead.
            return JObject.Parse(Send(HttpMethod.Get, route, Token).Content.ReadAsStringAsync().Result);
        }

        public JObject Post(string route, string json)
        {
            return JObject.Parse(Send(HttpMethod.Post, route, Token, json).Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    /// <summary>
    /// Ties the "service" name to ServiceFixture so that xUnit makes one instance for all classes
    /// in the collection.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
