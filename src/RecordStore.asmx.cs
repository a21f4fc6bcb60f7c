/*
 * Exposes an ASMX web service that keeps JSON objects in PostgreSQL, keyed by a GUID and an
 * application id, and maintains a separate table of searchable field values for each object.
 * StoreObject writes the object row and then one index row per field named in the object's
 * "indices" array. RetrieveObject returns the stored JSON text, and FindIndexedValue returns the
 * GUIDs whose indexed field has a given value. Each web method opens its own Db, which ensures the
 * tables exist and then lazily opens the connection the commands use.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Services;
using Npgsql;
using NpgsqlTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RecordStorageWebService
{
    /// <summary>
    /// Storage web service for the policing hackathon.
    /// </summary>
    [WebService(Namespace = "http://records.example/hack/apis/storage/RecordStore", Description = "Storage web service for the policing hackathon.")]
    public class RecordStore : System.Web.Services.WebService
    {
        /// <summary>
        /// Every statement filters or writes by both guid and appid, so one application never reads
        /// or changes another application's rows by GUID alone.
        /// </summary>
        private static String SQL_OBJ_RETRIEVE = "SELECT json FROM storage WHERE guid=:guid AND appid=:appid";
        private static String SQL_OBJ_CREATE = "INSERT into storage (guid, appid, json) VALUES (:guid, :appid, :json)";
        private static String SQL_OBJ_UPDATE = "UPDATE storage SET json=:json WHERE (guid=:guid AND appid=:appid)";
        private static String SQL_IDX_RETRIEVE = "SELECT id FROM indices WHERE field=:field AND guid=:guid AND appid=:appid";
        private static String SQL_IDX_CREATE = "INSERT into indices (field, value, guid, appid) VALUES (:field, :value, :guid, :appid)";
        private static String SQL_IDX_UPDATE = "UPDATE indices SET value=:value WHERE (guid=:guid AND field=:field AND appid=:appid)";
        private static String SQL_INDEXED_VALUE_FIND = "SELECT guid FROM indices WHERE field=:field AND value=:value AND appid=:appid";
        
        /// <summary>
        /// Creates or updates one object and refreshes its index rows, returning the GUID. For
        /// example, {"name":"a","indices":["name"]} gets a new GUID, is inserted, and gets an index
        /// row name="a". Sending it again with that GUID and name "b" updates the object row and
        /// changes the index value to "b".
        /// </summary>
        [WebMethod]
        public String StoreObject(String appId, String json)
        {
            // parse expected stringified-json object
            var obj = JObject.Parse(json);

            // Create a new GUID if none was supplied.
            String guid = (String)obj["guid"];
            // A missing or empty guid means insert, and a present guid means update, so callers
            // must echo back the GUID they were given to change an object.
            var createObject = false;
            if (String.IsNullOrEmpty(guid))
            {
                // UPDATE is used for adding new app data and insert
                // is used for creating new objects.
                createObject = true;
                guid = Guid.NewGuid().ToString();
                // Writing the GUID into the object makes the stored JSON carry its own key, so it
                // comes back from RetrieveObject.
                obj["guid"] = guid;
            }
            // The cast throws if "indices" exists but is not a JSON array. It is null when absent,
            // which skips indexing. The array is also kept in the stored JSON.
            JArray indices = (JArray)obj["indices"];

            // Process storage.
            using(var db = new Db())
            {
                // Under the schema in Db, an insert needs appId to already exist in the
                // applications table, because storage.appid references it.
                String sql = (createObject ? SQL_OBJ_CREATE : SQL_OBJ_UPDATE);
                using (NpgsqlCommand command = new NpgsqlCommand(sql, db.Connection))
                {
                    command.Parameters.Add(new NpgsqlParameter("guid", NpgsqlDbType.Varchar));
                    command.Parameters.Add(new NpgsqlParameter("appid", NpgsqlDbType.Varchar));
                    command.Parameters.Add(new NpgsqlParameter("json", NpgsqlDbType.Text));
                    command.Parameters["guid"].Value = guid;
                    command.Parameters["appid"].Value = appId;
                    command.Parameters["json"].Value = obj.ToString();
                    // Zero rows can only come from the UPDATE path: the supplied GUID has no row
                    // for this appId. The index steps are then skipped because the exception
                    // leaves the method.
                    if (db.ExecuteCommand(command) == 0)
                        throw new ArgumentException("No object with guid " + guid + " is stored for this application.", "json");
                }

                if (indices != null && indices.Count > 0)
                {
                    // Each index entry names a top-level field of the object. That field's value
                    // is stored as text so it can be matched by FindIndexedValue.
                    foreach (JToken index in indices)
                    {
                        String field = (String)index;
                        String value = (String)obj[field];

                        // see if there is already an index record for this GUID,FIELD pair
                        int? indexId = null;
                        // The lookup decides between UPDATE and INSERT, so repeated stores keep
                        // updating the existing index row for a guid/field pair instead of adding
                        // new ones.
                        using (NpgsqlCommand command = new NpgsqlCommand(SQL_IDX_RETRIEVE, db.Connection))
                        {
                            command.Parameters.Add(new NpgsqlParameter("field", NpgsqlDbType.Text));
                            command.Parameters.Add(new NpgsqlParameter("guid", NpgsqlDbType.Varchar));
                            command.Parameters.Add(new NpgsqlParameter("appid", NpgsqlDbType.Varchar));
                            command.Parameters["field"].Value = field;
                            command.Parameters["guid"].Value = guid;
                            command.Parameters["appid"].Value = appId;
                            // ExecuteScalar returns null when no row matches, and casting that to
                            // int? gives an empty value, which selects the INSERT.
                            indexId = db.ScalarCommand<int?>(command);
                        }

                        String indexSql = (indexId.HasValue ? SQL_IDX_UPDATE : SQL_IDX_CREATE);
                        using (NpgsqlCommand command = new NpgsqlCommand(indexSql, db.Connection))
                        {
                            command.Parameters.Add(new NpgsqlParameter("field", NpgsqlDbType.Text));
                            command.Parameters.Add(new NpgsqlParameter("value", NpgsqlDbType.Text));
                            command.Parameters.Add(new NpgsqlParameter("guid", NpgsqlDbType.Varchar));
                            command.Parameters.Add(new NpgsqlParameter("appid", NpgsqlDbType.Varchar));
                            command.Parameters["field"].Value = field;
                            command.Parameters["value"].Value = value;
                            command.Parameters["guid"].Value = guid;
                            command.Parameters["appid"].Value = appId;
                            db.ExecuteCommand(command);
                        }
                    }
                }
            }

            // Return GUID used.
            return guid;
        }

        /// <summary>
        /// Returns the JSON text stored for the guid under this appId, or null when no such row
        /// exists.
        /// </summary>
        [WebMethod]
        public String RetrieveObject(String appId, String guid)
        {
            String json = null;

            // Process storage.
            using (var db = new Db())
            {
                using (NpgsqlCommand command = new NpgsqlCommand(SQL_OBJ_RETRIEVE, db.Connection))
                {
                    command.Parameters.Add(new NpgsqlParameter("guid", NpgsqlDbType.Varchar));
                    command.Parameters.Add(new NpgsqlParameter("appid", NpgsqlDbType.Varchar));
                    command.Parameters["guid"].Value = guid;
                    command.Parameters["appid"].Value = appId;
                    json = db.ScalarCommand<string>(command);
                }
            }

            return json;
        }

        /// <summary>
        /// Returns the GUIDs of objects in this application whose indexed field equals value
        /// exactly. The array is empty when nothing matches.
        /// </summary>
        [WebMethod]
        public String[] FindIndexedValue(String appId, String field, String value)
        {
            var guids = new List<String>();

            // Process storage.
            using (var db = new Db())
            {
                using (NpgsqlCommand command = new NpgsqlCommand(SQL_INDEXED_VALUE_FIND, db.Connection))
                {
                    command.Parameters.Add(new NpgsqlParameter("field", NpgsqlDbType.Text));
                    command.Parameters.Add(new NpgsqlParameter("value", NpgsqlDbType.Text));
                    command.Parameters.Add(new NpgsqlParameter("appid", NpgsqlDbType.Varchar));
                    command.Parameters["field"].Value = field;
                    command.Parameters["value"].Value = value;
                    command.Parameters["appid"].Value = appId;
                    using (NpgsqlDataReader reader = db.QueryCommand(command))
                    {
                        while (reader.Read())
                        {
                            // Column 0 is the guid selected by SQL_INDEXED_VALUE_FIND.
                            guids.Add((String) reader[0]); // return first column only
                        }
                    }
                }
            }

            return guids.ToArray();
        }
    }

    /// <summary>
    /// Wraps one Npgsql connection plus helpers that run commands on it. Disposing the Db closes
    /// the connection.
    /// </summary>
    public class Db : IDisposable
    {
        /// <summary>
        /// Null whenever no connection is open. The Connection property checks this to decide
        /// whether to open one.
        /// </summary>
        NpgsqlConnection connection;

        private String username = "appdbaccount";
        /// <summary>
        /// The password and server come from application settings. The user and database names are
        /// fixed here.
        /// </summary>
        private String password = ConfigurationManager.AppSettings["DbPassword"];
        private String database = "hackstore";
        private String server = ConfigurationManager.AppSettings["DbServer"];

        /// <summary>
        /// The statements run in this order because storage references applications and indices
        /// references both applications and storage. The referenced tables must exist first.
        /// </summary>
        private String[] create_storage = new String[] {
            "CREATE TABLE IF NOT EXISTS applications (appid varchar(40) PRIMARY KEY);",
            "CREATE TABLE IF NOT EXISTS storage (guid varchar(40) PRIMARY KEY, appid varchar(40) references applications(appid), json TEXT);",
            "CREATE TABLE IF NOT EXISTS indices (id SERIAL PRIMARY KEY, appid varchar(40) references applications(appid), field TEXT, value TEXT, guid varchar(40) references storage(guid));"
        };
        
        /// <summary>
        /// Sets up connection and check if table creation is required.
        /// </summary>
        public Db()
        {
            // The tables are checked on every construction, using a connection that is closed
            // again at once. The commands run afterwards reopen it through the Connection
            // property.
            OpenConnection();
            CreateTables();
            CloseConnection();
        }
        
        public void Dispose() 
        {
            CloseConnection();
        }
        
        private void CreateTables()
        {
            foreach (String sql in create_storage)
                ExecuteSQL(sql);
        } 
        
        /// <summary>
        /// Runs a statement with no parameters and returns the affected row count. The command is
        /// disposed after use.
        /// </summary>
        public int ExecuteSQL(String sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, Connection))
                return ExecuteCommand(command);
        }

        /// <summary>
        /// Execute command.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>number of rows affected</returns>
        public int ExecuteCommand(NpgsqlCommand command)
        {
            return command.ExecuteNonQuery();
        }

        public D ScalarSQL<D>(String sql)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, Connection);
            return ScalarCommand<D>(command);
        }

        /// <summary>
        /// The cast must match the column's type. A null result (no row) works only when D is a
        /// reference type or a nullable type.
        /// </summary>
        public D ScalarCommand<D>(NpgsqlCommand command)
        {
            return (D) command.ExecuteScalar();
        }

        /// <summary>
        /// The reader keeps the connection busy until it is disposed, so callers read it fully
        /// inside a using block, as FindIndexedValue does.
        /// </summary>
        public NpgsqlDataReader QueryCommand(NpgsqlCommand command)
        {
            return command.ExecuteReader();
        }
        
        /// <summary>
        /// Opens a connection on first use after construction or after CloseConnection, so commands
        /// never receive a null connection.
        /// </summary>
        public NpgsqlConnection Connection
        {
            get {
                if (connection == null)
                    OpenConnection();
                return connection;
            }
        }
        
        /// <summary>
        /// Any existing connection is closed first, so a Db never holds two open connections. The
        /// connection string uses PostgreSQL's default port.
        /// </summary>
        public void OpenConnection()
        {
            if (connection != null)
                CloseConnection();

            connection = new NpgsqlConnection(String.Format("Server={0};Port=5432;User Id={1};Password={2};Database={3};", server, username, password, database));
            connection.Open();
        }
        
        /// <summary>
        /// Setting the field to null lets Connection reopen later, and makes repeated calls, such
        /// as Dispose after the constructor's close, do nothing.
        /// </summary>
        public void CloseConnection()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }
    }
}
