// Stand-in for the host's LINQ provider of a dynamic data store: the query runs in memory over the store's items,
// and GenerateSqlStatement() writes the SQL that a store in a database would run, its values as parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace EPiServer.Data.Dynamic
{
    internal class StoreQuery<T> : IOrderedQueryable<T>, IQueryProvider
    {
        static readonly Dictionary<ExpressionType, string> Operators = new Dictionary<ExpressionType, string>
        {
            { ExpressionType.AndAlso, "AND" }, { ExpressionType.OrElse, "OR" }, { ExpressionType.Equal, "=" }, { ExpressionType.NotEqual, "<>" },
            { ExpressionType.LessThan, "<" }, { ExpressionType.LessThanOrEqual, "<=" }, { ExpressionType.GreaterThan, ">" }, { ExpressionType.GreaterThanOrEqual, ">=" }
        };

        static readonly IQueryProvider InMemory = Enumerable.Empty<T>().AsQueryable().Provider;
        readonly string _storeName;

        internal StoreQuery(string storeName, Expression expression)
        {
            _storeName = storeName;
            Expression = expression;
        }

        public Expression Expression { get; private set; }
        public Type ElementType { get { return typeof(T); } }
        public IQueryProvider Provider { get { return this; } }
        Dictionary<string, object> DbParameterCollection { get; set; }

        public IEnumerator<T> GetEnumerator() { return InMemory.CreateQuery<T>(Expression).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) { return new StoreQuery<TElement>(_storeName, expression); }
        public IQueryable CreateQuery(Expression expression) { return InMemory.CreateQuery(expression); }
        public TResult Execute<TResult>(Expression expression) { return InMemory.Execute<TResult>(expression); }
        public object Execute(Expression expression) { return InMemory.Execute(expression); }

        string GenerateSqlStatement()
        {
            DbParameterCollection = new Dictionary<string, object>();
            string top = "", columns = "*", where = "", orderBy = "", untranslated = "";
            var calls = new Stack<MethodCallExpression>();
            for (var call = Expression as MethodCallExpression; call != null; call = call.Arguments[0] as MethodCallExpression)
            {
                calls.Push(call);
            }
            foreach (var call in calls)
            {
                var name = call.Method.Name;
                var body = call.Arguments.Count > 1 && call.Arguments[1].NodeType == ExpressionType.Quote
                    ? ((LambdaExpression)((UnaryExpression)call.Arguments[1]).Operand).Body : null;
                if (name == "Take")
                    top = "TOP " + Evaluate(call.Arguments[1]) + " ";
                else if (name == "Where")
                    where += (where.Length == 0 ? " WHERE " : " AND ") + Sql(body);
                else if (name == "Select")
                    columns = body is ParameterExpression ? "*" : body is NewExpression ? string.Join(", ", ((NewExpression)body).Arguments.Select(Sql)) : Sql(body);
                else if (name.StartsWith("OrderBy") || name.StartsWith("ThenBy"))
                    orderBy += (orderBy.Length == 0 ? " ORDER BY " : ", ") + Sql(body) + (name.EndsWith("Descending") ? " DESC" : "");
                else
                    untranslated += " " + name + "(" + string.Join(", ", call.Arguments.Skip(1)) + ")";
            }
            return "SELECT " + top + columns + " FROM [" + _storeName + "]" + where + orderBy + untranslated;
        }

        string Sql(Expression expression)
        {
            string op;
            var binary = expression as BinaryExpression;
            if (binary != null && Operators.TryGetValue(expression.NodeType, out op))
            {
                return "(" + Sql(binary.Left) + " " + op + " " + Sql(binary.Right) + ")";
            }
            if (expression.NodeType == ExpressionType.Convert)
            {
                return Sql(((UnaryExpression)expression).Operand);
            }
            var member = expression as MemberExpression;
            if (member != null && member.Expression is ParameterExpression)
            {
                return "[" + member.Member.Name + "]";
            }
            var call = expression as MethodCallExpression;
            if (call != null && call.Method.Name == "get_Item" && call.Object is ParameterExpression)
            {
                return "[" + Evaluate(call.Arguments[0]) + "]";    // item["Name"] of a property bag
            }
            if (expression is ConstantExpression || member != null && (member.Expression == null || member.Expression is ConstantExpression))
            {
                var name = "p" + DbParameterCollection.Count;
                DbParameterCollection.Add(name, Evaluate(expression));
                return "@" + name;
            }
            return expression.ToString();
        }

        static object Evaluate(Expression expression)
        {
            return Expression.Lambda(expression).Compile().DynamicInvoke();
        }
    }
}
