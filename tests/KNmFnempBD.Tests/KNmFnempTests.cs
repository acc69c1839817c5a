/*
 * Drives KNmFnemp against a StandInServer on a free loopback port. xUnit builds a new instance per
 * test, so each test gets its own server, facade and ownerData, and Dispose stops the server.
 * Login and ApplyTwoRows open the session and fill provider Empleados. The tests require that
 * DBNull inputs travel as one empty string and that server faults surface as COMException with the
 * fault's text. They also require that a session lost to EndSessions or LoseNextReply is either
 * reconnected, with the login replayed and the call retried, or raised with the inactivity text.
 */
using System;
using System.Runtime.InteropServices;
using AppServer;
using Xunit;

namespace KNmFnempBD.Tests
{
    /// <summary>
    /// Each test starts the stand-in application server on a free port and goes through KNmFnemp
    /// as a COM client does: Set_Appserver, ProgramLogin, then the call.
    /// </summary>
    public class KNmFnempTests : IDisposable
    {
        /// <summary>
        /// The text the lost-session tests expect at the end of the raised messages.
        /// </summary>
        private const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Port 0 lets the listener take a free port, which is read from server.Port once Start has
        /// run.
        /// </summary>
        private readonly StandInServer server = new StandInServer(0);
        private readonly KNmFnemp facade = new KNmFnemp();
        /// <summary>
        /// Shared by ref across the provider calls of one test.
        /// </summary>
        private object ownerData;

        public KNmFnempTests()
        {
            server.Start();
            // The address is built only after Start, since before it the port is still 0.
            facade.Set_Appserver("net.tcp://localhost:" + server.Port + "/", "KNmFnempWCF");
        }

        public void Dispose()
        {
            // Stop closes the listener and every open connection. The facade itself is not
            // disposed here.
            server.Stop();
        }

        private int Login(string password)
        {
            object dataOut;
            string error;
            return facade.ProgramLogin(new object[] { "ana", password }, out dataOut, out error);
        }

        private void ApplyTwoRows()
        {
            int errorCount;
            Assert.Equal(DBNull.Value, facade.AS_ApplyUpdates("Empleados", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, -1, out errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
        }

        [Fact]
        public void ProgramLogin_WhereNothingListens_ReturnsTheCommunicationError()
        {
            // The port is saved before Stop so the error can be checked for the address that was
            // tried.
            int port = server.Port;
            server.Stop();
            object dataOut;
            string error;
            // With nothing listening, the call still returns 0. The failure shows only as dataOut
            // 0 and an error text naming localhost and the port.
            Assert.Equal(0, facade.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.Contains("localhost:" + port, error);
        }

        [Fact]
        public void ProgramLogin_ReturnsTheAnswer_OrTheLoginError()
        {
            object dataOut;
            string error;
            Assert.Equal(1, facade.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.Equal("Usuario o clave no válidos", error);
            Assert.Equal(0, facade.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            // The second item is the session counter, which is 1 because this is the first
            // connection the server accepted.
            Assert.Equal(new object[] { "ana", 1 }, dataOut);
        }

        [Fact]
        public void AsignaEmpresa_ThenEjecutarSQL_ReturnsTheSentenceAndTheCompany()
        {
            Login("clave");
            facade.AsignaEmpresa(new object[] { "07" });
            object dataOut;
            string error;
            Assert.Equal(0, facade.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            // The company set by AsignaEmpresa comes back as the second item beside the sentence.
            Assert.Equal(new object[] { "SELECT 1", "07" }, dataOut);
        }

        [Fact]
        public void Generic_ReturnsTheItems_AndSendsDBNullAsOneEmptyString()
        {
            Login("clave");
            object dataOut;
            Assert.Equal(2, facade.Generic(new object[] { "a", 5 }, out dataOut));
            Assert.Equal(new object[] { "a", 5 }, dataOut);
            Assert.Equal(1, facade.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServersTime()
        {
            Login("clave");
            DateTime before = DateTime.Now;
            DateTime date = facade.BuscarFechaServidor();
            // One second of slack on each side allows for the round trip.
            Assert.InRange(date, before.AddSeconds(-1), DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public void ActualizarSalidas_IsRecordedByTheServer()
        {
            Login("clave");
            facade.ActualizarSalidas("NM001");
            // Sessions[0] is the only session this test opened, and its Salidas list holds the
            // code sent.
            Assert.Equal(new string[] { "NM001" }, server.Sessions[0].Salidas);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsAPathForEachProgram()
        {
            Login("clave");
            object paths;
            facade.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "x=1", "A", "ana", out paths);
            // Each program becomes "/programas/" + name + "?" + params, in the order given.
            Assert.Equal(new object[] { "/programas/NM001?x=1", "/programas/NM002?x=1" }, paths);
        }

        [Fact]
        public void GenerarRMT_ReturnsTheServersAnswer()
        {
            Login("clave");
            Assert.Equal(3, facade.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void AS_ApplyUpdates_ThenAS_GetRecords_ReturnsTheRows()
        {
            Login("clave");
            ApplyTwoRows();
            object parameters = DBNull.Value;
            int recsOut;
            // Count -1 takes every row, so recsOut is 2.
            object rows = facade.AS_GetRecords("Empleados", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, rows);
            Assert.Equal(2, recsOut);
            // parameters went in as DBNull.Value and must come back by ref as an empty string.
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AS_GetProviderNames_ReturnsTheProvidersWithRows()
        {
            Login("clave");
            ApplyTwoRows();
            // Names are joined with commas, so one provider gives just "Empleados".
            Assert.Equal("Empleados", facade.AS_GetProviderNames());
        }

        [Fact]
        public void AS_Execute_KeepsTheParams_ThatAS_GetParamsReturns()
        {
            Login("clave");
            ApplyTwoRows();
            object parameters = new object[] { "p", 1 };
            // AS_Execute stores the params for the provider on the server, which is where
            // AS_GetParams reads them back.
            facade.AS_Execute("Empleados", "UPDATE", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "p", 1 }, facade.AS_GetParams("Empleados", ref ownerData));
        }

        [Fact]
        public void AS_RowRequest_ReturnsTheRowWithThatKey()
        {
            Login("clave");
            ApplyTwoRows();
            // The key 2 matches the row whose first item equals it.
            Assert.Equal(new object[] { 2, "Luis" }, facade.AS_RowRequest("Empleados", 2, 0, ref ownerData));
        }

        [Fact]
        public void AS_DataRequest_SendsDBNullAsOneEmptyString()
        {
            Login("clave");
            ApplyTwoRows();
            // As with Generic, DBNull.Value travels as [""] and is echoed.
            Assert.Equal(new object[] { "" }, facade.AS_DataRequest("Empleados", DBNull.Value));
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            Login("clave");
            facade.Dispose();
            object dataOut;
            // After Dispose, a call raises a COMException whose message begins with the
            // ObjectDisposedException type name.
            COMException error = Assert.Throws<COMException>(() => facade.Generic(DBNull.Value, out dataOut));
            Assert.StartsWith("System.ObjectDisposedException", error.Message);
        }

        [Fact]
        public void AServerFault_IsRaisedAsACOMExceptionWithItsText()
        {
            Login("clave");
            COMException error = Assert.Throws<COMException>(() => facade.AS_GetParams("Nadie", ref ownerData));
            Assert.Equal("Proveedor desconocido: Nadie", error.Message);
        }

        [Fact]
        public void ALostSession_IsReconnected_TheLoginReplayed_AndTheCallRetried()
        {
            Login("clave");
            ApplyTwoRows();
            // EndSessions closes the connection as an inactivity time-out would, while the rows
            // stay on the server.
            server.EndSessions();
            object parameters = "";
            int recsOut;
            facade.AS_GetRecords("Empleados", 1, out recsOut, 0, "", ref parameters, ref ownerData);
            Assert.Equal(1, recsOut);
            Assert.Equal(2, server.Sessions.Count);
        }

        [Fact]
        public void ALostSession_IsRaised_WhereTheCallIsNotRetried()
        {
            Login("clave");
            ApplyTwoRows();
            server.EndSessions();
            object dataOut;
            COMException generic = Assert.Throws<COMException>(() => facade.Generic(DBNull.Value, out dataOut));
            // Generic is not retried, and its message is a System.ServiceModel exception type name
            // followed directly by the inactivity text.
            Assert.StartsWith("System.ServiceModel.", generic.Message);
            Assert.EndsWith("Exception" + Inactividad, generic.Message);

            object parameters = "p";
            COMException execute = Assert.Throws<COMException>(() => facade.AS_Execute("Empleados", "UPDATE", ref parameters, ref ownerData));
            // AS_Execute must fail without the inactivity text and without a leading exception
            // type name.
            Assert.DoesNotContain(Inactividad, execute.Message);
            Assert.DoesNotMatch(@"^System\.\S*Exception", execute.Message);

            string error;
            COMException sql = Assert.Throws<COMException>(() => facade.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            // EjecutarSQL's message ends with two spaces and then the inactivity text.
            Assert.EndsWith("  " + Inactividad, sql.Message);
            // None of the three calls opened a new session.
            Assert.Single(server.Sessions);
        }

        [Fact]
        public void AnUpdateWhoseReplyIsLost_IsRaised_AndNotAppliedAgain()
        {
            Login("clave");
            server.LoseNextReply = true;
            COMException raised = Assert.Throws<COMException>(() => facade.AS_ApplyUpdates("Empleados", new object[] { new object[] { 1, "Ana" } }, -1, out int errorCount, ref ownerData));
            Assert.EndsWith("Exception" + Inactividad, raised.Message);
            // Only one row is stored, so the update was raised rather than sent again.
            Assert.Single(server.Rows["Empleados"]);
        }

        [Fact]
        public void AReplayedLoginThatFails_IsRaisedWithTheLoginError()
        {
            // The login fails, since the password is empty, but the facade still holds these
            // credentials for the replay.
            Login("");
            server.EndSessions();
            COMException raised = Assert.Throws<COMException>(() => facade.AS_GetProviderNames());
            // The replayed login fails, and its error text becomes the message of the
            // COMException.
            Assert.Equal("Usuario o clave no válidos", raised.Message);
        }
    }
}
