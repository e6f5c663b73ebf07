<%@ WebService Language="C#" CodeBehind="Service1.asmx.cs" Class="_3uWebServices.Service1" %>
