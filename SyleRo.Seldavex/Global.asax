<%@ Application Codebehind="Global.asax.cs" Inherits="SyleRo.Seldavex.Global" Language="C#" %>
