<%@ WebHandler Language="C#" Class="WebExample.OrdersHandler" %>
