/*
 * Exercises the business objects against the test database, which DatabaseTest empties and seeds
 * with product APP before each test. Each test saves rows through the objects' own Save, then
 * reads them back through GetInstance, GetList, GetUnsent or the data layer to check what was
 * stored and what was filtered. The Ping test instead drives Program.Main with JSON on standard
 * input and inspects the JSON it prints.
 */
using System;
using System.Linq;
using System.Text.Json;

using Business;

using isys.Common.Data;

using Xunit;

namespace UserDirectory.Tests
{
    public class DataLayerTests : DatabaseTest
    {
        [Fact]
        public void PingAnswersThroughTheStart()
        {
            // The lookup succeeds because the base constructor added APP.
            JsonElement passed = Run("Ping", "{\"productCode\":\"APP\"}");
            Assert.True(passed.GetProperty("ProcessSuccess").GetBoolean());
            Assert.Equal("Connection Test Passed", passed.GetProperty("Message").GetString());

            // No product has code NONE, so the reply carries an Errors list whose first entry
            // pairs the key Product with the not-found message.
            JsonElement error = Run("Ping", "{\"ProductCode\":\"NONE\"}").GetProperty("Errors")[0];
            Assert.Equal("Product", error.GetProperty("Key").GetString());
            Assert.Equal("Product with supplied code not found", error.GetProperty("Value").GetString());

            // An unknown call name makes Main return 1, where Run expects 0.
            Assert.Equal(1, Program.Main(new[] { "Unknown" }));
        }

        [Fact]
        public void SaveInsertsThenUpdatesTheSameRow()
        {
            Customer customer = new Customer { Name = "Acme", Created = DateTime.UtcNow, Archived = 'N' };
            // Save on a new object returns the new row's Id, and storing it here is what turns the
            // next Save into an update.
            customer.Id = customer.Save();
            customer.Name = "Acme Ltd";

            // With Id set, Save writes to the same row and returns that Id again rather than
            // inserting a second row.
            Assert.Equal(customer.Id, customer.Save());
            Customer read = Customer.GetInstance(customer.Id);
            Assert.Equal("Acme Ltd", read.Name);
            Assert.Equal('N', read.Archived);
        }

        [Fact]
        public void GetInstanceMatchesOnlyLiveRows()
        {
            Customer customer = new Customer { Name = "Gone", Created = DateTime.UtcNow, Archived = 'Y' };
            customer.Id = customer.Save();
            Product product = AddProduct("OLD");
            product.Archived = 'Y';
            product.Save();

            // Rows with Archived 'Y' still exist in the table, but none of these lookups return
            // them.
            Assert.Null(Customer.GetInstance(customer.Id));
            Assert.Null(Product.GetInstance(product.Id));
            Assert.Null(Product.GetFromCode("OLD"));
            Assert.Equal("APP", Product.GetInstance(App.Id).Code);
        }

        [Fact]
        public void GetListBindsTheGivenCriteria()
        {
            foreach (string name in new[] { "North", "South", "North" })
                new Customer { Name = name, Created = DateTime.UtcNow, Archived = 'N' }.Save();

            // The criteria text goes to the query with @name bound from the DataParameter, which
            // matches two of the three rows. Null criteria returns all three, because the tables
            // were emptied first.
            Assert.Equal(2, Customer.GetList("WHERE Name = @name", new DataParameter("name", "North")).Count);
            Assert.Equal(3, Customer.GetList(null).Count);
        }

        [Fact]
        public void MessageJoinFillsRecipientAndProduct()
        {
            User user = new User("Ann", "Lee", "ann@example.com", null);
            user.Id = user.Save();
            // Message holds only the user and product Ids, and GetUnsent fills in the recipient
            // and product fields from the joined rows.
            new Message(user.Id, App.Id, "Subject", "Body").Save();

            Message message = Message.GetUnsent().Single();
            Assert.Equal("ann@example.com", message.RecipientEmail);
            Assert.Equal("Ann", message.RecipientFirstName);
            Assert.Equal("Lee", message.RecipientLastName);
            Assert.Equal("APP Product", message.ProductName);
            Assert.Equal("http://localhost/logo.png", message.ProductLogo);
            Assert.Null(message.DateSent);
        }

        [Fact]
        public void DeleteRemovesOnlyItsRow()
        {
            Customer kept = new Customer { Name = "Kept", Created = DateTime.UtcNow, Archived = 'N' };
            kept.Id = kept.Save();
            Customer deleted = new Customer { Name = "Deleted", Created = DateTime.UtcNow, Archived = 'N' };
            deleted.Id = deleted.Save();

            deleted.Delete();

            Assert.Null(Customer.GetInstance(deleted.Id));
            // Counting rows with Archived 'N' gives 1, because Kept remains and Deleted's row is
            // gone.
            Assert.Equal(1, DataLayer.GetDataLayer.GetCount<Customer>(null, null, new DataParameter("Archived", 'N')));
        }
    }
}
