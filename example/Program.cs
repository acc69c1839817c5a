/*
 * Runs the KNmFnemp facade against the application server as a COM client would, printing each
 * answer. It points the facade at the server and logs in, and stops there if the login fails.
 * Otherwise it sets company 01, applies two rows to provider Empleados, reads them back, lists the
 * provider names, asks the server's date and runs one SQL sentence. Show renders the nested object
 * arrays that come back.
 */
using System;
using System.Linq;
using KNmFnempBD;

namespace Example
{
    /// <summary>
    /// Does a COM client's part: creates the facade, points it at the application server, logs in
    /// and makes a few calls, printing each answer.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The arguments are the server's address, the service's name, the user and the password.
        /// </summary>
        public static void Main(string[] args)
        {
            // Each argument is optional by position. A missing one falls back to a local net.tcp
            // address, the service name KNmFnempWCF, or an empty user or password, which are sent
            // as they are.
            string address = args.Length > 0 ? args[0] : "net.tcp://localhost:8523/";
            string service = args.Length > 1 ? args[1] : "KNmFnempWCF";
            string user = args.Length > 2 ? args[2] : "";
            string password = args.Length > 3 ? args[3] : "";

            KNmFnemp facade = new KNmFnemp();
            facade.Set_Appserver(address, service);
            object loginOut;
            string loginError;
            int login = facade.ProgramLogin(new object[] { user, password }, out loginOut, out loginError);
            Console.WriteLine("ProgramLogin: " + login + " " + Show(loginOut));
            // Either a nonzero code or any error text ends the run. The facade is disposed on this
            // path too, as it is at the end.
            if (login != 0 || !string.IsNullOrEmpty(loginError))
            {
                Console.WriteLine("Error de ingreso: " + loginError);
                facade.Dispose();
                return;
            }

            facade.AsignaEmpresa(new object[] { "01" });
            Console.WriteLine("AsignaEmpresa: 01");
            // ownerData goes by ref to both provider calls, so whatever AS_ApplyUpdates leaves in
            // it is what AS_GetRecords receives.
            object ownerData = null;
            int errorCount;
            // The delta is an array of rows, and each row is an object array of key and name.
            object rows = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
            object applied = facade.AS_ApplyUpdates("Empleados", rows, -1, out errorCount, ref ownerData);
            Console.WriteLine("AS_ApplyUpdates: " + Show(applied) + ", errores: " + errorCount);
            // Params starts as DBNull.Value and, being ref, holds whatever the call writes back.
            object parameters = DBNull.Value;
            int recsOut;
            object records = facade.AS_GetRecords("Empleados", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + recsOut + " " + Show(records));
            Console.WriteLine("AS_GetProviderNames: " + Show(facade.AS_GetProviderNames()));
            Console.WriteLine("BuscarFechaServidor: " + facade.BuscarFechaServidor());
            object sqlOut;
            string sqlError;
            int sql = facade.EjecutarSQL(new object[] { "SELECT * FROM empleados" }, out sqlOut, out sqlError);
            Console.WriteLine("EjecutarSQL: " + sql + " " + Show(sqlOut) + " " + sqlError);
            facade.Dispose();
        }

        /// <summary>
        /// Object arrays recurse, so the two rows print as [[1, Ana], [2, Luis]]. DBNull is named
        /// because Convert.ToString would give it as empty text.
        /// </summary>
        private static string Show(object value)
        {
            object[] items = value as object[];
            if (items != null)
            {
                return "[" + string.Join(", ", items.Select(Show)) + "]";
            }
            return value is DBNull ? "DBNull" : Convert.ToString(value);
        }
    }
}
