<%@ Page Language="C#" EnableEventValidation="false" %>
<%@ Register TagPrefix="ae" Namespace="BellaRen" Assembly="BellaRen" %>
<%@ Register TagPrefix="demo" Namespace="Example" %>
<%-- The example page: the EvteVik web part with its properties set as SharePoint's personalization would set them.
     The part draws only its message on a postback, so after a cascading dropdown's async postback the form's fields are not
     registered for event validation: the host page turns it off. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>BellaRen example</title></head>
<body>
<form id="form1" runat="server">
  <asp:ScriptManager ID="ScriptManager1" runat="server" />
  <demo:DemoZone ID="Zone1" runat="server">
    <ae:EvteVik ID="DemoForm" runat="server" Title="Demo record"
      StrConnection="Data Source=127.0.0.1,14330;Initial Catalog=bellaren;User ID=bellaren;Password={pwd}"
      InnerPassword="demopass"
      DBTable="Demo" IDColumn="ID"
      FormColumns="ID,[[Main]]*Title|Title:a short name for the record,Notes/M40-3,*Quantity,Price,Active|Active?,DueDate,StartTime,-Category,Tags,Email/email,[[Place]]Country,City,!CreatedBy={userid}"
      LookupColumns="Category=SELECT Name, ID FROM Categories;%Tags=red:red|green:green|blue:blue;Country=SELECT Name, Name FROM Countries/child=City;City=SELECT Name, Name FROM Cities WHERE Country='{v}'/parent=Country"
      HeaderText="Record {ID}: {Title}" AllowDelete="true"
      Options="footer=Demo form footer" />
  </demo:DemoZone>
</form>
</body>
</html>
