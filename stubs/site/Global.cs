// Stand-in for the dashboard host: on start, its route and two sample stores for the gadgets to search.
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.Data.Dynamic;

namespace Site
{
    public class Comment
    {
        public string Author { get; set; }
        public string Text { get; set; }
        public int Rating { get; set; }
    }

    public class Product
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public int Stock { get; set; }
    }

    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Dashboard", action = "Index" });

            var comments = DynamicDataStoreFactory.Instance.CreateStore(typeof(Comment));
            var products = DynamicDataStoreFactory.Instance.CreateStore(typeof(Product));
            for (var i = 1; i <= 6; i++)
            {
                comments.Save(new Comment { Author = "user" + i, Text = "Comment number " + i, Rating = i % 5 + 1 });
                products.Save(new Product { Name = "Product " + i, Price = 9.5m * i, Stock = 10 - i });
            }
        }
    }
}
