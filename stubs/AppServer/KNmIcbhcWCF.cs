// Stand-in for the Kactus application server: hosts the WCF service KNmIcbhcWCF on 127.0.0.1,
// with one in-memory SQLite database per company, and computes every answer from what it is sent.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KNmIcbhcBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmIcbhcWCF : IKNmIcbhcWCF
    {
        static readonly Dictionary<string, SqliteConnection> g_empresas = new Dictionary<string, SqliteConnection>();
        bool g_logueado;
        string g_empresa = "";

        static void Main(string[] args)
        {
            Console.WriteLine("KNmIcbhcWCF escuchando en " + Abrir(args[0]).Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Abrir(string puerto)
        {
            var host = new ServiceHost(typeof(KNmIcbhcWCF));
            host.AddServiceEndpoint(typeof(IKNmIcbhcWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + puerto + "/KNmIcbhcWCF");
            host.Open();
            return host;
        }

        /// <summary>
        /// Ejecuta f con la base de datos de la empresa de la sesión; todo error sale como FaultException
        /// </summary>
        T Bd<T>(Func<SqliteConnection, T> f)
        {
            if (!g_logueado)
                throw new FaultException("Sesión no iniciada");
            SqliteConnection con;
            lock (g_empresas)
            {
                if (!g_empresas.TryGetValue(g_empresa, out con))
                {
                    con = new SqliteConnection("Data Source=:memory:");
                    con.Open();
                    Comando(con, "CREATE TABLE PROGRAMAS(COD_PROG, RUT_PROG, FEC_INGR); CREATE TABLE MENSAJES(TIPO, EMPRESA, TIPO_MENSAJE, REMITENTE, DESTINO, ASUNTO, MENSAJE)").ExecuteNonQuery();
                    g_empresas[g_empresa] = con;
                }
            }
            lock (con)
            {
                try
                {
                    return f(con);
                }
                catch (Exception e) when (!(e is FaultException))
                {
                    throw new FaultException(e.Message);
                }
            }
        }

        static SqliteCommand Comando(SqliteConnection con, string sql, params object[] pParams)
        {
            var cmd = new SqliteCommand(sql, con);
            foreach (object p in pParams)
                cmd.Parameters.Add(new SqliteParameter { Value = p });
            return cmd;
        }

        static object[] SinVacio(object[] pParams)
        {
            return pParams.Length == 1 && "".Equals(pParams[0]) ? new object[0] : pParams;
        }

        /// <summary>
        /// Paquete de datos: el XML de la tabla con su esquema, en UTF-8, con a lo sumo max filas si max >= 0
        /// </summary>
        static byte[] Paquete(SqliteCommand cmd, int max, out int filas)
        {
            var tabla = new DataTable("ROW");
            using (var r = cmd.ExecuteReader())
                tabla.Load(r);
            while (max >= 0 && tabla.Rows.Count > max)
                tabla.Rows.RemoveAt(max);
            filas = tabla.Rows.Count;
            var ms = new MemoryStream();
            tabla.WriteXml(ms, XmlWriteMode.WriteSchema);
            return ms.ToArray();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            g_logueado = !string.IsNullOrEmpty(pDataIN[0] as string) && !string.IsNullOrEmpty(pDataIN[1] as string);
            pDataOUT = g_logueado ? new object[] { pDataIN[0], DateTime.Now } : null;
            pStError = g_logueado ? "" : "Usuario o clave no válidos";
            return g_logueado ? 0 : 1;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Bd(con => g_empresa = (string)pDataIN[2]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            object[] salida = null;
            string error = "";
            int r = Bd(con =>
            {
                int filas = Convert.ToInt32(pDataIN[1]);
                try
                {
                    using (var lector = Comando(con, (string)pDataIN[0], pDataIN.Skip(3).Take(Convert.ToInt32(pDataIN[2])).ToArray()).ExecuteReader())
                    {
                        var columnas = Enumerable.Range(0, lector.FieldCount).Select(i => new List<object>()).ToList();
                        while (lector.FieldCount > 0 && (filas <= 0 || columnas[0].Count < filas) && lector.Read())
                            for (int i = 0; i < lector.FieldCount; i++)
                                columnas[i].Add(lector.IsDBNull(i) ? null : lector.GetValue(i));
                        salida = new object[] { lector.RecordsAffected }.Concat(columnas.Select((c, i) => new object[] { lector.GetName(i), c.ToArray() })).ToArray();
                    }
                    return 0;
                }
                catch (SqliteException e)
                {
                    error = e.Message;
                    return 1;
                }
            });
            pDataOUT = salida;
            pStError = error;
            return r;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            object[] salida = null;
            int r = Bd(con =>
            {
                bool encontrado = !string.IsNullOrEmpty(pDataIN[0] as string);
                salida = new object[] { pDataIN[0], pDataIN.Length > 1 ? pDataIN[1] : null, encontrado ? "" : "Servicio no encontrado" };
                return encontrado ? 0 : 1;
            });
            pDataOUT = salida;
            return r;
        }

        public DateTime BuscarFechaServidor()
        {
            return Bd(con => DateTime.Now);
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Bd(con => Comando(con, "UPDATE PROGRAMAS SET FEC_INGR = CASE WHEN FEC_INGR IS NULL THEN ? END WHERE COD_PROG = ?", DateTime.Now, pStCodProg).ExecuteNonQuery());
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            object[] rutas = Bd(con => pArrPrograma.Select(p => Comando(con, "SELECT RUT_PROG FROM PROGRAMAS WHERE COD_PROG = ?", p).ExecuteScalar()
                ?? throw new FaultException("Programa no encontrado: " + p)).ToArray());
            object[] parametros = rutas.Select(r => (object)pStParams).ToArray();
            pDataOUT = new object[] { new object[] { rutas, parametros }, rutas.Skip(1).ToArray(), parametros.Skip(1).ToArray() };
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return Bd(con =>
            {
                var m = (object[])pDataIN[1];
                var destinos = m[4] as object[] ?? new object[0];
                foreach (object d in destinos)
                    Comando(con, "INSERT INTO MENSAJES VALUES (?, ?, ?, ?, ?, ?, ?)", m[0], m[1], m[2], m[3], d, m[5], m[6]).ExecuteNonQuery();
                return destinos.Length > 0 ? 0 : 1;
            });
        }

        public object AS_GetProviderNames()
        {
            return Bd(con => Comando(con, "SELECT group_concat(name) FROM sqlite_master WHERE type = 'table'").ExecuteScalar());
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            int filas = 0;
            object[] pParams = Params;
            object r = Bd(con => Paquete(Comando(con, CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, SinVacio(pParams)), Count, out filas));
            RecsOut = filas;
            return r;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            int filas;
            return Bd(con => Paquete(Comando(con, "SELECT * FROM " + ProviderName), 0, out filas));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            int filas;
            return Bd(con => Paquete(Comando(con, "SELECT * FROM " + ProviderName + " WHERE " + Comando(con, "SELECT name FROM pragma_table_info(?) WHERE cid = 0", ProviderName).ExecuteScalar() + " = ?", Row), -1, out filas));
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            int errores = 0;
            object r = Bd(con =>
            {
                var delta = new DataTable();
                delta.ReadXml(new MemoryStream((byte[])Delta));
                var columnas = delta.Columns.Cast<DataColumn>();
                string insert = "INSERT INTO " + ProviderName + " (" + string.Join(", ", columnas.Select(c => c.ColumnName)) + ") VALUES (" + string.Join(", ", columnas.Select(c => "?")) + ")";
                string primero = null;
                foreach (DataRow fila in delta.Rows)
                {
                    try
                    {
                        Comando(con, insert, fila.ItemArray).ExecuteNonQuery();
                    }
                    catch (SqliteException e)
                    {
                        errores++;
                        primero = primero ?? e.Message;
                    }
                }
                return primero;
            });
            ErrorCount = errores;
            return r;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] pParams = SinVacio(new[] { Params });
            OwnerData = Bd(con => Comando(con, CommandText, pParams).ExecuteNonQuery());
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Bd(con => (Data.Length == 1 && "".Equals(Data[0]) ? Comando(con, "SELECT COUNT(*) FROM " + ProviderName) : Comando(con, (string)Data[0], Data.Skip(1).ToArray())).ExecuteScalar());
        }
    }
}
