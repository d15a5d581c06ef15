<%@ Application Language="C#" %>
<script runat="server">
    // Sign-in stand-in: every request is the one demo user, in SharePoint's claims form, a site owner (role Owners);
    // a request with the header X-Demo-Visitor is a visitor with no rights.
    protected void Application_AuthenticateRequest(object sender, EventArgs e)
    {
        bool visitor = Request.Headers["X-Demo-Visitor"] != null;
        Context.User = new System.Security.Principal.GenericPrincipal(
            new System.Security.Principal.GenericIdentity(visitor ? "i:0#.w|contoso\\visitor" : "i:0#.w|contoso\\demo", "Claims"), visitor ? new string[0] : new string[] { "Owners" });
    }
</script>
