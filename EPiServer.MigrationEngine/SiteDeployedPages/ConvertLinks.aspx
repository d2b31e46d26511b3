<%@ Page Language="C#" AutoEventWireup="true" Src="ConvertLinks.aspx.cs" Inherits="EPiServer.Migration.ConvertLinks" %>
