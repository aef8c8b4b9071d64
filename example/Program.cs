/*
 * Drives one KNmIcbhc session from the command line: it points the object at the server given by
 * the first two arguments and logs in with the next two. Only when the login returns 0 does it
 * assign a company, run three SQL statements, read EMPLEADOS as a UTF-8 data packet and print the
 * server date. It then disposes the object.
 */
using System;
using System.Linq;
using System.Text;
using KNmIcbhcBD;

namespace Example
{
    /// <summary>
    /// Hace la parte del programa Delphi/VB que crea KNmIcbhcBD.KNmIcbhc por COM
    /// uso: Example.exe IP PUERTO USUARIO CLAVE
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var kactus = new KNmIcbhc();
            kactus.Set_Appserver(args[0], args[1]);
            object pDataOUT;
            string pStError;
            int r = kactus.ProgramLogin(new object[] { args[2], args[3] }, out pDataOUT, out pStError);
            Console.WriteLine("ProgramLogin: " + r + " " + Texto(pDataOUT) + " " + pStError);
            if (r == 0)
            {
                kactus.AsignaEmpresa(new object[] { "SQLOLEDB.1", args[0], "EJEMPLO", "kactus", "kactus" });
                foreach (object[] pDataIN in new[] {
                    new object[] { "CREATE TABLE IF NOT EXISTS EMPLEADOS(COD_EMPL INTEGER, NOM_EMPL TEXT)", 0, 0 },
                    new object[] { "INSERT INTO EMPLEADOS VALUES (?, ?), (?, ?)", 0, 4, 1, "Ana", 2, "Luis" },
                    new object[] { "SELECT * FROM EMPLEADOS", 0, 0 } })
                {
                    r = kactus.EjecutarSQL(pDataIN, out pDataOUT, out pStError);
                    Console.WriteLine("EjecutarSQL: " + r + " " + Texto(pDataOUT) + " " + pStError);
                }
                object pParams = DBNull.Value, pOwnerData = null;
                int pRecsOut;
                var paquete = (byte[])kactus.AS_GetRecords("EMPLEADOS", -1, out pRecsOut, 0, "", ref pParams, ref pOwnerData);
                Console.WriteLine("AS_GetRecords: " + pRecsOut + " filas\n" + Encoding.UTF8.GetString(paquete));
                Console.WriteLine("BuscarFechaServidor: " + kactus.BuscarFechaServidor());
            }
            kactus.Dispose();
        }

        static string Texto(object valor)
        {
            var arreglo = valor as object[];
            // Prints nested object arrays recursively, so a result such as {3, {"B", {"uno"}}}
            // prints as [3, [B, [uno]]]. Any other value, null included, goes through
            // Convert.ToString.
            return arreglo == null ? Convert.ToString(valor) : "[" + string.Join(", ", arreglo.Select(Texto)) + "]";
        }
    }
}
