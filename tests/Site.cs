// Test helper: the started example page, its form fields, parameter files and the demo database.
using System.Net;
using System.Text.RegularExpressions;
using MySqlConnector;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BellaRen.Tests
{
    /// <summary>
    /// Static helpers shared by every test class. They keep one HttpClient and scrape each rendered
    /// page's form with regular expressions, so that a postback carries what a browser would send.
    /// The assembly attribute turns off parallel runs, so parameter files and rows written by one
    /// test are not raced by another.
    /// </summary>
    public static class Site
    {
        /// <summary>
        /// The port comes from BELLAREN_PORT and falls back to 8080 when the variable is unset;
        /// every request goes to Default.aspx on the loopback address.
        /// </summary>
        public static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("BELLAREN_PORT") ?? "8080") + "/Default.aspx";
        /// <summary>
        /// Redirects are not followed, so a test that posts gets the raw 302 and can check
        /// HttpStatusCode.Found and the Location header itself.
        /// </summary>
        private static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public static string Root
        {
            get
            {
                // Climbs from the test binary's folder until one holds BellaRen.csproj, then
                // points at .run/site below it. If no ancestor has the file, Path.GetDirectoryName
                // reaches null and Path.Combine throws.
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "BellaRen.csproj"))) dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, ".run", "site");
            }
        }

        public static string Get(string query)
        {
            // Blocks on the task; GetStringAsync throws on a non-success status, so an error page
            // or a 302 fails the calling test here.
            return http.GetStringAsync(Url + query).Result;
        }

        // posts the page's form back with its fields, the changed values and the clicked button
        public static HttpResponseMessage Post(string query, string page, string button, Dictionary<string, string> changes = null, params string[] removed)
        {
            // The start is every field the page rendered, hidden view state included, so the
            // server accepts the postback as coming from that page.
            var fields = Fields(page);
            // Keys are name endings resolved by Name, e.g. EvteVikTextbox1 becomes
            // DemoForm$EvteVikTextbox1. A null map counts as no changes.
            foreach (var change in changes ?? new Dictionary<string, string>()) fields[Name(page, change.Key)] = change.Value;
            foreach (string r in removed) fields.Remove(Name(page, r));
            // Fields leaves out all submit inputs, so exactly one button name is posted. Its value
            // x is any text; ASP.NET raises the click of the button whose name is present.
            fields[Name(page, button)] = "x";
            return http.PostAsync(Url + query, new FormUrlEncodedContent(fields)).Result;
        }

        // an async postback from a control in an update panel, as ASP.NET AJAX sends it; answers the delta
        public static string Delta(string query, string page, string control, Dictionary<string, string> changes)
        {
            var fields = Fields(page);
            foreach (var change in changes) fields[Name(page, change.Key)] = change.Value;
            // The first update panel's ID, read from the page's _updateControls script without its
            // leading t, is joined by | to the trigger's full name. That pair tells the
            // ScriptManager which panel the async postback targets.
            fields["ScriptManager1"] = Regex.Match(page, "_updateControls\\(\\['t([^']*)'").Groups[1].Value + "|" + Name(page, control);
            fields["__EVENTTARGET"] = Name(page, control);
            // This flag and the X-MicrosoftAjax header below make the server answer with the
            // pipe-delimited delta instead of a whole page.
            fields["__ASYNCPOST"] = "true";
            var request = new HttpRequestMessage(HttpMethod.Post, Url + query) { Content = new FormUrlEncodedContent(fields) };
            request.Headers.Add("X-MicrosoftAjax", "Delta=true");
            // Unlike Get, the status is not checked; the body is returned whatever it is.
            return Text(http.SendAsync(request).Result);
        }

        // the page as a visitor with no rights on the site (the sign-in stand-in's header), posted back with the button if one is given
        public static string Visitor(string query, string button = null)
        {
            var get = new HttpRequestMessage(HttpMethod.Get, Url + query);
            // The header is set on the POST as well, because each request is judged on its own.
            get.Headers.Add("X-Demo-Visitor", "1");
            string page = Text(http.SendAsync(get).Result);
            // Without a button, the visitor's GET page is the result.
            if (button == null) return page;
            var fields = Fields(page);
            fields[Name(page, button)] = "x";
            var post = new HttpRequestMessage(HttpMethod.Post, Url + query) { Content = new FormUrlEncodedContent(fields) };
            post.Headers.Add("X-Demo-Visitor", "1");
            return Text(http.SendAsync(post).Result);
        }

        public static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        // the full name of the form field whose name ends with the given part
        public static string Name(string page, string end)
        {
            // The pattern matches the first name attribute that ends with the escaped part, with
            // any prefix. With no match the part itself comes back, so fields the page never
            // rendered, such as ScriptManager1, are posted under that name.
            Match m = Regex.Match(page, "name=\"([^\"]*" + Regex.Escape(end) + ")\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : end;
        }

        public static Dictionary<string, string> Fields(string page)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(page, "<input [^>]*>"))
            {
                string tag = m.Value, name = Attr(tag, "name"), type = Attr(tag, "type");
                // Nameless inputs and submits are skipped. A checkbox counts only when its tag
                // contains checked, because a browser posts only ticked boxes.
                if (name == null || type == "submit" || (type == "checkbox" && !tag.Contains("checked"))) continue;
                // A ticked box without a value posts on, the browser default; any other input
                // posts its value, or an empty string.
                fields[name] = type == "checkbox" ? Attr(tag, "value") ?? "on" : Attr(tag, "value") ?? "";
            }
            // One newline right after the opening tag is dropped, since HTML does not count it as
            // content. Content containing < does not match and is left out.
            foreach (Match m in Regex.Matches(page, "<textarea [^>]*name=\"([^\"]*)\"[^>]*>\\r?\\n?([^<]*)</textarea>"))
                fields[WebUtility.HtmlDecode(m.Groups[1].Value)] = WebUtility.HtmlDecode(m.Groups[2].Value);
            // Only selects whose first attribute is name are found; Singleline lets the options
            // span lines.
            foreach (Match m in Regex.Matches(page, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                Match o = Regex.Match(m.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                // With no selected option the first one is posted, as a browser does; a select
                // with no options posts an empty string.
                if (!o.Success) o = Regex.Match(m.Groups[2].Value, "<option value=\"([^\"]*)\"");
                fields[WebUtility.HtmlDecode(m.Groups[1].Value)] = o.Success ? WebUtility.HtmlDecode(o.Groups[1].Value) : "";
            }
            return fields;
        }

        private static string Attr(string tag, string name)
        {
            // The leading space keeps " name=" from matching inside another attribute such as
            // data-name. A missing attribute gives null, which Fields uses to skip inputs.
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        // a parameter file (?template=KEY) where the web part looks for it under Mono
        public static void Template(string key, string text)
        {
            // WriteAllText overwrites any earlier file with the same key, so the last test to
            // write a key decides its content.
            File.WriteAllText(Path.Combine(Root, "\\Features\\BellaRen\\" + key), text);
        }

        public static object Db(string sql)
        {
            // A new connection is opened through the local MariaDB socket on each call and
            // disposed when the call returns.
            using (var c = new MySqlConnection("Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=bellaren;Password=demopass;Database=bellaren"))
            {
                c.Open();
                // ExecuteScalar gives the first column of the first row of the first result set
                // that has one. For an INSERT followed by a SELECT that is the SELECT's value; it
                // is null when no row matches.
                return new MySqlCommand(sql, c).ExecuteScalar();
            }
        }
    }
}
