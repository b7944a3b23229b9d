<%@ WebService Language="C#" CodeBehind="PackageDispatcher.asmx.cs" Class="Gardatra.Web.PDWS.PackageDispatcher" %>
