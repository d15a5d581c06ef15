// The web part's jobs, each run on the started example as a user would: GET the page, POST the form back, read MariaDB.
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace BellaRen.Tests
{
    /// <summary>
    /// Each test runs the example as a user would: it GETs a page, posts the form back and then
    /// reads the MariaDB table. Tests that write make their own row with NewRow, so they don't
    /// disturb record 1, which the read tests expect to hold First record.
    /// </summary>
    public class WebPartTests
    {
        /// <summary>
        /// The string has no password; Form appends Password={pwd} and a password line, and
        /// WrongPasswordShowsLoginError shows the file's line supplying that value. The port comes
        /// from BELLAREN_SQL_PORT, defaulting to 14330.
        /// </summary>
        private static readonly string Sql = "Data Source=127.0.0.1," + (Environment.GetEnvironmentVariable("BELLAREN_SQL_PORT") ?? "14330") + ";Initial Catalog=bellaren;User ID=bellaren";

        // a parameter file for the demo table, with the given lines added
        private static string Form(string key, string extra = "")
        {
            // The order of formfields sets the control names the tests post to. Counting ID as 0,
            // Title is EvteVikTextbox1, Quantity EvteVikTextbox3, Price EvteVikTextbox4, Active
            // EvteVikCheckbox5, DueDate EvteVikDatePicker6, Email EvteVikTextbox7, Category
            // EvteVikCombo8 and Tags EvteVikCombo9. Category's default=3 is what
            // AddsRecordWithPresets sees preselected.
            Site.Template(key, "connectionstring=" + Sql + ";Password={pwd}\npassword=demopass\ndatabasetable=Demo\nidcolumn=ID\n" +
                "formfields=ID,*Title,Notes,*Quantity,Price,Active,DueDate,Email/email,Category,Tags,!CreatedBy={userid}\n" +
                "lookupcolumns=Category=SELECT Name, ID FROM Categories/default=3;%Tags=SELECT Name, Value, Preset, Color, Enabled FROM Tags\n" + extra);
            // Callers append &ID=... or &addNew=1 to this query.
            return "?template=" + key;
        }

        private static long NewRow(string title)
        {
            // Both statements go in one command because LAST_INSERT_ID reports the id made on the
            // same connection, and Db opens a new connection on each call. Each row starts with
            // Quantity 1, Price 2.00 and Category 1.
            return Convert.ToInt64(Site.Db("INSERT INTO Demo (Title, Quantity, Price, Category) VALUES ('" + title + "', 1, 2.00, 1); SELECT LAST_INSERT_ID()"));
        }

        private static HttpResponseMessage Save(string query, Dictionary<string, string> changes, string button = "AESQLUpdateButton")
        {
            // The page is fetched first, so the post carries the current view state. The default
            // button is the save button; the delete tests pass AESQLDeleteButton.
            return Site.Post(query, Site.Get(query), button, changes);
        }

        [Fact]
        public void DisabledDrawsNothing()
        {
            // AEdisabled=1 leaves the zone's outer div empty, and the part's empty CssClass gives
            // class="".
            Assert.Matches("<div id=\"DemoForm\" class=\"\"></div>", Site.Get("?ID=1&AEdisabled=1"));
        }

        [Fact]
        public void ToolPaneShowsEditorPart()
        {
            // ToolPaneView=2 makes DemoZone render the part's editor parts after the part.
            string page = Site.Get("?ToolPaneView=2");
            Assert.Contains("XY SQL Edit Web Part", page);
            Assert.Contains("Version 1.2.11", page);
        }

        [Fact]
        public void TraceListsStepsAndHidesPassword()
        {
            string page = Site.Get("?ID=1&AEtrace=1");
            Assert.Contains("TRACE", page);
            Assert.Contains("<li>Version=1.2.11", page);
            Assert.Contains("Password=***", page);
            Assert.DoesNotContain("demopass", page);
            // The parameter file's own password line is masked in the trace, not only the
            // connection string's value.
            Assert.Contains("<br>-password=***", Site.Get("?template=demo&ID=1&AEtrace=1"));
            // A visitor without rights gets no trace even with AEtrace=1.
            Assert.DoesNotContain("TRACE", Site.Visitor("?ID=1&AEtrace=1"));
        }

        [Fact]
        public void MissingTableOrConnectionIsReported()
        {
            // databasetable is present but empty, so the table check fails rather than the file
            // lookup.
            Site.Template("t-notable", "connectionstring=" + Sql + "\ndatabasetable=\n");
            Assert.Contains("No Database Table specified!", Site.Get("?template=t-notable&ID=1"));
            // No file was written for t-missing, so the page reports the missing parameter file.
            Assert.Contains("Parameter File not found:", Site.Get("?template=t-missing&ID=1"));
        }

        [Fact]
        public void ShowsRecordWithEachControl()
        {
            // Without ?template the page uses its built-in settings and shows record 1.
            string page = Site.Get("?ID=1");
            Assert.Contains("<div class=aeformheader>Record 1: First record</div>", page);
            Assert.Contains("value=\"First record\" size=\"30\" maxlength=\"100\"", page);
            Assert.Contains("<p class=aeformcomment style='margin-top:3px'>a short name for the record</p>", page);
            Assert.Contains("<span style='color:red;font-weight:bold'>*</span><span class='aeformlabel aeformlabel1'>Title:</span>", page);
            // The textarea keeps the stored newline between the two lines of notes.
            Assert.Matches("<textarea cols=\"40\" rows=\"3\"[^>]*>\\s*Some notes\non two lines</textarea>", page);
            Assert.Contains("value=\"12.50\"", page);
            Assert.Matches("id=\"DemoForm_EvteVikCheckbox5\" type=\"checkbox\" [^>]*checked", page);
            // DueDate is drawn as a date picker whose date box is named ...Date, with the time in
            // a separate box holding 09:30.
            Assert.Contains("value=\"3/14/2026\" name=\"DemoForm$EvteVikDatePicker6$EvteVikDatePicker6Date\"", page);
            Assert.Contains("value=\"09:30\"", page);
            Assert.Contains("<option selected=\"selected\" value=\"2\">Software</option>", page);
            Assert.Contains("AESETabClick(\"Place\")", page);
            Assert.Contains("<tbody id=aeftMain class=aeformtabMain >", page);
            // Tabs are tbody elements; only the Main tab is visible at first, and the Place tab is
            // hidden until AESETabClick shows it.
            Assert.Contains("<tbody id=aeftPlace class=aeformtabPlace ' style='display:none'>", page);
            Assert.Contains("<hr style='border:0;background:silver;height:1px'>", page);
            Assert.Contains("value=\"contoso\\admin\" size=\"30\" maxlength=\"100\" readonly=\"ReadOnly\"", page);
            Assert.Contains("Demo form footer", page);
        }

        [Fact]
        public void SqlHeaderAndVerticalLayout()
        {
            // The header text is a SELECT with {id} filled from the record. layout=vertical puts a
            // <br/> between each label and its input.
            Site.Template("t-header", "connectionstring=" + Sql + ";Password={pwd}\npassword=demopass\ndatabasetable=Demo\nidcolumn=ID\nformfields=ID,Title\n" +
                "headertext=SELECT CONCAT('Mail ', Email) FROM Demo WHERE ID={id}\nlayout=vertical\n");
            string page = Site.Get("?template=t-header&ID=1");
            Assert.Contains("<div class=aeformheader>Mail first@contoso.example</div>", page);
            Assert.Matches("Title:</span>&nbsp;</span><br/><input ", page);
            Site.Template("t-header2", "connectionstring=" + Sql + ";Password={pwd}\npassword=demopass\ndatabasetable=Demo\nidcolumn=ID\nformfields=ID,Title\nheadertext=Record {ID} of [team]\n");
            // {ID} comes from the record and [team] from the query string. The query's
            // R%26D%20%3Cnorth%3E decodes to R&D <north>, and the header shows it HTML-encoded as
            // R&amp;D &lt;north&gt;.
            Assert.Contains("<div class=aeformheader>Record 1 of R&amp;D &lt;north&gt;</div>", Site.Get("?template=t-header2&ID=1&team=R%26D%20%3Cnorth%3E"));
        }

        [Fact]
        public void SavesWithDataAdapter()
        {
            long id = NewRow("adapter");
            // Without explicitupdate the save goes through the data adapter; the Title and
            // Quantity fields are changed together.
            Save(Form("t-save") + "&ID=" + id, new() { ["EvteVikTextbox1"] = "saved by adapter", ["EvteVikTextbox3"] = "42" });
            Assert.Equal("saved by adapter", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
            Assert.Equal(42, Convert.ToInt32(Site.Db("SELECT Quantity FROM Demo WHERE ID=" + id)));
        }

        [Fact]
        public void SavesWithExplicitUpdate()
        {
            long id = NewRow("explicit");
            // With explicitupdate=true the web part writes the row itself; a price with decimals,
            // 7.25, must come back as 7.25m.
            Save(Form("t-explicit", "explicitupdate=true") + "&ID=" + id, new() { ["EvteVikTextbox1"] = "saved explicitly", ["EvteVikTextbox4"] = "7.25" });
            Assert.Equal("saved explicitly", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
            Assert.Equal(7.25m, Site.Db("SELECT Price FROM Demo WHERE ID=" + id));
        }

        [Fact]
        public void ValidatorsRefuseBadInput()
        {
            long id = NewRow("valid");
            string query = Form("t-save") + "&ID=" + id;
            // Three posts, each with one bad value: an empty required Title, letters in Quantity
            // and an invalid address in Email. The last two also change Title, so a save that got
            // through would show in the check below.
            Save(query, new() { ["EvteVikTextbox1"] = "" });
            Save(query, new() { ["EvteVikTextbox1"] = "letters", ["EvteVikTextbox3"] = "abc" });
            Save(query, new() { ["EvteVikTextbox1"] = "mail", ["EvteVikTextbox7"] = "not-an-address" });
            Assert.Equal("valid", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void AddsRecordWithPresets(string explicitUpdate)
        {
            // A GUID fragment makes the title unique, so the added row can be found by its title
            // afterwards.
            string title = "added " + explicitUpdate + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
            string page = Site.Get(Form("t-add" + explicitUpdate, "explicitupdate=" + explicitUpdate) + "&addNew=1");
            // An empty form for addNew=1 already selects Category 3, the lookup's default.
            Assert.Contains("<option selected=\"selected\" value=\"3\">Service</option>", page);
            Site.Post(Form("t-add" + explicitUpdate, "explicitupdate=" + explicitUpdate) + "&addNew=1", page, "AESQLUpdateButton", new() { ["EvteVikTextbox1"] = title, ["EvteVikTextbox3"] = "3" });
            // CreatedBy is filled from the {userid} preset with the signed-in account's name,
            // though the form never posted it.
            Assert.Equal("contoso\\demo", Site.Db("SELECT CreatedBy FROM Demo WHERE Title='" + title + "'"));
            Assert.Equal(3, Convert.ToInt32(Site.Db("SELECT Category FROM Demo WHERE Title='" + title + "'")));
        }

        [Fact]
        public void AddsRecordsOneAfterAnotherWithDateAndUrlPresets()
        {
            // The mail value in the query string feeds the {mail} preset for Email.
            string query = "?template=t-add2&mail=preset@contoso.example";
            Site.Template("t-add2", "connectionstring=" + Sql + ";Password={pwd}\npassword=demopass\ndatabasetable=Demo\nidcolumn=ID\n" +
                "formfields=ID,*Title,Notes={url},*Quantity,DueDate={today},Email={mail}\noptions=addnew=2\n");
            string title = "standalone " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // With addnew=2 in the options, the answer to a save is again a form with the Title
            // input, ready for the next record.
            string text = Site.Text(Save(query, new() { ["EvteVikTextbox1"] = title, ["EvteVikTextbox3"] = "4" }));
            Assert.Contains("name=\"DemoForm$EvteVikTextbox1\" id=", text);
            // {url} yields the page's full URL including its query, so it equals Site.Url plus the
            // query.
            Assert.Equal(Site.Url + query, Site.Db("SELECT Notes FROM Demo WHERE Title='" + title + "'"));
            // {today} stores today's date with no time part.
            Assert.Equal(DateTime.Today, Site.Db("SELECT DueDate FROM Demo WHERE Title='" + title + "'"));
            Assert.Equal("preset@contoso.example", Site.Db("SELECT Email FROM Demo WHERE Title='" + title + "'"));
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void DeletesRecord(string explicitUpdate)
        {
            long id = NewRow("delete");
            // No fields are changed; the record only has to be deleted, with allowdelete=true
            // making the delete button appear.
            Save(Form("t-del" + explicitUpdate, "allowdelete=true\nexplicitupdate=" + explicitUpdate) + "&ID=" + id, null, "AESQLDeleteButton");
            Assert.Equal(0L, Convert.ToInt64(Site.Db("SELECT COUNT(*) FROM Demo WHERE ID=" + id)));
        }

        [Fact]
        public void LookupsShowOptionsAndSaveChoice()
        {
            long id = NewRow("tags");
            string query = Form("t-save") + "&ID=" + id;
            string page = Site.Get(query);
            // The option colour comes from the Color column of the Tags lookup.
            Assert.Contains("style=\"color:#c00\"", page);
            // The first tag's checkbox is drawn disabled.
            Assert.Matches("<input id=\"[^\"]*EvteVikCombo9_0\" type=\"checkbox\" [^>]*disabled", page);
            // Category is set to 2 and the third tag box (index 2) is ticked with value red.
            Site.Post(query, page, "AESQLUpdateButton", new() { ["EvteVikCombo8"] = "2", ["EvteVikCombo9$2"] = "red" });
            Assert.Equal(2, Convert.ToInt32(Site.Db("SELECT Category FROM Demo WHERE ID=" + id)));
            // The other stored tag comes from a box already ticked on the rendered page, which
            // Fields posts as it is.
            Assert.Equal("green,red", Site.Db("SELECT Tags FROM Demo WHERE ID=" + id));
        }

        [Fact]
        public void CascadingDropdownReloadsChildAndSaves()
        {
            // Country and City are set directly, because NewRow does not fill them.
            long id = Convert.ToInt64(Site.Db("INSERT INTO Demo (Title, Country, City) VALUES ('cascade', 'France', 'Paris'); SELECT LAST_INSERT_ID()"));
            string query = "?ID=" + id;
            string page = Site.Get(query);
            // Changing the parent drop-down (EvteVikCombo11) in an async postback must redraw the
            // child list with Germany's cities and no Paris.
            string delta = Site.Delta(query, page, "EvteVikCombo11", new() { ["EvteVikCombo11"] = "Germany" });
            Assert.Contains("<option value=\"Hamburg\">Hamburg</option>", delta);
            Assert.DoesNotContain("Paris", delta);
            var changes = new Dictionary<string, string> { ["EvteVikCombo11"] = "Germany", ["EvteVikCombo12"] = "Hamburg" };
            // The delta lists hidden fields as |hiddenField|name|value. Copying them, view state
            // included, into the full postback lets the server accept Hamburg as a choice of the
            // reloaded child list.
            foreach (Match m in Regex.Matches(delta, "\\|hiddenField\\|([^|]*)\\|([^|]*)")) changes[m.Groups[1].Value] = m.Groups[2].Value;
            Site.Post(query, page, "AESQLUpdateButton", changes);
            Assert.Equal("Hamburg", Site.Db("SELECT City FROM Demo WHERE ID=" + id));
        }

        [Fact]
        public void TextListLookupAndStoredProcedureLookup()
        {
            // Category's options come from a stored procedure given a parameter, @minId=2, so
            // Hardware is left out. Email's options come from a text list of value:text pairs
            // separated by |.
            string page = Site.Get(Form("t-lists", "lookupcolumns=Category=$CategoryList:@minId=2;Email=a@contoso.example:A|b@contoso.example:B") + "&ID=1");
            Assert.DoesNotContain(">Hardware</option>", page);
            Assert.Contains("<option value=\"3\">Service</option>", page);
            Assert.Contains("<option value=\"a@contoso.example\">A</option>", page);
            // A lookup whose SELECT fails reports its error in the page, while the next lookup
            // still binds and selects the stored value.
            page = Site.Get(Form("t-lookupfail", "lookupcolumns=Email=SELECT Mail, Mail FROM Missing;Category=SELECT Name, ID FROM Categories") + "&ID=1");
            Assert.Contains("Combo DataBind Error: Invalid object name 'Missing'.", page);
            Assert.Contains("<option selected=\"selected\" value=\"2\">Software</option>", page);
        }

        private static string StoredProcedureForm(long id)
        {
            // The save calls the procedure SaveDemo with @id and @title filled from the record.
            // Its return code, message and redirect come back through rc, @msg and @redir.
            return Form("t-sp", "explicitupdate=true\noptions=storedprocedure=SaveDemo;@id={ID};@title={Title}|spreturncode=rc|spreturnmessage=@msg|spredirect=@redir") + "&ID=" + id;
        }

        [Theory]
        [InlineData("retry me", ">Retry</button>")]
        [InlineData("ok then", ">OK</button>")]
        public void StoredProcedureAnswersWithMessage(string title, string button)
        {
            long id = NewRow("sp");
            string query = StoredProcedureForm(id);
            // The button offered after the message depends on the procedure's answer for the
            // title, pinned here by two titles.
            string text = Site.Text(Save(query, new() { ["EvteVikTextbox1"] = title }));
            Assert.Contains("Saved record " + id + ": " + title, text);
            Assert.Contains(button, text);
            Assert.Equal(title, Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
        }

        [Fact]
        public void StoredProcedureRedirects()
        {
            long id = NewRow("sp");
            string query = StoredProcedureForm(id);
            var response = Save(query, new() { ["EvteVikTextbox1"] = "redirect me" });
            // For this title the save answers with a 302 to the record's page opened as a dialog.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.EndsWith("/Default.aspx?ID=" + id + "&IsDlg=1", response.Headers.Location.ToString());
        }

        [Fact]
        public void ReadOnlyFormHasNoButtons()
        {
            // readonly=true hides both the save and the delete button, even though
            // allowdelete=true is set.
            string page = Site.Get(Form("t-ro", "readonly=true\nallowdelete=true") + "&ID=1");
            Assert.Contains("readonly=\"ReadOnly\"", page);
            Assert.DoesNotContain("AESQLUpdateButton", page);
            Assert.DoesNotContain("AESQLDeleteButton", page);
            // The fields stay read-only when autosubmit is also set.
            Assert.Contains("readonly=\"ReadOnly\"", Site.Get(Form("t-roauto", "readonly=true\noptions=autosubmit=1") + "&ID=1"));
        }

        [Fact]
        public void ConnectionStringSources()
        {
            // [demo] names a stored connection instead of giving a string in the file.
            Site.Template("t-named", "connectionstring=[demo]\npassword=demopass\ndatabasetable=Demo\nidcolumn=ID\nformfields=ID,Title\n");
            Assert.Contains("value=\"First record\"", Site.Get("?template=t-named&ID=1"));
            // This string names the catalog demo and a UID rather than User ID; the record still
            // showing is all the test asks.
            Site.Template("t-mapped", "connectionstring=Data Source=127.0.0.1,14330;Initial Catalog=demo;UID=bellaren\npassword=demopass\ndatabasetable=Demo\nidcolumn=ID\nformfields=ID,Title\n");
            Assert.Contains("value=\"First record\"", Site.Get("?template=t-mapped&ID=1"));
        }

        [Fact]
        public void WrongPasswordShowsLoginError()
        {
            // The wrong password line reaches the server, which answers with a login failure that
            // the page shows.
            Site.Template("t-wrong", "connectionstring=" + Sql + ";Password={pwd}\npassword=wrong\ndatabasetable=Demo\nidcolumn=ID\nformfields=ID,Title\n");
            Assert.Contains("Login failed for user 'bellaren'.", Site.Get("?template=t-wrong&ID=1"));
        }

        // ODBC: the same table through unixODBC, FreeTDS and the data source BellaRen; the strings have a UID and no PWD
        private static string OdbcForm(string key, string connection, string extra = "")
        {
            // The ODBC strings have no {pwd}, so the password line must be appended to them to
            // reach the server.
            Site.Template(key, "connectionstring=" + connection + "\npassword=demopass\ndatabasetable=Demo\nidcolumn=ID\n" +
                "formfields=ID,*Title,Notes,*Quantity,Price,Active,DueDate,Email\n" + extra);
            return "?template=" + key;
        }

        [Fact]
        public void OdbcShowsRecordWithAppendedPassword()
        {
            string port = Environment.GetEnvironmentVariable("BELLAREN_SQL_PORT") ?? "14330";
            // A driver-based string: FreeTDS is chosen by Driver= and the server and port are
            // given inline.
            string page = Site.Get(OdbcForm("t-odbc-driver", "Driver={FreeTDS};Server=127.0.0.1;Port=" + port + ";Database=bellaren;UID=bellaren") + "&ID=1");
            Assert.Contains("value=\"First record\"", page);
            Assert.Contains("value=\"12.50\"", page);
        }

        [Fact]
        public void OdbcSavesRecord()
        {
            long id = NewRow("odbc");
            // A DSN-based string; saving Title and Quantity checks the write path over ODBC.
            Save(OdbcForm("t-odbc", "DSN=BellaRen;UID=bellaren") + "&ID=" + id, new() { ["EvteVikTextbox1"] = "saved over odbc", ["EvteVikTextbox3"] = "9" });
            Assert.Equal("saved over odbc", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
            Assert.Equal(9, Convert.ToInt32(Site.Db("SELECT Quantity FROM Demo WHERE ID=" + id)));
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void OdbcAddsRecord(string explicitUpdate)
        {
            string title = "odbc " + explicitUpdate + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The add is checked by Quantity 3 on the row found by its unique title.
            Save(OdbcForm("t-odbc-add" + explicitUpdate, "DSN=BellaRen;UID=bellaren", "explicitupdate=" + explicitUpdate) + "&addNew=1",
                new() { ["EvteVikTextbox1"] = title, ["EvteVikTextbox3"] = "3" });
            Assert.Equal(3, Convert.ToInt32(Site.Db("SELECT Quantity FROM Demo WHERE Title='" + title + "'")));
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void OdbcDeletesRecord(string explicitUpdate)
        {
            long id = NewRow("odbc delete");
            // Each explicitupdate setting gets its own key, so the two cases do not share a
            // parameter file.
            Save(OdbcForm("t-odbc-del" + explicitUpdate, "DSN=BellaRen;UID=bellaren", "allowdelete=true\nexplicitupdate=" + explicitUpdate) + "&ID=" + id, null, "AESQLDeleteButton");
            Assert.Equal(0L, Convert.ToInt64(Site.Db("SELECT COUNT(*) FROM Demo WHERE ID=" + id)));
        }

        // OLE DB: a SQL Server provider's string, which the OLE DB stand-in hands to ODBC and FreeTDS; a save is always explicit,
        // and binds every number as an integer (a price with decimals fails to convert, as with a real provider)
        [Fact]
        public void OleDbShowsSavesAddsAndDeletesRecord()
        {
            // The SQL Server connection string with an OLE DB provider prefix, plus the same {pwd}
            // placeholder as Form.
            string ole = "Provider=SQLOLEDB;" + Sql + ";Password={pwd}";
            long id = NewRow("oledb");
            string query = OdbcForm("t-oledb", ole, "explicitupdate=true") + "&ID=" + id;
            Assert.Contains("value=\"oledb\"", Site.Get(query));
            // Price is posted as 3, a whole number. The date 5/6/2026 is read month first, so it
            // is stored as 6 May 2026.
            Save(query, new() { ["EvteVikTextbox1"] = "saved over oledb", ["EvteVikTextbox3"] = "7", ["EvteVikTextbox4"] = "3", ["EvteVikDatePicker6Date"] = "5/6/2026" });
            Assert.Equal("saved over oledb", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
            Assert.Equal(7, Convert.ToInt32(Site.Db("SELECT Quantity FROM Demo WHERE ID=" + id)));
            Assert.Equal(new DateTime(2026, 5, 6), Site.Db("SELECT DueDate FROM Demo WHERE ID=" + id));

            string title = "oledb " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Save(OdbcForm("t-oledb-add", ole) + "&addNew=1", new() { ["EvteVikTextbox1"] = title, ["EvteVikTextbox3"] = "4" });
            // The added row is found by its title and Quantity 4.
            long added = Convert.ToInt64(Site.Db("SELECT ID FROM Demo WHERE Title='" + title + "' AND Quantity=4"));
            Save(OdbcForm("t-oledb-del", ole, "allowdelete=true") + "&ID=" + added, null, "AESQLDeleteButton");
            Assert.Equal(0L, Convert.ToInt64(Site.Db("SELECT COUNT(*) FROM Demo WHERE ID=" + added)));
        }

        // the example's parameter file demo, as start deployed it, with one line changed
        private static string DemoFile(string key, string line)
        {
            // The file deployed at start is read from the site folder.
            string demo = File.ReadAllText(Path.Combine(Site.Root, "\\Features\\BellaRen\\demo"));
            // The line whose start matches the new line's key replaces the old one. For
            // "options=trace=1" the pattern is (?m)^options=.*$, so the whole options line
            // changes. If the file has no such line, the text is written unchanged.
            Site.Template(key, Regex.Replace(demo, "(?m)^" + line.Substring(0, line.IndexOf('=') + 1) + ".*$", line));
            return "?template=" + key;
        }

        [Fact]
        public void ParameterFileConfiguresForm()
        {
            long id = NewRow("file");
            // The parameter file demo sets the header, the label cells, the delete button and the
            // footer text checked below.
            string query = "?template=demo&ID=" + id;
            string page = Site.Get(query);
            Assert.Contains("<div class=aeformheader>Demo record " + id + "</div>", page);
            Assert.Contains("<td class=aeformlabel valign=top><span", page);
            Assert.Contains("value=\"Delete\"", page);
            Assert.Contains("Settings from the parameter file demo", page);
            Site.Post(query, page, "AESQLUpdateButton", new() { ["EvteVikTextbox1"] = "saved from file" });
            Assert.Equal("saved from file", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
        }

        [Fact]
        public void TileParametersOverrideFile()
        {
            // With wp=1 the tile parameters take the file's place. Only ID, Title and Category are
            // drawn, so no EvteVikTextbox2 appears. Category takes the text list 1:one|2:two, the
            // submit caption is Apply, the delete button is off and layout=0 gives the vertical
            // layout.
            string page = Site.Get("?template=demo&wp=1&ID=1&table=Demo&idcolumn=ID&columns=ID,Title,Category&lookupcolumns=Category%3D1:one|2:two&submit=Apply&delete=0&layout=0");
            Assert.Contains("value=\"Apply\"", page);
            Assert.DoesNotContain("value=\"Delete\"", page);
            Assert.DoesNotContain("EvteVikTextbox2", page);
            Assert.Contains("Title:</span>&nbsp;</span><br/>", page);
            Assert.Contains("<option value=\"1\">one</option>", page);
            Assert.Contains("Evaluation Version", page);
            // readonly=1 removes the save button.
            Assert.DoesNotContain("value=\"Save record\"", Site.Get("?template=demo&wp=1&ID=1&readonly=1"));
            Assert.Contains("Demo record 1</div>", Site.Get("?template=demo&wp=1&ID=1&table=Demo%20Archive&idcolumn=Record%20No"));
            // A column name with a space is reported as invalid.
            Assert.Contains("Invalid column name: Due Date", Site.Get("?template=demo&wp=1&ID=1&columns=ID,Title,Due%20Date"));
            // A SELECT given as a tile lookup does not produce Countries' options.
            Assert.DoesNotContain(">France</option>", Site.Get("?template=demo&wp=1&ID=1&lookupcolumns=Category%3DSELECT%20Name,%20Name%20FROM%20Countries"));
            // The record still shows with these connection values, so the file's connection stays
            // in use.
            Assert.Contains("Demo record 1</div>", Site.Get("?template=demo&wp=1&ID=1&connection=Data%20Source%3D127.0.0.1,1%3BUser%20ID%3Dother"));
            Assert.Contains("Demo record 1</div>", Site.Get("?template=demo&wp=1&ID=1&connection=%5Bdemo%5D"));
        }

        [Fact]
        public void DialogCancelAndCloseAnswerWithCloseScript()
        {
            // IsDlg=1 renders the page as a dialog, with the style for #s4-ribbonrow in its
            // output.
            string query = "?template=demo&ID=1&IsDlg=1";
            string page = Site.Get(query);
            Assert.Contains("#s4-ribbonrow", page);
            Assert.Contains("Evaluation Version", page);
            // Cancel and Close answer with a script that calls commitPopup() without an argument.
            Assert.StartsWith("<script type='text/javascript'>window.frameElement.commitPopup();</script>", Site.Text(Site.Post(query, page, "AESQLCancelButton")));
            Assert.StartsWith("<script type='text/javascript'>window.frameElement.commitPopup();</script>", Site.Text(Site.Post(query, page, "AESQLCloseButton")));
            // The doubled quote is SQL's escape, so the stored title is O'Brien.
            NewRow("O''Brien");
            // The extra button's URL gets the record's key through {recid}; a title with a quote
            // is URL-encoded as O%27Brien.
            page = Site.Get(Form("t-extra", "idcolumn=Title\noptions=extrabutton=Notes:/Default.aspx?Title={recid}") + "&Title=O%27Brien");
            Assert.Contains("showModalDialog({url:'/Default.aspx?Title=O%27Brien', title:'Notes'", page);
        }

        [Fact]
        public void DialogClosesAfterSaveAndDelete()
        {
            long id = NewRow("dialog");
            string query = "?template=demo&IsDlg=1&ID=" + id;
            // After a save or a delete in a dialog, the script closes it with commitPopup(1).
            Assert.StartsWith("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>", Site.Text(Save(query, new() { ["EvteVikTextbox1"] = "dialog saved" })));
            Assert.Equal("dialog saved", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
            Assert.StartsWith("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>", Site.Text(Save(query, null, "AESQLDeleteButton")));
            Assert.Equal(0L, Convert.ToInt64(Site.Db("SELECT COUNT(*) FROM Demo WHERE ID=" + id)));
        }

        [Fact]
        public void DialogRefreshesPageOrShowsCompletionMessage()
        {
            long id = NewRow("refresh");
            // Options keep the dialog open and refresh the page; the close button's caption is
            // Close.
            string query = DemoFile("t-refresh", "options=refreshpage=1|closedialog=0|closebutton=Close") + "&IsDlg=1&ID=" + id;
            var response = Save(query, new() { ["EvteVikTextbox1"] = "refreshed" });
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // The refresh is a 302 to the same query with &aeupdated=1 added.
            Assert.EndsWith(query + "&aeupdated=1", response.Headers.Location.ToString());
            // Close on the refreshed page ends the dialog with commitPopup(1).
            Assert.StartsWith("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>", Site.Text(Save(query + "&aeupdated=1", null, "AESQLCloseButton")));
            // With closedialog=0 and a completion message, the save answers with that HTML.
            string message = Site.Text(Save(DemoFile("t-message", "options=closedialog=0|completionmessage=<p>All done</p>") + "&IsDlg=1&ID=" + id, new()));
            Assert.Contains("<p>All done</p>", message);
        }

        [Fact]
        public void SpfxFrameFitsAndReturnsToSource()
        {
            // ifr names the hosting frame, and Source is where to go after saving.
            long id = Convert.ToInt64(Site.Db("INSERT INTO Demo (Title, Quantity, Country, City) VALUES ('spfx', 1, 'France', 'Paris'); SELECT LAST_INSERT_ID()"));
            string query = "?ID=" + id + "&ifr=F1&key=MyWebpart&Source=/back";
            // The page sizes the parent's frame whose id is AEIF_ plus the ifr value.
            Assert.Contains("window.parent.document.getElementById('AEIF_F1').height", Site.Get(query));
            Assert.StartsWith("<script type='text/javascript'>window.location.href='/back';</script>", Site.Text(Save(query, new() { ["EvteVikTextbox1"] = "from spfx" })));
            Assert.Equal("from spfx", Site.Db("SELECT Title FROM Demo WHERE ID=" + id));
            Assert.Contains("getElementById('AEIF_F\\u00271')", Site.Get("?ID=1&ifr=F%271"));
            Assert.StartsWith("<script type='text/javascript'>window.location.href='/sites/O\\u0027Brien';</script>", Site.Text(Save("?ID=" + id + "&key=MyWebpart&Source=/sites/O%27Brien", new())));
            // A Source on another host gives an empty href.
            Assert.StartsWith("<script type='text/javascript'>window.location.href='';</script>", Site.Text(Save("?ID=" + id + "&key=MyWebpart&Source=http://elsewhere.example/", new())));
        }

        [Fact]
        public void ListUpdateAfterSave()
        {
            long id = NewRow("list");
            // After the save, list Tasks item 7 gets Title from the record, Who and Name from the
            // user and When from the current time. The author and editor columns are set too, and
            // trace=1 prints each value written.
            string query = DemoFile("t-list", "options=updatelist=;Tasks;7;Title=Title;Who={uid};Name={user};When={now}|listauthor=Author|listeditor=Editor|trace=1") + "&ID=" + id;
            string text = Site.Text(Save(query, new() { ["EvteVikTextbox1"] = "listed" }));
            Assert.Contains("<br>- Title=listed", text);
            // The user is written as a claims name, i:0#.w| followed by the account.
            Assert.Contains("<br>- Who=i:0#.w|contoso\\demo", text);
            Assert.Contains("<br>- Name=i:0#.w|contoso\\demo", text);
            Assert.Contains("<br>- When=" + DateTime.Now.ToString("M/d/yyyy"), text);
            Assert.DoesNotContain("Author Error", text);
            // The item ID comes from the query's item=8 through {id}.
            query = DemoFile("t-listitem", "options=updatelist=;Tasks;{id};Title=Title|trace=1") + "&ID=" + id + "&item=8";
            Assert.Contains("<br>- Title=listed", Site.Text(Save(query, new())));
            // The SharePoint classes in this example grant item rights only to users in the Owners
            // role, so a visitor's save reports no rights on item 8.
            Assert.Contains("SQL Update Error: UpdateList: no rights on item 8", Site.Visitor(query, "AESQLUpdateButton"));
        }

        [Fact]
        public void TraceOptionsAndLogFile()
        {
            // trace=2 lists each field's type, length and value, and the connection string with
            // its password masked. log=1 writes the steps to aelog.txt.
            string full = Site.Get(DemoFile("t-trace2", "options=trace=2|log=1") + "&ID=1");
            Assert.Contains("<li><b>Title</b> (System.String; maxlen=100)=First record|", full);
            Assert.Contains("<br>Conn=Data Source=127.0.0.1,", full);
            Assert.Contains("Password=***", full);
            // trace=1 lists the fields without their values.
            Assert.Contains("<li><b>Title</b> (System.String; maxlen=100)=|", Site.Get(DemoFile("t-trace1", "options=trace=1") + "&ID=1"));
            // A /trace suffix on submitbutton also turns the trace on.
            Assert.Contains("TRACE", Site.Get(DemoFile("t-submit", "submitbutton=Save/trace") + "&ID=1"));
            // The log file lies under the site folder and records the web part's steps,
            // CreateChildControls among them.
            Assert.Contains("CreateChildControls", File.ReadAllText(Path.Combine(Site.Root, "\\_layouts\\aelog.txt")));
        }
    }
}
