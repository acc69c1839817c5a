// Stands in for the application server's service: each answer is computed from the call's input
// or from earlier calls, with the provider data held by the StandInServer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmFnempBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// One instance serves one session.
    /// </summary>
    public class StandInService : IKNmFnempWCF
    {
        private readonly StandInServer server;
        private readonly int session;
        private bool loggedIn;
        private object company;

        /// <summary>
        /// The codes recorded by ActualizarSalidas.
        /// </summary>
        public readonly List<string> Salidas = new List<string>();

        public StandInService(StandInServer server, int session)
        {
            this.server = server;
            this.session = session;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = Convert.ToString(pDataIN[0]);
            if (user == "" || Convert.ToString(pDataIN[1]) == "")
            {
                pDataOUT = null;
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            loggedIn = true;
            pDataOUT = new object[] { user, session };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            string sentence = Convert.ToString(pDataIN[0]);
            if (sentence == "")
            {
                pDataOUT = null;
                pStError = "La sentencia está vacía";
                return 1;
            }
            pDataOUT = new object[] { sentence, company };
            pStError = "";
            return 0;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(programa => (object)("/programas/" + programa + "?" + pStParams)).ToArray();
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            lock (server.Rows)
            {
                if (!server.Rows.ContainsKey(ProviderName))
                {
                    server.Rows[ProviderName] = new List<object>();
                }
                server.Rows[ProviderName].AddRange((object[])Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            List<object> rows = Provider(ProviderName);
            object[] records = (Count == -1 ? rows : rows.Take(Count)).ToArray();
            RecsOut = records.Length;
            server.Params[ProviderName] = Params;
            return records;
        }

        /// <summary>
        /// The contract gives this operation no known types, so the names go as one string,
        /// separated by commas.
        /// </summary>
        public object AS_GetProviderNames()
        {
            CheckLogin();
            lock (server.Rows)
            {
                return string.Join(",", server.Rows.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Provider(ProviderName);
            object parameters;
            server.Params.TryGetValue(ProviderName, out parameters);
            return parameters;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Provider(ProviderName).FirstOrDefault(row => Equals(((object[])row)[0], Row));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Provider(ProviderName);
            return Data;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Provider(ProviderName);
            if (string.IsNullOrEmpty(CommandText))
            {
                throw new FaultException("El comando está vacío");
            }
            server.Params[ProviderName] = Params;
        }

        private void CheckLogin()
        {
            if (!loggedIn)
            {
                throw new FaultException("Sesión sin ingreso");
            }
        }

        /// <summary>
        /// A copy of the rows of a provider that holds rows; any other name is an unknown provider.
        /// </summary>
        private List<object> Provider(string ProviderName)
        {
            CheckLogin();
            lock (server.Rows)
            {
                if (!server.Rows.ContainsKey(ProviderName))
                {
                    throw new FaultException("Proveedor desconocido: " + ProviderName);
                }
                return server.Rows[ProviderName].ToList();
            }
        }
    }
}
