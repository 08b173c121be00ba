/*
 * Serves a dashboard gadget that runs user-typed LINQ text against a chosen Dynamic Data Store.
 * Index shows a blank search; Search runs the query through DynamicLinq, turns argument and SQL
 * errors into a message, then rebuilds the store list with the posted store selected and
 * re-renders the Index view.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Cyvolia.LinqCompiler.Gadget.Models;
using EPiServer.CodeSamples.DdsSearch;
using EPiServer.Data.Dynamic;
using EPiServer.Shell.Gadgets;
using EPiServer.Shell.Web;

namespace Cyvolia.LinqCompiler.Gadget.Controllers
{
	[Gadget(
	Name = "DdsLinqCompiler",
	Title = "DDS Searcher",
	ClientScriptInitMethod = "LinqCompiler.init"),
	CssResource("Content/LinqCompiler.css"),
	ScriptResource("Scripts/LinqCompiler.js")]
	public class LinqCompilerController : Controller
	{
		public ActionResult Index()
		{
			AddStores();
			return View(new LinqSearch());
		}

		[AcceptVerbs(HttpVerbs.Post)]
		public ActionResult Search(string LinqQuery, string Stores)
		{
			LinqSearch model = new LinqSearch { LinqQuery = LinqQuery, StoreName = Stores };

			try
			{
				DynamicLinq linq = new DynamicLinq();
				// Exceptions other than the two caught below reach the caller.
				model.Result = linq.ExecuteQuery(Stores, LinqQuery);
			}
			catch (ArgumentException ex)
			{
				model.ErrorMessage = ex.Message;
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				model.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Incorrect LINQ query: {0}", ex.Message);
			}

			AddStores(Stores);

			return View("Index", model);
		}

		public ActionResult Find(string q)
		{
			string[] lines = new string[2];
			lines[0] = q + "ett";
			lines[1] = q + "tva";

			return Content(string.Join("\n", lines), "text/plain");
		}

		private void AddStores()
		{
			AddStores(string.Empty);
		}

		private void AddStores(string StoreName)
		{
			// Selected uses an exact, case-sensitive name match, and because Select is lazy the
			// list items are built only when the view enumerates them.
			ViewData["Stores"] = StoreDefinition.GetAll().Select(store => new SelectListItem
				{
					Text = store.StoreName,
					Value = store.StoreName,
					Selected = StoreName == store.StoreName
				});
		}
	}
}
