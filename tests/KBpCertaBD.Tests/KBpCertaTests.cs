/*
 * Exercises KBpCerta the way a COM client would, against the KBpCertaService host started inside
 * the test process. xUnit builds a new instance for each test, so each test gets its own free
 * port, host and KBpCerta, and Dispose tears them down. Because the host shares the process, the
 * server's console log can be captured, and its static in-memory SQLite database survives aborting
 * and reopening the host on the same port. Most tests log in first because the server's Begin
 * faults every call except ProgramLogin until a user is set.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using KBpCertaBD;
using Xunit;

namespace KBpCertaBD.Tests
{
    // Each test drives KBpCerta as a COM client would, against the stand-in server hosted here.
    public class KBpCertaTests : IDisposable
    {
        readonly int port = FreePort();
        ServiceHost host;
        readonly KBpCerta kb = new KBpCerta();

        public KBpCertaTests()
        {
            host = KBpCertaServer.Program.Start(port);
            kb.Set_Appserver("localhost", port.ToString());
        }

        public void Dispose()
        {
            kb.Dispose();
            host.Abort();
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free loopback port; the listener is stopped at
        /// once so the host can bind that port.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        void Login()
        {
            object output;
            string error;
            Assert.Equal(0, kb.ProgramLogin(new object[] { "ana", "clave" }, out output, out error));
        }

        /// <summary>
        /// Abort drops every open session, and the new host on the same port starts sessions with
        /// no user and no company. The table data stays because the server's database is a static
        /// field.
        /// </summary>
        void RestartHost()
        {
            host.Abort();
            host = KBpCertaServer.Program.Start(port);
        }

        /// <summary>
        /// Console.SetOut is process-wide, so the server's Log lines for the call land in this
        /// writer. The finally restores the real console even when the call throws.
        /// </summary>
        static string ServerLog(Action call)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                call();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        // Another client keeps the server busy for a few seconds and kb's channel waits 300 ms, so
        // kb's call times out before the server gets to it; the server still runs it afterwards.
        void TimesOutWhileTheServerIsBusy(Action call)
        {
            KBpCerta other = new KBpCerta();
            other.Set_Appserver("localhost", port.ToString());
            object rows;
            string error;
            // The second client needs its own login, or its query would fault in Begin instead of
            // keeping the server busy.
            other.ProgramLogin(new object[] { "luis", "" }, out rows, out error);
            // The recursive query counts to 5,000,000 while holding the server's database lock,
            // and kb's call waits on that same lock.
            Task busy = Task.Run(() => other.EjecutarSQL(new object[] {
                "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 5000000) SELECT count(*) FROM c" },
                out rows, out error));
            // Gives the busy query time to reach the server and take the lock before kb's call is
            // sent.
            Thread.Sleep(300);
            // Reads KBpCerta's private field com by reflection and shortens that channel's
            // OperationTimeout, so only kb's next call is affected.
            IContextChannel channel = (IContextChannel)typeof(KBpCerta).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kb);
            channel.OperationTimeout = TimeSpan.FromMilliseconds(300);
            Assert.Throws<COMException>(call);
            busy.Wait();
            other.Dispose();
        }

        /// <summary>
        /// The SQL text goes first and the values follow, matching the server, which takes
        /// pDataIN[0] as the statement and binds the rest in order.
        /// </summary>
        int Sql(out object rows, out string error, params object[] input)
        {
            return kb.EjecutarSQL(input, out rows, out error);
        }

        [Fact]
        public void ConnectAnswersAndDisposeClosesTheSession()
        {
            Login();
            kb.Dispose();
            Assert.Throws<COMException>(() => kb.BuscarFechaServidor());
        }

        [Fact]
        public void LoginIsAcceptedForAUserAndRefusedWithoutOne()
        {
            object output;
            string error;
            Assert.Equal(0, kb.ProgramLogin(new object[] { "ana", "clave" }, out output, out error));
            // Only the user name comes back; the server does not return the second item sent
            // ("clave").
            Assert.Equal(new object[] { "ana" }, output);

            Assert.Equal(1, kb.ProgramLogin(new object[] { "", "" }, out output, out error));
            Assert.Equal("Usuario no informado", error);
        }
    
        [Fact]
        public void GenericReturnsTheItemsAndTheirCount()
        {
            Login();
            object output;
            Assert.Equal(2, kb.Generic(new object[] { "a", 7 }, out output));
            Assert.Equal(new object[] { "a", 7 }, output);
        }

        [Fact]
        public void BuscarFechaServidorReturnsTheServerDate()
        {
            Login();
            Assert.InRange(kb.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasAndAsignaEmpresaReachTheServer()
        {
            Login();
            // The server's log line includes the call's arguments, so the program code shows up in
            // the captured text.
            Assert.Contains("PRG01", ServerLog(() => kb.ActualizarSalidas("PRG01")));
            kb.AsignaEmpresa(new object[] { "EMP9" });
            // The log prints the session's company field, which AsignaEmpresa has just set.
            Assert.Contains("company=EMP9", ServerLog(() => kb.ActualizarSalidas("PRG02")));
        }

        [Fact]
        public void BuscarPathProgramaArregloGivesAPathPerProgram()
        {
            Login();
            object paths;
            // The server joins its base directory with program + ".exe" and then appends a space
            // and pStParams, which gives "...NOMINA.exe -x".
            kb.BuscarPathProgramaArreglo(new object[] { "NOMINA", "PERSONAL" }, "-x", "A", "ana", out paths);
            Assert.Collection((object[])paths,
                path => Assert.EndsWith("NOMINA.exe -x", (string)path),
                path => Assert.EndsWith("PERSONAL.exe -x", (string)path));
        }

        [Fact]
        public void GenerarRMTReturnsTheCountOfItems()
        {
            Login();
            Assert.Equal(3, kb.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void EjecutarSqlRunsStatementsAndReportsErrors()
        {
            Login();
            object rows;
            string error;
            Assert.Equal(0, Sql(out rows, out error, "CREATE TABLE sql_rows (id, name)"));
            Assert.Equal(0, Sql(out rows, out error, "INSERT INTO sql_rows VALUES (?, ?), (?, ?)", 1, "uno", 2, "dos"));
            // An INSERT returns no columns, so the server sends back the affected row count, 2
            // here, instead of rows.
            Assert.Equal(new object[] { 2 }, rows);
            Assert.Equal(0, Sql(out rows, out error, "SELECT * FROM sql_rows ORDER BY id"));
            // Each row comes back as one string with its values joined by a tab.
            Assert.Equal(new object[] { "1\tuno", "2\tdos" }, rows);

            // The misspelled keyword makes SQLite throw; the server catches it and returns 1 with
            // SQLite's message.
            Assert.Equal(1, Sql(out rows, out error, "SELEC 1"));
            Assert.Contains("syntax error", error);

            TimesOutWhileTheServerIsBusy(() => Sql(out rows, out error, "INSERT INTO sql_rows VALUES (3, 'tres')"));
            Sql(out rows, out error, "SELECT count(*) FROM sql_rows WHERE id = 3");
            // The insert that timed out on the client still ran on the server once the lock was
            // free. The count arrives as the text "1".
            Assert.Equal(new object[] { "1" }, rows);
        }

        [Fact]
        public void ProviderDataIsRead()
        {
            Login();
            object rows, ownerData = "o";
            string error;
            Sql(out rows, out error, "CREATE TABLE read_rows (id, name)");
            Sql(out rows, out error, "INSERT INTO read_rows VALUES (1, 'uno'), (2, 'dos')");
            Assert.Contains("read_rows", ((string)kb.AS_GetProviderNames()).Split('\n'));

            int recsOut;
            object parameters = new object[0];
            // An empty CommandText makes the server read the whole table, and Count -1 lifts the
            // row limit, so both rows come back and RecsOut is 2.
            Assert.Equal("1\tuno\n2\tdos", kb.AS_GetRecords("read_rows", -1, out recsOut, 0, "", ref parameters, ref ownerData));
            Assert.Equal(2, recsOut);
            // The column names come from a LIMIT 0 query on the table.
            Assert.Equal("id\tname", kb.AS_GetParams("read_rows", ref ownerData));
            // The row is matched on the table's first column, id, with the value 2.
            Assert.Equal("2\tdos", kb.AS_RowRequest("read_rows", 2, 0, ref ownerData));
            Assert.Equal("x\t5", kb.AS_DataRequest("read_rows", new object[] { "x", 5 }));
        }

        [Fact]
        public void ProviderDataIsWritten()
        {
            Login();
            object rows, ownerData = "o";
            string error;
            int errorCount, recsOut;
            Sql(out rows, out error, "CREATE TABLE write_rows (id INTEGER, name TEXT)");
            // When no insert fails the server returns null, and the test expects KBpCerta to hand
            // that back as DBNull.Value.
            Assert.Equal(DBNull.Value, kb.AS_ApplyUpdates("write_rows", "1\tuno\n2\tdos", -1, out errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
            // Three values for a two-column table make SQLite reject the row; the error text is
            // returned and counted.
            Assert.Contains("3 values", (string)kb.AS_ApplyUpdates("write_rows", "3\ttres\tde mas", -1, out errorCount, ref ownerData));
            Assert.Equal(1, errorCount);

            // A single value is sent as the statement's only parameter, so the row with id 2 is
            // updated.
            object parameters = 2;
            kb.AS_Execute("write_rows", "UPDATE write_rows SET name = 'DOS' WHERE id = ?", ref parameters, ref ownerData);
            // Params is passed by ref, so it is set again to an empty array before the next read.
            parameters = new object[0];
            Assert.Equal("1\tuno\n2\tDOS", kb.AS_GetRecords("write_rows", -1, out recsOut, 0, "", ref parameters, ref ownerData));

            TimesOutWhileTheServerIsBusy(() => kb.AS_ApplyUpdates("write_rows", "4\tcuatro", -1, out errorCount, ref ownerData));
            // With a CommandText given, the server runs that text as it is instead of reading the
            // whole table.
            Assert.Equal("4\tcuatro", kb.AS_GetRecords("write_rows", -1, out recsOut, 0, "SELECT * FROM write_rows WHERE id = 4", ref parameters, ref ownerData));
        }

        [Fact]
        public void ADroppedSessionIsRebuiltAndTheCallRetried()
        {
            Login();
            object rows, ownerData = "o", parameters = new object[0];
            string error;
            int recsOut;
            Sql(out rows, out error, "CREATE TABLE kept_rows (id)");
            Sql(out rows, out error, "INSERT INTO kept_rows VALUES (1)");
            RestartHost();
            // This passes only if KBpCerta rebuilds the session with a login, since the new host's
            // session has no user and Begin would otherwise fault.
            Assert.Equal("1", kb.AS_GetRecords("kept_rows", -1, out recsOut, 0, "", ref parameters, ref ownerData));
        }

        [Fact]
        public void ServiceFaultReachesTheCallerAsComException()
        {
            // With no login, Begin throws a FaultException, and the test expects its message to
            // reach the caller unchanged inside a COMException.
            COMException e = Assert.Throws<COMException>(() => kb.BuscarFechaServidor());
            Assert.Equal("Debe iniciar sesion antes de BuscarFechaServidor", e.Message);
        }

        [Fact]
        public void DBNullInputIsSentAsOneEmptyString()
        {
            Login();
            object output, ownerData = "o", parameters = DBNull.Value;
            int recsOut;
            Assert.Equal(1, kb.Generic(DBNull.Value, out output));
            Assert.Equal(new object[] { "" }, output);
            // The provider name is not used because CommandText is given. A DBNull parameter that
            // reached the server as one empty string yields '[' || '' || ']', which is "[]".
            Assert.Equal("[]", kb.AS_GetRecords("", -1, out recsOut, 0, "SELECT '[' || ? || ']'", ref parameters, ref ownerData));
            Assert.Equal("", parameters);
        }

        [Fact]
        public void LoginOnADroppedSessionReturnsZeroWithTheError()
        {
            Login();
            RestartHost();
            object output;
            string error;
            // After a host restart the login is expected to report 0 with output 0 and a non-empty
            // error, unlike a refused login, which returns 1.
            Assert.Equal(0, kb.ProgramLogin(new object[] { "ana", "clave" }, out output, out error));
            Assert.Equal(0, output);
            Assert.NotEmpty(error);
        }
    }
}
