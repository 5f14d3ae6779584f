/*
 * Runs DataProvider against the SQL Server stub served in-process. For each call, the tests check
 * both the success path and the failure path on a procedure that has no file. xUnit shares one
 * StubFixture across every test in the class, and the stub keeps one static in-memory database
 * whose tables CreateTables makes once. Rows therefore persist from test to test, so each test
 * inserts names of its own and checks only those.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using libDataProvider;
using Xunit;

namespace libDataProvider.Tests
{
    // Starts the SQL Server stand-in in-process on a free loopback port and creates the table.
    public class StubFixture
    {
        public string ConnectionString { get; }

        public StubFixture()
        {
            // Port 0 lets the system pick a free port; the listener is started here so that the
            // port is known before the connection string is built and before Serve begins
            // accepting.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Found from this source file's compile-time path through Here: two levels up from
            // tests/libDataProvider.Tests is the root holding stubs, so the source tree must exist
            // where the tests run.
            string procs = Path.Combine(Here(), "..", "..", "stubs", "SqlServerStub", "procs");
            Task.Run(() => SqlServerStub.Program.Serve(listener, procs));
            // The stub reads no login record, so any user and password work.
            ConnectionString = $"Data Source=127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port};User ID=sa;Password=x";
            // The throwing variant is used so that a failed setup fails the fixture with the
            // server's exception.
            Assert.True(new DataProvider(ConnectionString).SqlExcuteNonQueryTest("CreateTables"));
        }

        static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file);
    }

    public class DataProviderTests : IClassFixture<StubFixture>
    {
        /// <summary>
        /// Matches word for word the message the stub sends for an unknown procedure, so Error can
        /// be compared exactly.
        /// </summary>
        const string Missing = "Could not find stored procedure 'NoSuchProc'.";
        readonly DataProvider _db;

        public DataProviderTests(StubFixture stub)
        {
            _db = new DataProvider(stub.ConnectionString);
        }

        static SqlParameter[] Product(string name, double price) =>
            new[] { new SqlParameter("@Name", name), new SqlParameter("@Price", price) };

        /// <summary>
        /// Assumes the query succeeds; a null table would throw NullReferenceException here.
        /// </summary>
        DataRow[] ByName(string name) =>
            _db.SqlExcuteQueryPram("Product_GetByName", new SqlParameter("@Name", name)).Rows.Cast<DataRow>().ToArray();

        [Fact]
        public void OpenAndCloseConnect()
        {
            Assert.True(_db.OpenConnect());
            Assert.True(_db.CloseConnect());

            // Taking a port from a listener and then stopping it leaves a port where nothing
            // listens, and Connect Timeout=2 keeps the failed open short.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var nowhere = new DataProvider($"Data Source=127.0.0.1,{port};User ID=sa;Password=x;Connect Timeout=2");
            Assert.False(nowhere.OpenConnect());
            Assert.NotEqual("", nowhere.Error);
        }

        [Fact]
        public void SqlExcuteNonQueryInsertsOrSetsError()
        {
            Assert.False(_db.SqlExcuteNonQuery("NoSuchProc"));
            Assert.Equal(Missing, _db.Error);

            Assert.True(_db.SqlExcuteNonQuery("Product_Insert", Product("NonQuery", 1.5)));
            Assert.Equal("", _db.Error);
            Assert.Single(ByName("NonQuery"));
        }

        [Fact]
        public void SqlExcuteNonQueryTestInsertsOrThrows()
        {
            Assert.True(_db.SqlExcuteNonQueryTest("Product_Insert", Product("NonQueryTest", 2)));
            Assert.Single(ByName("NonQueryTest"));

            // Unlike SqlExcuteNonQuery, which returns false and sets Error, this variant lets the
            // SqlException through.
            Assert.Throws<SqlException>(() => _db.SqlExcuteNonQueryTest("NoSuchProc"));
        }

        [Fact]
        public void SqlExcuteQueryPramReturnsMatchingRows()
        {
            _db.SqlExcuteNonQuery("Product_Insert", Product("PramTea", 2.5));
            _db.SqlExcuteNonQuery("Product_Insert", Product("PramCoffee", 3));

            DataRow row = Assert.Single(ByName("PramTea"));
            Assert.Equal("PramTea", row["Name"]);
            // The value equals the double 2.5 because the stub sends a column whose values are all
            // integers or reals as float.
            Assert.Equal(2.5, row["Price"]);
            Assert.Empty(ByName("PramNone"));

            Assert.Null(_db.SqlExcuteQueryPram("NoSuchProc", new SqlParameter("@Name", "x")));
            Assert.Equal(Missing, _db.Error);
        }

        [Fact]
        public void SqlExcuteQueryReturnsAllRows()
        {
            _db.SqlExcuteNonQuery("Product_Insert", Product("AllA", 1));
            _db.SqlExcuteNonQuery("Product_Insert", Product("AllB", 2));

            var names = _db.SqlExcuteQuery("Product_GetAll").Rows.Cast<DataRow>().Select(r => (string)r["Name"]);
            Assert.Contains("AllA", names);
            Assert.Contains("AllB", names);

            Assert.Null(_db.SqlExcuteQuery("NoSuchProc"));
            Assert.Equal(Missing, _db.Error);
        }
    }
}
