/*
 * Holds one search: query text, chosen store, and the result or error message for the view.
 */
namespace EPiServer.CodeSamples.DdsSearch.Gadget.Models
{
    /// <summary>
    /// Represents a LINQ search together with the possibly found <see cref="LinqResult"/>.
    /// </summary>    
    public class LinqSearch
    {
        string _linqQuery;
        public string LinqQuery
        {
            get
            {
                // A null query falls back to a sample that returns five items as property bags.
                if (_linqQuery == null)
                {
                    _linqQuery = "(from item in store.ItemsAsPropertyBag() select item).Take(5).ToList();";
                }
                return _linqQuery;
            }
            set
            {
                _linqQuery = value;
            }
        }

        public string StoreName { get; set; }

        public LinqResult Result { get; set; }

        public string ErrorMessage { get; set; }

    }
}
