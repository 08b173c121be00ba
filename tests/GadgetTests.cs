/*
 * Tests two gadget controllers that run a LINQ query typed by the user against a dynamic data
 * store, then show the rows, the count or the SQL the query maps to. Before any test runs, the
 * static constructor fills the in-memory store named Tests.Comment with seven comments, c0 to c6,
 * rated 0 to 6. Every expected row, count and SQL string below follows from that data. Search
 * calls the controller's Search action and unwraps the LinqSearch model, and the tests check its
 * Result or its ErrorMessage. The last test drives the second gadget's controller through Index,
 * Search and Find.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Cyvolia.LinqCompiler.Gadget.Controllers;
using EPiServer.CodeSamples.DdsSearch.Gadget.Controllers;
using EPiServer.CodeSamples.DdsSearch.Gadget.Models;
using EPiServer.Data.Dynamic;
using Xunit;

namespace Tests
{
    public class Comment
    {
        public string Name { get; set; }
        public int Rating { get; set; }
    }

    public class GadgetTests
    {
        /// <summary>
        /// Matches the name the factory gives the store for typeof(Comment), which is the type's
        /// full name, so the controller finds the store filled below.
        /// </summary>
        const string StoreName = "Tests.Comment";

        static GadgetTests()
        {
            var store = DynamicDataStoreFactory.Instance.CreateStore(typeof(Comment));
            for (var i = 0; i < 7; i++)
            {
                // Item i gets Rating i, so Rating > 4 matches only c5 and c6.
                store.Save(new Comment { Name = "c" + i, Rating = i });
            }
        }

        static LinqSearch Search(string query, string storeName = StoreName)
        {
            // Both casts throw if the action returns another kind of result, so such a test fails
            // here rather than at an assertion.
            return (LinqSearch)((ViewResult)new LinqSearchController().Search(query, storeName)).Model;
        }

        [Fact]
        public void IndexOffersTheDefaultQueryAndTheStores()
        {
            var view = (ViewResult)new LinqSearchController().Index();

            Assert.StartsWith("(from item in store.ItemsAsPropertyBag()", ((LinqSearch)view.Model).LinqQuery);
            Assert.Contains(StoreName, ((IEnumerable<SelectListItem>)view.ViewData["Stores"]).Select(s => s.Value));
        }

        [Fact]
        public void DefaultQueryGivesItsRows()
        {
            // Runs the model's default query, the one Index offers, against the test store.
            var search = Search(new LinqSearch().LinqQuery);

            Assert.Null(search.ErrorMessage);
            Assert.Equal(new object[] { "c0", "c1", "c2", "c3", "c4" }, search.Result.Rows.Select(r => r["Name"]));
            // Five rows and TOP 5 show that the default query takes five items, and its SQL has no
            // WHERE, ORDER BY or column list.
            Assert.Equal("SELECT TOP 5 * FROM [Tests.Comment]", search.Result.SqlQuery);
        }

        [Fact]
        public void WhereQueryGivesTheMatchingRowsAndItsSql()
        {
            var search = Search("store.Items<Comment>().Where(c => c.Rating > 4).ToList();");

            Assert.Equal(new object[] { 5, 6 }, search.Result.Rows.Select(r => r["Rating"]));
            // The constant 4 becomes parameter @p0 in SqlQuery, while UnparameterizedSqlQuery puts
            // the value back in its place.
            Assert.Equal("SELECT * FROM [Tests.Comment] WHERE ([Rating] > @p0)", search.Result.SqlQuery);
            Assert.Equal("SELECT * FROM [Tests.Comment] WHERE ([Rating] > 4)", search.Result.UnparameterizedSqlQuery);
        }

        [Fact]
        public void CountQueryGivesItsNumber()
        {
            // Count ends the query with a number instead of rows, so the number comes back in
            // Result.Data: 7 in all, and 2 with Rating above 4.
            Assert.Equal(7, Search("store.Items<Comment>().Count();").Result.Data);
            Assert.Equal(2, Search("store.Items<Comment>().Count(c => c.Rating > 4);").Result.Data);
        }

        [Fact]
        public void ItemsWithoutTypeUsesTheStoreType()
        {
            // Items() without a type argument still yields the stored Comment objects, so each row
            // exposes their Name values.
            var search = Search("store.Items().Take(2).ToList();");

            Assert.Null(search.ErrorMessage);
            Assert.Equal(new object[] { "c0", "c1" }, search.Result.Rows.Select(r => r["Name"]));
        }

        /// <summary>
        /// Each case breaks one rule in turn: a second ';', no call that executes the query, a
        /// query not built on store, an unknown type, an unknown store, and a member that does not
        /// compile. The last message repeats the query as the statement 'var linqQuery = ...;'.
        /// </summary>
        [Theory]
        [InlineData("store.Items<Comment>().ToList();;", StoreName, "Thre must be exactly one ';' in the query, and it must be at the end")]
        [InlineData("store.Items<Comment>().Where(c => c.Rating > 4);", StoreName, "No execution method was found in the LINQ query.")]
        [InlineData("new int[0].ToList();", StoreName, "No linqprovider supplied")]
        [InlineData("store.Items<Missing>().ToList();", StoreName, "Type could not be found")]
        [InlineData("store.ItemsAsPropertyBag().ToList();", "No.Such.Store", "Store could not be found: No.Such.Store")]
        [InlineData("store.Items<Comment>().Where(c => c.Ratin > 1).ToList();", StoreName, "Incorrect LINQ query: var linqQuery = store.Items<Comment>().Where(c => c.Ratin > 1).ToList();")]
        public void ErrorsAreShownInTheGadget(string query, string storeName, string message)
        {
            Assert.Equal(message, Search(query, storeName).ErrorMessage);
        }

        [Fact]
        public void LinqCompilerGadgetSearchesAndSuggests()
        {
            var controller = new LinqCompilerController();
            var index = (Cyvolia.LinqCompiler.Gadget.Models.LinqSearch)((ViewResult)controller.Index()).Model;
            var search = (Cyvolia.LinqCompiler.Gadget.Models.LinqSearch)((ViewResult)controller.Search(index.LinqQuery, StoreName)).Model;

            // The other gadget's default query also yields five rows from the seven-item store.
            Assert.Equal(5, search.Result.Rows.Count());
            // Find completes the typed prefix and answers with one suggestion per line, as plain
            // text.
            var find = (ContentResult)controller.Find("store.");
            Assert.Equal("store.ett\nstore.tva", find.Content);
            Assert.Equal("text/plain", find.ContentType);
        }
    }
}
