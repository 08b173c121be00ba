using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Reflection;
using EPiServer.Data.Dynamic;
using Microsoft.CSharp;

//The SQL within this class must only be used within the SELECT clause and will be executed in master mode!!!
//It's VERY important that the user does NOT have any opportunity to run dynamically crafted SQL through this class!!!
//It must only be accessible by trusted administrators!!!

namespace EPiServer.CodeSamples.DdsSearch
{
    /// <summary>
    /// Compiles a one-statement LINQ query into an in-memory class named DynamicLinqExecutor and
    /// runs it against a DDS store. The query must start from "store." and end in an executor call
    /// followed by a single ';'.
    /// </summary>
    public class DynamicLinq
    {
        // cache for already found types
        public static ConcurrentDictionary<string, Type> _typeCache = new ConcurrentDictionary<string, Type>();

        public LinqResult ExecuteQuery(string storeName, string linq)
        {
            // This check runs first because the string slicing below relies on it:
            // GetIQueryableString drops the last character, assuming it is the only ';'.
            ValidateOneLineCode(linq);

            var providerOptions = new Dictionary<string, string> { { "CompilerVersion", "v3.5" } };

            using (var provider = new CSharpCodeProvider(providerOptions))
            {
                // HandleStmt gives us linqquery, queryable & executor. 
                // TypeName is to recompile the linq query to a strongly typed object
                string executor;
                var linqQuery = GetLinqQuery(linq);
                var queryable = GetIQueryableString(linqQuery, out executor);
                var typeName = GetDdsLinqTypeName(linqQuery);

                // If no linqprovider specified, and storename ends with the provider type name, use it as the store name instead 
                // to make it easier to create readable queries
                if (typeName == null || storeName.EndsWith(typeName))
                {
                    // This also runs when storeName ends with the parsed type name. For example,
                    // store "Acme.Person" with store.Items<Person>() becomes "Acme.Person", a full
                    // name that AddType can resolve.
                    typeName = storeName;
                }

                AddType(typeName);
                AddType("EPiServer.Data.Dynamic.DynamicDataStore");

                // Only a Count( executor gives the generated Execute an Int32 return type; every
                // other executor returns object.
                return ExecuteQuery(provider, storeName, typeName, linqQuery, queryable, executor.StartsWith("Count(")?"Int32":"object");
            }
        }

        private static string GetLinqQuery(string linq)
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append("var linqQuery = ");
            stringBuilder.Append(linq);
            return stringBuilder.ToString();
        }

        static void AddType(string typeName)
        {
            // Types that were not found are never cached, so an unknown name rescans every loaded
            // assembly on each call.
            if (_typeCache.ContainsKey(typeName))
            {
                return;
            }

            // Assembly.GetType matches full names only, so a bare name resolves only if a type
            // with exactly that full name exists.
            var assembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetType(typeName) != null).FirstOrDefault();
            if (assembly != null)
            {
                // TryAdd keeps whichever entry another thread may have added first for the same
                // name.
                _typeCache.TryAdd(typeName, assembly.GetType(typeName));
            }
        }

        // Using an anonymous object as linq provider gives us the linq query as <linqquery anonymoust object>, so
        // we need to compile it to strongly typed object to know the DDS mapping. In order to do this we need to find what type to compile it to.
        // This is a bit dependant on the inner workings of the DDS code for LINQ retrival from stores.
        private static string GetDdsLinqTypeName(string linqQuery)
        {
            if (linqQuery.Contains("store.ItemsAsPropertyBag()"))
            {
                // special case for propertybag
                return "EPiServer.Data.Dynamic.PropertyBag";
            }
            if (linqQuery.Contains("store.Items<"))
            {
                // type specified in queryt
                var start = "store.Items<";
                // For "var linqQuery = store.Items<Person>().Count();" startPos lands just after
                // '<' and endpos is the distance to the first '>', giving "Person".
                var startPos = linqQuery.IndexOf(start) + start.Length;
                var endpos = linqQuery.Substring(startPos).IndexOf(">");
                return linqQuery.Substring(startPos, endpos);
            }
            if (linqQuery.Contains("store.Items()"))
            {
                //no typeName provided, so we will use the default store type
                return null;
            }
            // Thrown when none of ItemsAsPropertyBag(), Items<T> or Items() appears in the query.
            throw new ArgumentException("No linqprovider supplied");
        }

        private static LinqResult ExecuteQuery(CSharpCodeProvider provider, string storeName,
                                               string storeTypeName, string linq, string queryable, string resultType)
        {
            Type storeType;
            // The cache is the only source of the type, so AddType must have registered this name.
            _typeCache.TryGetValue(storeTypeName, out storeType);
            if (storeType == null)
            {
                throw new ArgumentException("Type could not be found");
            }

            // References come from the whole cache, so every type ever resolved adds its assembly,
            // not only this store's.
            var parameters = GetCompilerParameters();
            var compiledClass = GetDynamicClass(queryable, resultType, linq, storeType);
            // A failed compile does not throw here. It surfaces when CompiledAssembly is read
            // inside the try below.
            var results = provider.CompileAssemblyFromSource(parameters, compiledClass);

            // A missing store throws outside the try, so that ArgumentException is not rewrapped.
            var store = GetStore(storeName, storeType);
            if (store == null)
            {
                throw new ArgumentException("Store could not be found: " + (string.IsNullOrEmpty(storeName) ? storeType.Name : storeName));
            }

            try
            {
                var stopwatch = new Stopwatch();
                if (results.CompiledAssembly == null)
                {
                    // under Mono a failed compile leaves no assembly, where .NET Framework throws FileNotFoundException
                    throw new System.IO.FileNotFoundException();
                }
                var executorType = results.CompiledAssembly.GetType("DynamicLinqExecutor");
                // The generated class has only the implicit parameterless constructor.
                var dynamicLinqExecutor = executorType.GetConstructor(Type.EmptyTypes).Invoke(null);

                // Get IQueryable with provider data 
                stopwatch.Start();
                // GetQuery only builds the expression without the executor. Exceptions from
                // generated code arrive wrapped in TargetInvocationException.
                var queryableResult = (IQueryable)executorType.GetMethod("GetQuery").Invoke(dynamicLinqExecutor, new object[] { store });
                stopwatch.Stop();
                var elapsedQueryBuilder = stopwatch.Elapsed;
                // After the reset, ElapsedTotal receives only the Execute time, not the sum of
                // both steps.
                stopwatch.Reset();                
                
                // Execute query
                stopwatch.Start();
                // Execute runs the full statement including the executor, so this is where the
                // store is read.
                var queryResult = executorType.GetMethod("Execute").Invoke(dynamicLinqExecutor, new object[] { store });
                stopwatch.Stop();
                
                return new LinqResult(store.StoreDefinition.AllMappings, queryResult, queryableResult, linq,
                    GetSqlString(queryableResult), GetSqlUnparameterizedString(queryableResult),
                    elapsedQueryBuilder, stopwatch.Elapsed);
            }
            catch (TargetInvocationException exception)
            {
                throw GetExecuteException(exception, linq);
            }
            catch (System.IO.FileNotFoundException exception)
            {
                throw GetExecuteException(exception, linq);
            }
        }

        private static Exception GetExecuteException(Exception exception, string linq)
        {
            // A TargetInvocationException from generated code carries the real error. A compile
            // FileNotFoundException normally has none, so the LINQ text is reported instead.
            if (exception.InnerException != null)
            {
                // the gadgets show ArgumentException and SqlException; any other failure of the query is shown as one
                return exception.InnerException is ArgumentException || exception.InnerException is System.Data.SqlClient.SqlException ? exception.InnerException
                    : new ArgumentException(string.Format("Incorrect LINQ query: {0}", exception.InnerException.Message), exception.InnerException);
            }
            return new ArgumentException(string.Format("Incorrect LINQ query: {0}", linq));
        }

        // Gets the class of which we will call the method GetQuery from
        private static string GetDynamicClass(string queryable, string resultType, string linq, Type storeType)
        {
            // The query text is pasted verbatim. GetQuery gets the statement without its executor
            // and Execute gets the full one. The store type's namespace is imported so the query
            // can name the type unqualified.
            return
                @"using System;
                    using System.Linq;
                    using System.Linq.Expressions;
                    using " + storeType.Namespace + @";

                public class DynamicLinqExecutor
                {
                    public IQueryable GetQuery(EPiServer.Data.Dynamic.DynamicDataStore store)
                    {
                        " + queryable + @"
                        return (IQueryable)linqQuery;
                    }

                    public " + resultType + @" Execute(EPiServer.Data.Dynamic.DynamicDataStore store)
                    {
                        " + linq + @"
                        return (" + resultType + @")linqQuery;
                    }
                }";
        }

        static CompilerParameters GetCompilerParameters()
        {
            var parameters = new CompilerParameters
            {
                GenerateExecutable = false,
                GenerateInMemory = true
            };

            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            parameters.ReferencedAssemblies.Add("System.Data.dll");
            foreach (var type in _typeCache.Values)
            {
                parameters.ReferencedAssemblies.Add(type.Assembly.Location);
            }
            return parameters;
        }

        // Create an IQueriable string from the linq query. Also extracts the "executor" used that holds result type 
        private static string GetIQueryableString(string linqQuery, out string executor)
        {
            // Example: "var linqQuery = store.Items<Person>().Where(p => p.Age > 3).Count();"
            // gives executor "Count()" and returns "var linqQuery = store.Items<Person>().Where(p
            // => p.Age > 3);". Splitting on '.' also cuts inside lambdas, but only lengths are
            // used, so the text is rebuilt exactly.
            linqQuery = linqQuery.Remove(linqQuery.Length - 1);     //remove last ";"
            var split = linqQuery.Split('.');

            var lastIndex = -1;
            executor = string.Empty;

            // search for executor at the end of the query, since count and other executors can exist as sub queries earlier in the query
            // a good exmaple are the EPiServer.Data.Dynamic.Extensions.CountPerValue extension methods
            for (var i = split.Length - 1; i >= 0; i--)
            {
                // Only these names count as executors. A query ending in First() or Single()
                // reaches the exception below.
                if (!split[i].StartsWith("Count(") && !split[i].StartsWith("ToArray(") && !split[i].StartsWith("ToDictionary(") && !split[i].StartsWith("ToList(") && !split[i].StartsWith("ToLookup"))
                {                
                    continue;    
                }
                lastIndex = i;
                executor = split[i];
                break;
            }

            if (lastIndex == -1)
            {
                throw new ArgumentException("No execution method was found in the LINQ query.");
            }

            var cutOffPos = linqQuery.Length;
            // Each piece from the executor onward is removed together with its leading dot.
            // "Count()" is 7 characters, so 8 are cut.
            for (var i = lastIndex; i < split.Length; i++)
            {
                cutOffPos -= split[i].Length;
                cutOffPos--;    // the dot before each piece
            }

            return linqQuery.Substring(0, cutOffPos) + ";";
        }

        private static void ValidateOneLineCode(string linqQuery)
        {
            // "a;" splits into ["a", ""], so exactly one ';' with nothing after it passes. A ';'
            // inside a string literal or trailing whitespace fails.
            var pieces = linqQuery.Split(';');
            if (pieces.Length != 2 || pieces[1].Length != 0)
            {
                throw new ArgumentException("Thre must be exactly one ';' in the query, and it must be at the end");
            }
        }

        // try to get a store matching the current request and the type supplied by the user
        private static DynamicDataStore GetStore(string storeName, Type storeType)
        {
            if (!string.IsNullOrEmpty(storeName))
            {
                // When a name is given, only the name is used; the lookup by type happens only for
                // an empty name.
                return DynamicDataStoreFactory.Instance.GetStore(storeName);
            }
            return DynamicDataStoreFactory.Instance.GetStore(storeType) ?? DynamicDataStoreFactory.Instance.GetStore(storeName);
        }
        
        /// <summary>
        /// Retrieves the string representation of the SQL that will be executed in SELECT mode
        /// </summary>
        /// <param name="query">Query from which the SQL should be retrieved</param>
        /// <returns>SQL statement as a string</returns>
        private static string GetSqlString(IQueryable query)
        {
            // This reads a non-public member of the DDS queryable through reflection.
            var getSql = query.GetType().GetMethod("GenerateSqlStatement", BindingFlags.Instance | BindingFlags.NonPublic);
            return getSql.Invoke(query, null).ToString();
        }
                
        /// <summary>
        /// Retrieves the string representation of the parameterized SQL where placeholders have been replaced with the actual values
        /// </summary>
        /// <param name="query">Query from which the SQL should be retrieved</param>
        /// <returns>SQL statement as a string</returns>
        private static string GetSqlUnparameterizedString(IQueryable query)
        {
            var sql = GetSqlString(query);

            var dbParameterCollection = (Dictionary<string, object>)query.GetType().GetProperty("DbParameterCollection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(query, null);
            foreach (var pair in dbParameterCollection)
            {
                // Both the "@key" and "_pkey" forms are replaced with the value's ToString()
                // without quoting, so the result is for display.
                var parameterName = string.Format("@{0}", pair.Key);
                var linqParameterName = string.Format("_p{0}", pair.Key);
                sql = sql.Replace(parameterName, pair.Value.ToString());
                sql = sql.Replace(linqParameterName, pair.Value.ToString());
            }
            return sql;
        }
    }
}
