<%@ Control Language="C#" Inherits="System.Web.Mvc.ViewUserControl<EPiServer.CodeSamples.DdsSearch.Gadget.Models.LinqSearch>" %>
<div class="ddsLinqSearch">
    <% using (Html.BeginForm("Search", "LinqSearch")) { %>
        <%: Html.TextBox("LinqQuery", Model.LinqQuery) %>
        <%: Html.DropDownList("Stores") %>
        <input type="submit" value="Search" />
    <% } %>
    <% if (Model.ErrorMessage != null) { %>
        <p class="error"><%: Model.ErrorMessage %></p>
    <% } %>
    <% if (Model.Result != null) { %>
        <p>SQL: <%: Model.Result.SqlQuery %><br />
            Unparameterized SQL: <%: Model.Result.UnparameterizedSqlQuery %><br />
            Query built in <%: Model.Result.ElapsedQueryBuilder %>, total <%: Model.Result.ElapsedTotal %></p>
        <% if (!(Model.Result.Data is System.Collections.IEnumerable)) { %>
            <p>Result: <%: Model.Result.Data %></p>
        <% } else { %>
            <table>
                <tr><% foreach (var column in Model.Result.Columns) { %><th><%: column.PropertyName %></th><% } %></tr>
                <% foreach (var row in Model.Result.Rows) { %>
                    <tr><% foreach (var column in Model.Result.Columns) { object value; row.TryGetValue(column.PropertyName, out value); %><td><%: value %></td><% } %></tr>
                <% } %>
            </table>
        <% } %>
    <% } %>
</div>
