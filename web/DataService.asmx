<%@ WebService Language="C#" Class="GlobalService.DataService" %>
