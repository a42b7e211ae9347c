<%@ Application Inherits="SiteApplication" Language="C#" %>
