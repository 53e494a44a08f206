/*
 * Gives each test class a freshly emptied database that holds only product APP, plus helpers to
 * add products and to run the command-line start in-process. xUnit builds a new instance for every
 * test, so the constructor's cleanup runs before each one. Test parallelization is switched off
 * for the whole assembly so that no two tests use the shared database at once.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;

using Business;

using isys.Common.Data;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UserDirectory.Tests
{
    /// <summary>
    /// Each test starts on the emptied userdirectory_test database with one product, APP.
    /// </summary>
    public abstract class DatabaseTest
    {
        /// <summary>
        /// Each of these tables is emptied before every test. Counts such as GetList(null) rely on
        /// this.
        /// </summary>
        private static readonly string[] Tables = { "Customer", "CustomerUserLink", "Message", "Product", "User", "UserAction", "UserLicense", "UserMetaData", "UserProductCreationLink" };

        protected readonly Product App;

        protected DatabaseTest()
        {
            using (ConnectionShuttle connection = DataLayer.GetDataLayer.GetConnection("Tests"))
            using (IDbCommand command = connection.Connection.CreateCommand())
            {
                // One command holds a DELETE statement for every table, each name quoted in
                // backticks, so no rows from an earlier test survive.
                command.CommandText = string.Concat(Tables.Select(x => "DELETE FROM `" + x + "`;"));
                command.ExecuteNonQuery();
            }
            App = AddProduct("APP");
        }

        protected static Product AddProduct(string code)
        {
            Product product = new Product
            {
                Name = code + " Product", Code = code, LogoURL = "http://localhost/logo.png", Created = DateTime.UtcNow,
                LoginURL = "http://localhost/login", ActivationURL = "http://localhost/activate?token=", PasswordResetURL = "http://localhost/reset?token="
            };
            // The Id that Save returns is kept so tests can refer to the product later, as in
            // Product.GetInstance(App.Id).
            product.Id = product.Save();
            return product;
        }

        /// <summary>
        /// Runs the start as the command line does and returns what it printed.
        /// </summary>
        protected static JsonElement Run(string call, string input)
        {
            // The real console streams are saved so the finally block can restore them, even when
            // Main's exit code is not 0.
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new[] { call }));
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            // Whatever Main wrote is parsed as a single JSON document, so output that is not JSON
            // fails the test here.
            return JsonDocument.Parse(output.ToString()).RootElement;
        }
    }
}
