<%@ Application Codebehind="Global.asax.cs" Inherits="CALLAREL.Web.MvcApplication" Language="C#" %>
