<%-- Stand-in for the dashboard host: its application, started from Global.cs. --%>
<%@ Application Language="C#" Inherits="Site.Global" %>
