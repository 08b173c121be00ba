/*
 * Holds the outcome of one dynamic query: the raw result, the store's column mappings, the
 * queryable, the LINQ text, the SQL text in two forms and two timings. All values are set once in
 * the constructor, and Rows turns the raw result into property bags on first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Data.Dynamic;

namespace EPiServer.CodeSamples.DdsSearch
{
    public class LinqResult
    {
        /// <summary>
        /// Data read from store
        /// </summary>
        public object Data { get; private set; }
        
        private List<PropertyBag> _rows;

        /// <summary>
        /// Data read from store
        /// </summary>
        public IEnumerable<PropertyBag> Rows 
        {            
            get
            {
                // Rows are built on the first read and the same list is returned afterwards.
                if (_rows == null)
                {
                    _rows = new List<PropertyBag>();
                    // A result that is not enumerable, such as the integer from a Count query,
                    // becomes a single row.
                    if (!(Data is System.Collections.IEnumerable))
                    {
                        _rows.Add(Data.ToPropertyBag());
                        return _rows;
                    }
                    
                    // Each element of a list, array, dictionary or lookup result becomes its own
                    // row.
                    foreach (var row in (System.Collections.IEnumerable)Data)
                    {
                        _rows.Add(row.ToPropertyBag());    
                    }
                }                
                return _rows;
            }
        }

        /// <summary>
        /// Columns in store
        /// </summary>
        public IEnumerable<PropertyMap> Columns { get; private set; }

        /// <summary>
        /// Queryable that holds reference to compiled object and store
        /// </summary>
        public IQueryable Query { get; private set; }

        /// <summary>
        /// LINQ query
        /// </summary>
        public string LinqQuery { get; private set; }

        public string SqlQuery { get; private set; }

        /// <summary>
        /// Same SQL as SqlQuery, with parameter placeholders replaced by their values as text.
        /// </summary>
        public string UnparameterizedSqlQuery { get; private set; }

        /// <summary>
        /// The caller times building the queryable and running the execute step separately.
        /// </summary>
        public TimeSpan ElapsedQueryBuilder { get; private set; }
        public TimeSpan ElapsedTotal { get; private set; }
       
        public LinqResult(IEnumerable<PropertyMap> columns, object result, 
            IQueryable query, string linqQuery, string sqlQuery, string unparameterizedSqlQuery,
            TimeSpan elapsedQueryBuilder, TimeSpan elapsedTotal)
        {
            Columns = columns;
            Data = result;
            Query = query;
            LinqQuery = linqQuery;
            SqlQuery = sqlQuery;
            UnparameterizedSqlQuery = unparameterizedSqlQuery;
            ElapsedQueryBuilder = elapsedQueryBuilder;
            ElapsedTotal = elapsedTotal;
        }
    }
}
