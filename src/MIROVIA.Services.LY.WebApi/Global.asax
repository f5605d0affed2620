<%@ Application Inherits="MIROVIA.Services.LY.WebApi.Global" Language="C#" %>
