/*
 * Carries the query text, store name and result or error between controller and view.
 */
using EPiServer.CodeSamples.DdsSearch;

namespace Cyvolia.LinqCompiler.Gadget.Models
{
	public class LinqSearch
	{
		private string _linqQuery;
		public string LinqQuery
		{
			get
			{
				// A null query falls back to a sample query returning five items.
				if (_linqQuery == null)
				{
					_linqQuery = "(from items in store.ItemsAsPropertyBag() select items).Take(5).ToList();";
				}
				return _linqQuery;
			}
			set { _linqQuery = value; }
		}

		public string StoreName { get; set; }

		public LinqResult Result { get; set; }
		public string ErrorMessage { get; set; }
	}
}
