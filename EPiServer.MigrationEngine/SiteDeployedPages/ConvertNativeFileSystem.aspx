<%@ Page Language="C#" AutoEventWireup="true" Src="ConvertNativeFileSystem.aspx.cs" Inherits="EPiServer.Migration.ConvertNativeFileSystem" %>
