/*
 * xUnit tests that drive KNmIcbhc clients against an in-process KNmIcbhcWCF host on a loopback
 * port. Servidor is a class fixture, so one host serves all the tests in KNmIcbhcTests. The two
 * tests that abort it reopen it on the same port and store the new host back in Servidor.Host.
 * Conectar logs in and assigns a company, and each test uses its own company name because the
 * server keeps one database per name. Sql wraps EjecutarSQL and asserts a zero result, and Tabla
 * reads a returned data packet back into a DataTable.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KNmIcbhcBD;
using Xunit;

namespace Tests
{
    public class Servidor : IDisposable
    {
        public string Puerto;
        public ServiceHost Host;

        public Servidor()
        {
            // Binding to port 0 makes the OS choose a free port. The listener is stopped at once
            // so that the host can open that same port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Puerto = ((IPEndPoint)l.LocalEndpoint).Port.ToString();
            l.Stop();
            Host = KNmIcbhcWCF.Abrir(Puerto);
        }

        public void Dispose()
        {
            // Abort closes the host at once and does not wait for open sessions.
            Host.Abort();
        }
    }

    public class KNmIcbhcTests : IClassFixture<Servidor>
    {
        readonly Servidor g_servidor;

        public KNmIcbhcTests(Servidor servidor)
        {
            g_servidor = servidor;
        }

        /// <summary>
        /// Each call creates a new client with its own login. The server reads only index 2 of the
        /// company array, which holds the company name.
        /// </summary>
        KNmIcbhc Conectar(string pStEmpresa)
        {
            var k = new KNmIcbhc();
            k.Set_Appserver("127.0.0.1", g_servidor.Puerto);
            object pDataOUT;
            string pStError;
            Assert.Equal(0, k.ProgramLogin(new object[] { "admin", "clave" }, out pDataOUT, out pStError));
            k.AsignaEmpresa(new object[] { "SQLOLEDB.1", "servidor", pStEmpresa, "kactus", "kactus" });
            return k;
        }

        /// <summary>
        /// Lays out pDataIN as the SQL, a row limit of 0 (no limit), the parameter count, and then
        /// the parameters. For example, Sql(k, "X", 1, "a") gives {"X", 0, 2, 1, "a"}. The pDataOUT
        /// returned starts with the affected-row count, followed by one {name, values} pair for
        /// each column.
        /// </summary>
        static object[] Sql(KNmIcbhc k, string pStSql, params object[] pParams)
        {
            var pDataIN = new object[3 + pParams.Length];
            pDataIN[0] = pStSql;
            pDataIN[1] = 0;
            pDataIN[2] = pParams.Length;
            pParams.CopyTo(pDataIN, 3);
            object pDataOUT;
            string pStError;
            Assert.Equal(0, k.EjecutarSQL(pDataIN, out pDataOUT, out pStError));
            return (object[])pDataOUT;
        }

        /// <summary>
        /// Packets are XML written with their schema, so ReadXml rebuilds the columns and their
        /// types.
        /// </summary>
        static DataTable Tabla(object paquete)
        {
            var tabla = new DataTable();
            tabla.ReadXml(new MemoryStream((byte[])paquete));
            return tabla;
        }

        [Fact]
        public void LoginValidoDevuelveDatosYClaveVaciaElError()
        {
            var k = new KNmIcbhc();
            k.Set_Appserver("127.0.0.1", g_servidor.Puerto);
            object pDataOUT;
            string pStError;
            Assert.Equal(1, k.ProgramLogin(new object[] { "admin", "" }, out pDataOUT, out pStError));
            Assert.Equal("Usuario o clave no válidos", pStError);
            Assert.Equal(0, k.ProgramLogin(new object[] { "admin", "clave" }, out pDataOUT, out pStError));
            Assert.Equal("admin", ((object[])pDataOUT)[0]);
            Assert.IsType<DateTime>(((object[])pDataOUT)[1]);

            // With the host aborted, the same login is expected to return 1 rather than throw. The
            // host is then reopened because the other tests share the fixture.
            g_servidor.Host.Abort();
            Assert.Equal(1, k.ProgramLogin(new object[] { "admin", "clave" }, out pDataOUT, out pStError));
            g_servidor.Host = KNmIcbhcWCF.Abrir(g_servidor.Puerto);
        }

        [Fact]
        public void EjecutarSQLPorEmpresa()
        {
            var a = Conectar("SQL_A");
            Sql(a, "CREATE TABLE T(A INTEGER, B TEXT)");
            Assert.Equal(3, Sql(a, "INSERT INTO T VALUES (?, ?), (?, ?), (?, ?)", 1, "uno", 2, "dos", 3, "tres")[0]);
            object pDataOUT;
            string pStError;
            // Row limit 2 with one parameter, 0: A > 0 matches all three rows, but only the first
            // two come back.
            Assert.Equal(0, a.EjecutarSQL(new object[] { "SELECT B FROM T WHERE A > ?", 2, 1, 0 }, out pDataOUT, out pStError));
            var columna = (object[])((object[])pDataOUT)[1];
            Assert.Equal("B", columna[0]);
            Assert.Equal(new object[] { "uno", "dos" }, columna[1]);

            var b = Conectar("SQL_B");
            // SQL_B has its own database, so table T created under SQL_A does not exist there and
            // the call returns 1 with SQLite's message.
            Assert.Equal(1, b.EjecutarSQL(new object[] { "SELECT * FROM T", 0, 0 }, out pDataOUT, out pStError));
            Assert.Contains("no such table", pStError);
            // SQLite returns integer literals as 64-bit values, hence 7L.
            Assert.Equal(new object[] { 7L }, ((object[])Sql(b, "SELECT 7 AS N")[1])[1]);
        }

        [Fact]
        public void GenericDevuelveSuSalidaYResponde()
        {
            var k = Conectar("GENERIC");
            object pDataOUT;
            Assert.Equal(0, k.Generic(new object[] { "SRV01", "dato", "" }, out pDataOUT));
            Assert.Equal(new object[] { "SRV01", "dato", "" }, pDataOUT);
            // DBNull.Value in place of an array is expected to reach the server with no service
            // name, which gives 1 and puts the message in the third element.
            Assert.Equal(1, k.Generic(DBNull.Value, out pDataOUT));
            Assert.Equal("Servicio no encontrado", ((object[])pDataOUT)[2]);
        }

        [Fact]
        public void BuscarFechaServidor()
        {
            // A one-minute margin on each side absorbs the gap between the clock read on the
            // server and the one read here.
            Assert.InRange(Conectar("FECHA").BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasAbreYCierraElPrograma()
        {
            var k = Conectar("SALIDAS");
            Sql(k, "INSERT INTO PROGRAMAS VALUES (?, ?, NULL)", "P1", "/kactus/p1.exe");
            // The server sets FEC_INGR to the current time when it is null and to null otherwise,
            // so the first call fills it and the second clears it.
            k.ActualizarSalidas("P1");
            Assert.NotNull(((object[])((object[])Sql(k, "SELECT FEC_INGR FROM PROGRAMAS")[1])[1])[0]);
            k.ActualizarSalidas("P1");
            Assert.Null(((object[])((object[])Sql(k, "SELECT FEC_INGR FROM PROGRAMAS")[1])[1])[0]);
        }

        [Fact]
        public void BuscarPathProgramaArreglo()
        {
            var k = Conectar("PATHS");
            Sql(k, "INSERT INTO PROGRAMAS VALUES ('P1', '/p1.exe', NULL), ('P2', '/p2.exe', NULL)");
            object pDataOUT;
            // Paths come back in request order, P2 then P1. The output holds {all paths, one copy
            // of "-x" per path}, followed by both lists without their first element.
            k.BuscarPathProgramaArreglo(new object[] { "P2", "P1" }, "-x", "A", "U1", out pDataOUT);
            var salida = (object[])pDataOUT;
            Assert.Equal(new object[] { new object[] { "/p2.exe", "/p1.exe" }, new object[] { "-x", "-x" } }, salida[0]);
            Assert.Equal(new object[] { "/p1.exe" }, salida[1]);
            Assert.Equal(new object[] { "-x" }, salida[2]);
        }

        [Fact]
        public void GenerarRMTUnMensajePorDestino()
        {
            var k = Conectar("RMT");
            // m[4] holds the recipients, and one MENSAJES row is inserted for each recipient. An
            // empty recipient list inserts nothing and returns 1.
            Assert.Equal(0, k.GenerarRMT(new object[] { 0, new object[] { 0, "E1", "T1", "a@k", new object[] { "b@k", "c@k" }, "asunto", "cuerpo" } }));
            Assert.Equal(new object[] { "b@k", "c@k" }, ((object[])Sql(k, "SELECT DESTINO FROM MENSAJES")[1])[1]);
            Assert.Equal(1, k.GenerarRMT(new object[] { 0, new object[] { 0, "E1", "T1", "a@k", new object[0], "asunto", "cuerpo" } }));
        }

        [Fact]
        public void LeerPorProveedor()
        {
            var k = Conectar("LEER");
            Sql(k, "CREATE TABLE EMP(COD INTEGER PRIMARY KEY, NOM TEXT)");
            Sql(k, "INSERT INTO EMP VALUES (1, 'Ana'), (2, 'Luis'), (3, 'Eva')");
            // Every company database is created with PROGRAMAS and MENSAJES, so EMP comes third.
            Assert.Equal("PROGRAMAS,MENSAJES,EMP", k.AS_GetProviderNames());
            object pOwnerData = null;
            // AS_GetParams returns the table's schema with no rows, so the row count is 0 but
            // column 1 is still NOM.
            var parametros = Tabla(k.AS_GetParams("EMP", ref pOwnerData));
            Assert.Equal(0, parametros.Rows.Count);
            Assert.Equal("NOM", parametros.Columns[1].ColumnName);

            object pParams = DBNull.Value;
            int pRecsOut;
            // Count 2 keeps the first two of the three rows, so row 1 is Luis.
            var registros = Tabla(k.AS_GetRecords("EMP", 2, out pRecsOut, 0, null, ref pParams, ref pOwnerData));
            Assert.Equal(2, pRecsOut);
            Assert.Equal("Luis", registros.Rows[1]["NOM"]);
            // The DBNull.Value passed in is expected back through the ref parameter as an empty
            // string.
            Assert.Equal("", pParams);
            pParams = new object[] { 2 };
            Assert.Equal("Eva", Tabla(k.AS_GetRecords("EMP", -1, out pRecsOut, 0, "SELECT NOM FROM EMP WHERE COD > ?", ref pParams, ref pOwnerData)).Rows[0][0]);
            // AS_RowRequest compares Row with the table's first column, so here it selects COD =
            // 2.
            Assert.Equal("Luis", Tabla(k.AS_RowRequest("EMP", 2, 0, ref pOwnerData)).Rows[0]["NOM"]);
        }

        [Fact]
        public void EscribirPorProveedor()
        {
            var k = Conectar("ESCRIBIR");
            Sql(k, "CREATE TABLE EMP(COD INTEGER PRIMARY KEY, NOM TEXT)");
            object pOwnerData = null;
            // The empty packet from AS_GetParams serves as the delta, so its columns match EMP.
            var delta = Tabla(k.AS_GetParams("EMP", ref pOwnerData));
            delta.Rows.Add(1, "Ana");
            delta.Rows.Add(2, "Luis");
            var ms = new MemoryStream();
            delta.WriteXml(ms, XmlWriteMode.WriteSchema);
            int pErrorCount;
            // A delta with no failures yields DBNull.Value. Replaying the same delta breaks the
            // primary key on both rows, so the count becomes 2 and the first SQLite message comes
            // back as a string.
            Assert.Equal(DBNull.Value, k.AS_ApplyUpdates("EMP", ms.ToArray(), -1, out pErrorCount, ref pOwnerData));
            Assert.Equal(0, pErrorCount);
            Assert.IsType<string>(k.AS_ApplyUpdates("EMP", ms.ToArray(), -1, out pErrorCount, ref pOwnerData));
            Assert.Equal(2, pErrorCount);

            object pParams = "Eva";
            k.AS_Execute("EMP", "UPDATE EMP SET NOM = ?", ref pParams, ref pOwnerData);
            // AS_Execute returns the affected-row count through OwnerData: both rows were updated.
            Assert.Equal(2, pOwnerData);
            Assert.Equal(new object[] { "Eva", "Eva" }, ((object[])Sql(k, "SELECT NOM FROM EMP")[1])[1]);
        }

        [Fact]
        public void AS_DataRequestConDatosYConDBNull()
        {
            var k = Conectar("DATOS");
            Sql(k, "CREATE TABLE EMP(COD INTEGER PRIMARY KEY, NOM TEXT)");
            Sql(k, "INSERT INTO EMP VALUES (1, 'Ana'), (2, 'Luis')");
            Assert.Equal("Luis", k.AS_DataRequest("EMP", new object[] { "SELECT NOM FROM EMP WHERE COD = ?", 2 }));
            // DBNull.Value as Data asks for the row count of the provider table, which is 2 here,
            // returned as a 64-bit integer.
            Assert.Equal(2L, k.AS_DataRequest("EMP", DBNull.Value));
        }

        [Fact]
        public void ErroresYReconexion()
        {
            var sinLogin = new KNmIcbhc();
            sinLogin.Set_Appserver("127.0.0.1", g_servidor.Puerto);
            object pDataOUT;
            // Without ProgramLogin the server refuses the call, and the fault reaches the client
            // as a COMException carrying the server's message.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => sinLogin.Generic(new object[] { "SRV01" }, out pDataOUT)).Message);

            // Clients a and b share the company "" and its database. Table R survives the host
            // restart because the server class holds its databases in a static dictionary within
            // this process.
            var a = Conectar("");
            var b = Conectar("");
            Sql(a, "CREATE TABLE IF NOT EXISTS R(N)");
            g_servidor.Host.Abort();
            g_servidor.Host = KNmIcbhcWCF.Abrir(g_servidor.Puerto);
            // After the restart, a is expected to keep working, while b's next call is expected to
            // fail with an inactivity-timeout message.
            Assert.Equal(1, Sql(a, "INSERT INTO R VALUES (1)")[0]);
            Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => b.Generic(new object[] { "SRV01" }, out pDataOUT)).Message);
            b.Dispose();
        }

        [Fact]
        public void DisposeCierraLaConexion()
        {
            var k = Conectar("CERRAR");
            k.Dispose();
            object pDataOUT;
            // Any call after Dispose is expected to throw a COMException.
            Assert.Throws<COMException>(() => k.Generic(new object[] { "SRV01" }, out pDataOUT));
        }
    }
}
