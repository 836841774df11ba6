// Stand-in application server: the real one cannot be had here. It keeps one SQLite in-memory
// database for all sessions and a user and company per session, and computes every answer from
// what it is sent. Data packets are text (a line a row, values joined by tab), because Mono's WCF
// cannot carry an object[] inside an object-typed slot.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using KBpCertaBD.ServiceReference;
using Mono.Data.Sqlite;

namespace KBpCertaServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KBpCertaService : IKBpCertaWCF
    {
        static readonly SqliteConnection Db = Open();
        string user, company;

        static SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            return connection;
        }

        void Log(string call, params object[] args)
        {
            Console.WriteLine(call + " user=" + user + " company=" + company + " " + string.Join(" ", args.Select(Show)));
        }

        static string Show(object arg)
        {
            object[] items = arg as object[];
            return items == null ? Convert.ToString(arg) : "{" + string.Join(", ", items.Select(Show)) + "}";
        }

        void Begin(string call, params object[] args)
        {
            Log(call, args);
            if (string.IsNullOrEmpty(user))
                throw new FaultException("Debe iniciar sesion antes de " + call);
        }

        static SqliteCommand Command(string sql, IEnumerable<object> values)
        {
            SqliteCommand command = new SqliteCommand(sql, Db);
            foreach (object value in values)
                command.Parameters.Add(new SqliteParameter { Value = value });
            return command;
        }

        static List<string> Rows(IDataReader reader, int count)
        {
            List<string> rows = new List<string>();
            while ((count == -1 || rows.Count < count) && reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(string.Join("\t", values));
            }
            return rows;
        }

        static string Table(string provider)
        {
            return "\"" + provider.Replace("\"", "\"\"") + "\"";
        }

        static string[] Columns(string provider)
        {
            using (SqliteCommand command = Command("SELECT * FROM " + Table(provider) + " LIMIT 0", new object[0]))
            using (IDataReader reader = command.ExecuteReader())
                return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        }

        static string Packet(string sql, IEnumerable<object> values, int count, out int rows)
        {
            using (SqliteCommand command = Command(sql, values))
            using (IDataReader reader = command.ExecuteReader())
            {
                List<string> lines = Rows(reader, count);
                rows = lines.Count;
                return string.Join("\n", lines);
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Begin("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            List<string> errors = new List<string>();
            lock (Db)
                foreach (string line in ((string)Delta).Split('\n'))
                {
                    string[] values = line.Split('\t');
                    string sql = "INSERT INTO " + Table(ProviderName) + " VALUES (" + string.Join(", ", values.Select(v => "?")) + ")";
                    try
                    {
                        using (SqliteCommand command = Command(sql, values))
                            command.ExecuteNonQuery();
                    }
                    catch (SqliteException e)
                    {
                        errors.Add(e.Message);
                    }
                }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : string.Join("\n", errors);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Begin("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            string sql = CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText;
            lock (Db)
                return Packet(sql, Params, Count, out RecsOut);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Begin("AS_DataRequest", ProviderName, Data);
            return string.Join("\t", Data);
        }

        public object AS_GetProviderNames()
        {
            Begin("AS_GetProviderNames");
            int rows;
            lock (Db)
                return Packet("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0], -1, out rows);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Begin("AS_GetParams", ProviderName, OwnerData);
            lock (Db)
                return string.Join("\t", Columns(ProviderName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Begin("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            int rows;
            lock (Db)
                return Packet("SELECT * FROM " + Table(ProviderName) + " WHERE " + Table(Columns(ProviderName)[0]) + " = ?",
                    new[] { Row }, -1, out rows);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Begin("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            lock (Db)
                using (SqliteCommand command = Command(CommandText, "".Equals(Params) ? new object[0] : new[] { Params }))
                    command.ExecuteNonQuery();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("ProgramLogin", pDataIN);
            string login = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            if (login == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario no informado";
                return 1;
            }
            user = login;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Begin("Generic", pDataIN);
            pDataOUT = pDataIN.ToArray();
            return pDataOUT.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Begin("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Begin("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Begin("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(program => (object)(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program + ".exe") + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Begin("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Begin("AsignaEmpresa", pDataIN);
            company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Begin("EjecutarSQL", pDataIN);
            pStError = "";
            try
            {
                lock (Db)
                    using (SqliteCommand command = Command((string)pDataIN[0], pDataIN.Skip(1)))
                    using (IDataReader reader = command.ExecuteReader())
                        pDataOUT = reader.FieldCount > 0 ? Rows(reader, -1).ToArray<object>() : new object[] { reader.RecordsAffected };
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }
    }
}
