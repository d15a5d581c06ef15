<%@ Application Language="C#" %>
<script runat="server">
    // Sign-in stand-in: every request is the one demo user, in SharePoint's claims form.
    protected void Application_AuthenticateRequest(object sender, EventArgs e)
    {
        Context.User = new System.Security.Principal.GenericPrincipal(
            new System.Security.Principal.GenericIdentity("i:0#.w|contoso\\demo", "Claims"), new string[0]);
    }
</script>
