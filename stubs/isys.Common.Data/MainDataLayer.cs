// Stand-in for the maker's isys.Common.Data, which cannot be had here: a reflection data layer over ADO.NET that
// stores [TableMapping] classes in MariaDB or MySQL (DatabaseType MYSQL) or in SQL Server (TSQL), reading the
// DatabaseConnection connection string and the DatabaseType setting from the application's config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

using isys.Common.Data.DataAttributes;

using ISYSLogging;

using MySql.Data.MySqlClient;

namespace isys.Common.Data
{
    public static class DataLayer
    {
        public static MainDataLayer GetDataLayer { get; } = new MainDataLayer(
            ConfigurationManager.ConnectionStrings["DatabaseConnection"].ToString(),
            (ConfigurationManager.AppSettings["DatabaseType"] ?? "?").ToUpper());
    }

    /// <summary>
    /// An open connection, closed when disposed.
    /// </summary>
    public class ConnectionShuttle : IDisposable
    {
        public ConnectionShuttle(IDbConnection connection)
        {
            Connection = connection;
        }

        public IDbConnection Connection { get; }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    /// <summary>
    /// Every call takes an open connection and its transaction where it is given one, and otherwise opens and
    /// closes a connection of its own. A criteria string is used as it is; with none, the parameters are
    /// matched as "WHERE column = @column AND ...".
    /// </summary>
    public class MainDataLayer
    {
        private readonly string connectionString;
        private readonly bool tsql;

        public MainDataLayer(string connectionString, string databaseType)
        {
            if (databaseType != "MYSQL" && databaseType != "TSQL")
                throw new NotSupportedException("DatabaseType must be MYSQL or TSQL, not " + databaseType);
            this.connectionString = connectionString;
            tsql = databaseType == "TSQL";
        }

        /// <summary>
        /// The format string that quotes one table or column name.
        /// </summary>
        public string SQLFieldName { get { return tsql ? "[{0}]" : "`{0}`"; } }

        public ConnectionShuttle GetConnection(string name)
        {
            ISYSLog.Debug("Opening a connection", name);
            return Open();
        }

        public List<KeyFieldProperty> GetKeyFieldProperties(MemberInfo[] members, object obj)
        {
            return members.OfType<PropertyInfo>().Where(x => x.IsDefined(typeof(TableUniqueKeyAttribute)))
                .Select(x => new KeyFieldProperty(Column(x), x.GetValue(obj))).ToList();
        }

        /// <summary>
        /// Returns the key fields, the first holding the key the database gave the new row.
        /// </summary>
        public List<KeyFieldProperty> InsertObject(ConnectionShuttle connection, IDbTransaction transaction, object obj, string tableName = null, string identityQuery = null)
        {
            List<KeyFieldProperty> keys = GetKeyFieldProperties(obj.GetType().GetMembers(), obj);
            List<PropertyInfo> fields = Stored(obj.GetType());
            string sql = "INSERT INTO " + (tableName ?? Table(obj.GetType())) + " (" + string.Join(", ", fields.Select(x => Quote(Column(x))))
                + ") VALUES (" + string.Join(", ", fields.Select(x => "@" + Column(x))) + "); "
                + (identityQuery ?? (tsql ? "SELECT SCOPE_IDENTITY();" : "SELECT LAST_INSERT_ID();"));
            keys[0].Value = Convert.ToInt32(Execute(connection, transaction, sql, Values(fields, obj), x => x.ExecuteScalar()));
            return keys;
        }

        public void UpdateObject(object obj, ConnectionShuttle connection, IDbTransaction transaction, string tableName = null)
        {
            List<PropertyInfo> fields = Stored(obj.GetType());
            DataParameter key = Key(obj);
            string sql = "UPDATE " + (tableName ?? Table(obj.GetType())) + " SET "
                + string.Join(", ", fields.Select(x => Quote(Column(x)) + " = @" + Column(x))) + " WHERE " + Quote(key.Name) + " = @" + key.Name;
            Execute(connection, transaction, sql, Values(fields, obj).Append(key), x => x.ExecuteNonQuery());
        }

        public void DeleteObject(object obj, ConnectionShuttle connection)
        {
            DataParameter key = Key(obj);
            string sql = "DELETE FROM " + Table(obj.GetType()) + " WHERE " + Quote(key.Name) + " = @" + key.Name;
            Execute(connection, null, sql, new[] { key }, x => x.ExecuteNonQuery());
        }

        /// <summary>
        /// The first matching row.
        /// </summary>
        public T GetObject<T>(ConnectionShuttle connection = null, IDbTransaction transaction = null, List<JoinParameters> joins = null, string criteria = null,
            string orderBy = null, params DataParameter[] parameterList) where T : new()
        {
            return Select<T>(connection, transaction, joins, criteria, orderBy, parameterList).FirstOrDefault();
        }

        public T GetObjectJoin<T>(ConnectionShuttle connection = null, IDbTransaction transaction = null, List<JoinParameters> joins = null, string criteria = null,
            string orderBy = null, params DataParameter[] parameterList) where T : new()
        {
            return GetObject<T>(connection, transaction, joins, criteria, orderBy, parameterList);
        }

        public List<T> GetObjectList<T>(ConnectionShuttle connection = null, IDbTransaction transaction = null, string criteria = null, string orderBy = null,
            params DataParameter[] parameterList) where T : new()
        {
            return Select<T>(connection, transaction, null, criteria, orderBy, parameterList);
        }

        public List<T> GetObjectListJoin<T>(ConnectionShuttle connection = null, IDbTransaction transaction = null, string criteria = null,
            List<JoinParameters> joins = null, string orderBy = null, params DataParameter[] parameterList) where T : new()
        {
            return Select<T>(connection, transaction, joins, criteria, orderBy, parameterList);
        }

        public int GetCount<T>(ConnectionShuttle connection = null, string criteria = null, params DataParameter[] parameters)
        {
            string sql = "SELECT COUNT(*) FROM " + Table(typeof(T)) + " " + (criteria ?? Where(typeof(T), parameters));
            return Convert.ToInt32(Execute(connection, null, sql, parameters, x => x.ExecuteScalar()));
        }

        private List<T> Select<T>(ConnectionShuttle connection, IDbTransaction transaction, List<JoinParameters> joins, string criteria,
            string orderBy, DataParameter[] parameters) where T : new()
        {
            // A column of another table is read only where a join brings that table in.
            List<PropertyInfo> fields = typeof(T).GetProperties().Where(x => x.IsDefined(typeof(DataMappingAttribute))
                && (JoinedTable(x) == null || (joins != null && joins.Any(j => j.Table2 == JoinedTable(x))))).ToList();
            string sql = "SELECT " + string.Join(", ", fields.Select(x => Quote(JoinedTable(x) ?? Name(typeof(T))) + "." + Quote(Column(x))))
                + " FROM " + Table(typeof(T))
                + string.Concat((joins ?? new List<JoinParameters>()).Select(x => " " + x.Type.ToString().ToUpper() + " JOIN " + Quote(x.Table2)
                    + " ON " + Quote(x.Table1) + "." + Quote(x.Field1) + " = " + Quote(x.Table2) + "." + Quote(x.Field2)))
                + " " + (criteria ?? Where(typeof(T), parameters)) + (orderBy == null ? "" : " ORDER BY " + orderBy);
            return Execute(connection, transaction, sql, parameters, command =>
            {
                List<T> list = new List<T>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T item = new T();
                        for (int i = 0; i < fields.Count; i++)
                            fields[i].SetValue(item, FromDatabase(reader.GetValue(i), fields[i].PropertyType));
                        list.Add(item);
                    }
                }
                return list;
            });
        }

        private TResult Execute<TResult>(ConnectionShuttle connection, IDbTransaction transaction, string sql, IEnumerable<DataParameter> parameters,
            Func<IDbCommand, TResult> run)
        {
            ConnectionShuttle own = connection == null ? Open() : null;
            try
            {
                using (IDbCommand command = (connection ?? own).Connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Transaction = transaction;
                    foreach (DataParameter parameter in parameters)
                    {
                        IDbDataParameter dbParameter = command.CreateParameter();
                        dbParameter.ParameterName = "@" + parameter.Name;
                        dbParameter.Value = ToDatabase(parameter.Value);
                        dbParameter.Direction = (ParameterDirection)Enum.Parse(typeof(ParameterDirection), parameter.Direction.ToString());
                        command.Parameters.Add(dbParameter);
                    }
                    return run(command);
                }
            }
            finally
            {
                if (own != null)
                    own.Dispose();
            }
        }

        private ConnectionShuttle Open()
        {
            IDbConnection connection = tsql ? new SqlConnection(connectionString) : new MySqlConnection(connectionString);
            connection.Open();
            return new ConnectionShuttle(connection);
        }

        /// <summary>
        /// Chars are stored as one-letter strings ('Y'/'N'), enums as their number.
        /// </summary>
        private static object ToDatabase(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is char)
                return value.ToString();
            if (value is Enum)
                return Convert.ToInt32(value);
            return value;
        }

        private static object FromDatabase(object value, Type type)
        {
            if (value == DBNull.Value)
                return null;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(char))
                return value.ToString().FirstOrDefault();
            if (target.IsEnum)
                return Enum.ToObject(target, value);
            return Convert.ChangeType(value, target);
        }

        private string Where(Type type, DataParameter[] parameters)
        {
            if (parameters.Length == 0)
                return "";
            return "WHERE " + string.Join(" AND ", parameters.Select(x => Quote(Name(type)) + "." + Quote(x.Name) + " = @" + x.Name));
        }

        /// <summary>
        /// The columns written on insert and update: all but the key and those read from another table.
        /// </summary>
        private static List<PropertyInfo> Stored(Type type)
        {
            return type.GetProperties().Where(x => x.IsDefined(typeof(DataMappingAttribute)) && !x.IsDefined(typeof(TableUniqueKeyAttribute))
                && JoinedTable(x) == null).ToList();
        }

        private static string JoinedTable(PropertyInfo property)
        {
            return property.GetCustomAttribute<DataMappingAttribute>().Table;
        }

        private static IEnumerable<DataParameter> Values(List<PropertyInfo> fields, object obj)
        {
            return fields.Select(x => new DataParameter(Column(x), x.GetValue(obj)));
        }

        private DataParameter Key(object obj)
        {
            KeyFieldProperty key = GetKeyFieldProperties(obj.GetType().GetMembers(), obj).First();
            return new DataParameter(key.Name, key.Value);
        }

        private static string Column(PropertyInfo property)
        {
            return property.GetCustomAttribute<DataMappingAttribute>().Name;
        }

        private static string Name(Type type)
        {
            return type.GetCustomAttribute<TableMappingAttribute>().Name;
        }

        private string Table(Type type)
        {
            TableMappingAttribute mapping = type.GetCustomAttribute<TableMappingAttribute>();
            return string.Join(".", new[] { mapping.Database, mapping.Schema, mapping.Name }.Where(x => x != null).Select(Quote));
        }

        private string Quote(string name)
        {
            return string.Format(SQLFieldName, name);
        }
    }
}
