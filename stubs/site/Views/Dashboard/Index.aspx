<%-- Stand-in for the dashboard host's page: a box for each gadget, its resources linked, its Index in it and its init called. --%>
<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage<System.Collections.Generic.List<System.Type>>" %>
<%@ Import Namespace="EPiServer.Shell.Gadgets" %>
<!DOCTYPE html>
<html>
<head>
    <title>Dashboard</title>
    <% foreach (var type in Model) { %>
        <link rel="stylesheet" href="/<%: ((EPiServer.Shell.Web.CssResourceAttribute)Attribute.GetCustomAttribute(type, typeof(EPiServer.Shell.Web.CssResourceAttribute))).Path %>" />
        <script src="/<%: ((EPiServer.Shell.Web.ScriptResourceAttribute)Attribute.GetCustomAttribute(type, typeof(EPiServer.Shell.Web.ScriptResourceAttribute))).Path %>"></script>
    <% } %>
</head>
<body>
    <% foreach (var type in Model) { var gadget = (GadgetAttribute)Attribute.GetCustomAttribute(type, typeof(GadgetAttribute)); %>
        <h2><%: gadget.Title %></h2>
        <div id="<%: gadget.Name %>"><% Html.RenderAction("Index", type.Name.Replace("Controller", "")); %></div>
        <script><%= gadget.ClientScriptInitMethod %>(document.getElementById("<%: gadget.Name %>"));</script>
    <% } %>
</body>
</html>
