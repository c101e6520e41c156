<%@ Application Inherits="PellaLor.Enterprise.Administration.Global" %>
