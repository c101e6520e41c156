<%@ Page AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Pages.Graphs" %>
