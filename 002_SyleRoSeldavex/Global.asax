<%@ Application Codebehind="src/Global.asax.cs" Inherits="SyleRo.Seldavex.Global" Language="C#" %>
