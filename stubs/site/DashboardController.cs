// Stand-in for the dashboard host's page: it lists the controllers that are gadgets, for its view to show.
using System;
using System.Linq;
using System.Web.Mvc;
using EPiServer.Shell.Gadgets;

namespace Site
{
    public class DashboardController : Controller
    {
        public ActionResult Index()
        {
            return View(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetExportedTypes())
                .Where(t => typeof(Controller).IsAssignableFrom(t) && t.IsDefined(typeof(GadgetAttribute), false)).ToList());
        }
    }
}
