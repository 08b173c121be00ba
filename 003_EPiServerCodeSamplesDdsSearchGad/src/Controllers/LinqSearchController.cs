/*
 * Serves a dashboard gadget where a user types a LINQ query, picks a dynamic data store and sees
 * the outcome on the same Index view. Index shows a fresh search model, while Search takes the
 * posted query and store name, runs them through DynamicLinq and re-renders Index with either the
 * result or an error message. Both actions first fill ViewData["Stores"] with the defined stores
 * as dropdown items.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using EPiServer.CodeSamples.DdsSearch.Gadget.Models;
using EPiServer.Data.Dynamic;
using EPiServer.Shell.Gadgets;
using EPiServer.Shell.Web;

namespace EPiServer.CodeSamples.DdsSearch.Gadget.Controllers
{
    /// <summary>
    /// GUI for running LINQ search queries against dynamic data stores.
    /// </summary>
    [Gadget(Name = "DdsLinqSearch", ClientScriptInitMethod = "DdsLinqSearch.init", Title = "DDS Search")]
    [ScriptResource("Scripts/LinqSearch.js")]
    [CssResource("Content/LinqSearch.css")]
    public class LinqSearchController : Controller
    {
        //GET /LinqSearch/
        public ActionResult Index()
        {
            AddStores();
            return View(new LinqSearch());
        }

        /// <summary>
        /// Request validation is turned off so query text containing characters such as &lt; or
        /// &gt; can be posted.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateInput(false)]
        public ActionResult Search(string LinqQuery, string Stores)
        {
            var search = new LinqSearch { LinqQuery = LinqQuery, StoreName = Stores };
            try
            {
                var linqSearch = new DynamicLinq();
                search.Result = linqSearch.ExecuteQuery(Stores, LinqQuery);
            }
            catch (ArgumentException ex)
            {
                // Argument errors are shown with their own message, while SQL errors get an
                // "Incorrect LINQ query" prefix.
                search.ErrorMessage = ex.Message;
            }
            catch (SqlException sqlEx)
            {
                search.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Incorrect LINQ query: {0}", sqlEx.Message);
            }

            // Rebuilt on every post so the dropdown marks the store that was just searched.
            AddStores(Stores);

            return View("Index", search);
        }

        /// <summary>
        /// Sets available stores in the viewdata.
        /// </summary>
        private void AddStores()
        {
            AddStores(string.Empty);
        }

        private void AddStores(string StoreName)
        {
            // Selection uses case-sensitive string equality against each store's name.
            ViewData["Stores"] = StoreDefinition.GetAll().Select(store => new SelectListItem { Text = store.StoreName, Value = store.StoreName, Selected = StoreName == store.StoreName });
        }
    }
}
