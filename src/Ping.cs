/*
 * Answers a directory health check. Pong reports a database error if no connection can be opened,
 * and otherwise checks that the requested product code exists. It marks the response successful
 * only when neither check added an error.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

using MySql.Data.MySqlClient;

using UserDirectoryRPC;

namespace Business
{
    public class Ping
    {
        public static void Pong(DirectoryPing package, DirectoryResponse response)
        {
            // The product lookup needs the database, so it runs only after the connection test
            // passes.
            if (!CheckDatabaseConnection())
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.Database, "A Database connection could not be established"));
            else if (Product.GetFromCode(package.ProductCode) == null)
                response.AddError(new DirectoryResponseError(DirectoryResponseError.Type.Product, "Product with supplied code not found"));
            if (!response.HasErrors())
                response.Success(string.Empty, "Connection Test Passed");
        }

        public static bool CheckDatabaseConnection()
        {
            string connectionString = ConfigurationManager.ConnectionStrings["DatabaseConnection"].ToString();
            // A missing DatabaseType setting becomes "?", which falls to the default case and
            // reports failure. ToUpper makes the comparison case-insensitive.
            string databaseType = (ConfigurationManager.AppSettings["DatabaseType"] ?? "?").ToUpper();
            switch (databaseType)
            {
                case "MYSQL":
                    using (var connection = new MySqlConnection())
                    {
                        // Any exception from setting the string or opening the connection is
                        // treated as an unreachable database. The using block disposes the
                        // connection either way.
                        try
                        {
                            connection.ConnectionString = connectionString;
                            connection.Open();
                            connection.Close();
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                case "TSQL":
                    // Same probe as the MySQL case, using the SQL Server client.
                    using (var connection = new SqlConnection())
                    {
                        try
                        {
                            connection.ConnectionString = connectionString;
                            connection.Open();
                            connection.Close();
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                default:
                    return false;
            }
        }
    }
}
