/*
 * Renders an edit form for one table row and writes changes back through SqlClient, OLE DB or
 * ODBC, chosen by the start of the connection string. CreateChildControls merges web part
 * properties with a template file or cached arguments and an options string, builds a SELECT TOP 1
 * query, loads the row into dt and creates one control per column in arrays indexed by column
 * position. The click handlers run after it on the same postback and read those arrays, qry, sc
 * and updateQry. OnPreRender hides the typed password and stamps InstallDate; RenderContents
 * writes controls, errors from lit, scripts and trace output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace BellaRen
{
    /// <summary>
    /// The personalizable properties below hold the stored configuration. CreateChildControls reads
    /// them through their backing fields into locals, which a template file, cached arguments, tile
    /// querystring values or the options string may then override, so the stored values themselves
    /// are never changed by those overrides.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("5ab5e686-19eb-404c-bc94-a46873ed4259")]
    public class EvteVik : System.Web.UI.WebControls.WebParts.WebPart
    {
        // version
        public const string version = "1.2.11";

        #region Public Webpart Property

        /// <summary>
        /// A value written as [name] is replaced by the named entry of the configuration's
        /// connection strings, and an empty value falls back to the AESV_ConnectionString app
        /// setting. A {pwd} placeholder receives the password from InnerPassword. The lowercase
        /// prefix picks the provider: provider= means OLE DB, dsn= or driver= means ODBC, anything
        /// else SqlClient.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the SQL Server Database Connection String.")]
        [System.Web.UI.WebControls.WebParts.Personalizable]
        [System.Web.UI.WebControls.WebParts.WebBrowsable(true)]
        [WebDisplayName("DB Connection String")]
        public string StrConnection
        {
            get
            {
                return _StrConnection;
            }
            set
            {
                _StrConnection = value;
            }
        }

        /// <summary>
        /// Serves only as an input box: OnPreRender copies whatever was typed into InnerPassword
        /// and sets this property to ***, and CreateChildControls reads the password from
        /// InnerPassword, so a newly typed value takes effect once that copy has been saved with
        /// the personalization data.
        /// </summary>
        [WebDisplayName("Connection Password")]
        [WebBrowsable(true)]
        [WebDescription("Enter the Connection string password.")]
        [Personalizable]
        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                _Password = value;
            }
        }

        /// <summary>
        /// Holds the password that is actually used to build the connection string; it is hidden
        /// from the editor pane and is written only by OnPreRender from Password.
        /// </summary>
        [WebBrowsable(false)]
        [WebDisplayName("Hidden Password")]
        [Personalizable()]
        public string InnerPassword
        {
            get { return _InnerPassword; }
            set { _InnerPassword = value; }
        }

        /// <summary>
        /// Inserted verbatim after FROM, UPDATE, INSERT INTO and DELETE FROM in every statement; in
        /// tile mode a table name from the querystring replaces it only when IsPlainName accepts
        /// that name.
        /// </summary>
        [WebDisplayName("Database Table")]
        [Personalizable]
        [WebDescription("Enter the database table name.")]
        [WebBrowsable(true)]
        public string DBTable
        {
            get
            {
                return _DBTable;
            }
            set
            {
                _DBTable = value;
            }
        }

        /// <summary>
        /// Comma-separated field specs whose order fixes the column index used by every per-column
        /// array. Each spec is cut in this order: optional [[Tab]] section start, a leading - for a
        /// separator line, description after the first colon, options after the first single slash,
        /// preset after =, label after |, and a ! (read-only) or * (required) prefix on the column.
        /// Example: *Name|Full name=abc/updateempty:Enter name gives column Name, required, label
        /// Full name, preset abc, option updateempty and description Enter name.
        /// </summary>
        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Form Fields")]
        [WebDescription("Enter the database column names. Append /UpdateEmpty for updating this column if the form field is empty.")]
        public string FormColumns
        {
            get
            {
                return _FormColumns;
            }
            set
            {
                _FormColumns = value;
            }
        }

        /// <summary>
        /// The column compared with the record ID in the WHERE clause; it gets no input control. A
        /// leading ! makes the rest a complete condition whose {param} placeholders are filled from
        /// querystring values in CreateChildControls.
        /// </summary>
        [WebDisplayName("Unique ID Column")]
        [WebDescription("Enter the unique ID table column name.")]
        [Personalizable]
        [WebBrowsable(true)]
        public string IDColumn
        {
            get
            {
                return _IDColumn;
            }
            set
            {
                _IDColumn = value;
            }
        }

        /// <summary>
        /// Semicolon-separated Column=source entries. The source is a SELECT, a $-prefixed stored
        /// procedure call, or a value:text|value:text list, and may end with /default=, /child= or
        /// /parent= parts; a % before the column name renders a checkbox list instead of a
        /// dropdown.
        /// </summary>
        [WebDescription("Enter the optional Lookup column names and values.")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Lookup Columns")]
        public string LookupColumns
        {
            get
            {
                return _LookupColumns;
            }
            set
            {
                _LookupColumns = value;
            }
        }

        /// <summary>
        /// Written unescaped into the style attribute of the outer aeformstyle div that wraps the
        /// header text and the form tables.
        /// </summary>
        [WebDisplayName("Form CSS Style")]
        [WebBrowsable(true)]
        [Personalizable]
        [WebDescription("Enter the Form CSS style attributes.")]
        public string FormStyle
        {
            get
            {
                return _FormStyle;
            }
            set
            {
                _FormStyle = value;
            }
        }

        /// <summary>
        /// When set, it goes into the style attribute of every field label span; when empty the
        /// spans carry only their aeformlabel classes.
        /// </summary>
        [WebDisplayName("Field Label CSS Style")]
        [WebDescription("Enter the Field Label CSS style attributes.")]
        [WebBrowsable(true)]
        [Personalizable]
        public string LabelStyle
        {
            get
            {
                return _LabelStyle;
            }
            set
            {
                _LabelStyle = value;
            }
        }

        /// <summary>
        /// Vertical puts each control under its label through a br tag, Rightadjust right-aligns
        /// the label cell, and Leftadjust keeps the plain two-cell row. A layout integer from the
        /// tile querystring is cast to this enum without a range check.
        /// </summary>
        [WebDisplayName("Form Layout")]
        [Personalizable]
        [WebDescription("Choose a Form Layout.")]
        [WebBrowsable(true)]
        public Layouts Layout
        {
            get
            {
                return _Layout;
            }
            set
            {
                _Layout = value;
            }
        }

        /// <summary>
        /// The update button text; text after a | becomes the delete button text, so Save|Remove
        /// gives Save and Remove. A trailing /trace switches tracing on for every visitor and stays
        /// visible on the button.
        /// </summary>
        [WebDisplayName("Submit Button Text")]
        [WebDescription("Enter the Submit Button text.")]
        [WebBrowsable(true)]
        [Personalizable]
        public string Submit
        {
            get
            {
                return _Submit;
            }
            set
            {
                _Submit = value;
            }
        }

        /// <summary>
        /// Default textbox width in characters. The M option or a numeric field option overrides it
        /// per field, numeric columns always get 12 and time columns 5, and the cached-argument
        /// path forces 45 when the caller passes the key MyWebpart.
        /// </summary>
        [WebDescription("Choose the number of columns for the textboxes.")]
        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Textbox Nbr. of Columns")]
        public int NbrColumns
        {
            get
            {
                return _NbrColumns;
            }
            set
            {
                _NbrColumns = value;
            }
        }

        /// <summary>
        /// Default row count for multi-line textboxes, used when a text column is longer than 256
        /// characters or carries the M option without a -rows part.
        /// </summary>
        [WebDescription("Choose the number of rows for multiline textboxes.")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Textbox Nbr. of Rows")]
        public int NbrRows
        {
            get
            {
                return _NbrRows;
            }
            set
            {
                _NbrRows = value;
            }
        }

        /// <summary>
        /// Makes every textbox read-only, disables checkboxes and turns lookups into grey
        /// textboxes; it also suppresses the update, delete and cancel buttons.
        /// </summary>
        [WebBrowsable(true)]
        [Personalizable]
        [WebDescription("Switch between Edit and Read-only mode.")]
        [WebDisplayName("Read-Only Mode")]
        public bool ReadOnly
        {
            get
            {
                return _ReadOnly;
            }
            set
            {
                _ReadOnly = value;
            }
        }

        /// <summary>
        /// Shows the delete button, but only in update mode (mode 1) and only when the form is not
        /// read-only.
        /// </summary>
        [Personalizable]
        [WebDescription("Show or hide the Delete button.")]
        [WebBrowsable(true)]
        [WebDisplayName("Allow Delete")]
        public bool AllowDelete
        {
            get
            {
                return _AllowDelete;
            }
            set
            {
                _AllowDelete = value;
            }
        }

        /// <summary>
        /// Chooses between a parameterized UPDATE, INSERT or DELETE statement built by the handlers
        /// and an adapter update of the DataSet through a command builder; OLE DB and ODBC updates
        /// of an existing row take the statement path whatever this is set to.
        /// </summary>
        [WebDescription("use this option if the form fields do not include any key column information.")]
        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Use explicit Update")]
        public bool ExplicitUpdate
        {
            get
            {
                return _ExplicitUpdate;
            }
            set
            {
                _ExplicitUpdate = value;
            }
        }

        /// <summary>
        /// A value starting with select is run as a scalar query with {id} replaced by the record
        /// ID; afterwards {Column} tokens take values from the loaded row and [param] tokens take
        /// HTML-encoded querystring values.
        /// </summary>
        [WebDescription("Enter the optional text for the header area.")]
        [Personalizable]
        [WebDisplayName("Header Area Text")]
        [WebBrowsable(true)]
        public string HeaderText
        {
            get
            {
                return _HeaderText;
            }
            set
            {
                _HeaderText = value;
            }
        }

        /// <summary>
        /// Pipe-separated name=value settings parsed in CreateChildControls; names are compared in
        /// lower case, unknown names are ignored, and the value is everything after the first =, so
        /// a value cannot hold a | itself.
        /// </summary>
        [WebDescription("Enter additional web part options as needed")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        public string Options
        {
            get
            {
                return _Options;
            }
            set
            {
                _Options = value;
            }
        }

        /// <summary>
        /// Checked before the AESE and AEWB app settings and the License.txt file; the first
        /// non-empty source is the one validated.
        /// </summary>
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key.")]
        public string LicenseKey
        {
            get
            {
                return _LicenseKey;
            }
            set
            {
                _LicenseKey = value;
            }
        }

        /// <summary>
        /// Stamped by OnPreRender the first time the part renders outside an aspx dialog page;
        /// while it still holds DateTime.MinValue the license message is blanked.
        /// </summary>
        [WebDisplayName("Install Date")]
        [Personalizable()]
        [WebBrowsable(false)]
        public DateTime InstallDate
        {
            get 
            { 
                return _InstallDate; 
            }
            set 
            { 
                _InstallDate = value;
            }
        }

        /// <summary>
        /// Backing fields of the properties above; CreateChildControls reads these directly, not
        /// through the properties, and OnPreRender is the only place that writes _Password and
        /// InnerPassword.
        /// </summary>
        protected string _StrConnection = "";
        protected string _Password = "";
        /// <summary>
        /// Has no initializer, so it is null until OnPreRender first stores a password; replacing
        /// {pwd} with null removes the placeholder, and appending it as ;PWD= leaves the value
        /// empty.
        /// </summary>
        protected string _InnerPassword;
        protected string _DBTable = "";
        protected string _FormColumns = "";
        protected string _IDColumn = "";
        protected string _LookupColumns = "";
        protected string _FormStyle = "";
        protected string _LabelStyle = "";
        protected Layouts _Layout = Layouts.Rightadjust;
        protected string _Submit = "Update";
        protected int _NbrColumns = 30;
        protected int _NbrRows = 4;
        protected bool _ReadOnly = false;
        protected bool _AllowDelete = false;
        protected bool _ExplicitUpdate = false;
        protected string _HeaderText = "";
        protected string _Options = "";
        protected string _LicenseKey = "";
        /// <summary>
        /// DateTime.MinValue means no install date has been stored yet; OnPreRender replaces it,
        /// and the license check blanks its message while this value is present.
        /// </summary>
        protected DateTime _InstallDate = DateTime.MinValue;

        /// <summary>
        /// The numeric values matter because the tile querystring layout parameter is parsed as an
        /// integer and cast straight to this enum.
        /// </summary>
        public enum Layouts { Vertical = 0, Leftadjust = 1, Rightadjust = 2 };

        #endregion


        /// <summary>
        /// The row loaded by CreateChildControls; its column order equals the field order of the
        /// field list, which is what lets every array below be indexed by the same column number in
        /// both the form build and the update loop.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// HTML error and message text collected by every stage; exceptions are appended here
        /// rather than rethrown, and RenderContents writes it after the form.
        /// </summary>
        private string lit = "";
        /// <summary>
        /// Set by the AEtrace querystring for users who may customize pages, by the trace option or
        /// by a /trace suffix on the submit text; every write to dmp is guarded by it.
        /// </summary>
        private bool trace = false;
        /// <summary>
        /// Stays 0 until a valid key or a running evaluation period sets it to 4; RenderContents
        /// shows the evaluation footer in tile and dialog mode while it is 0.
        /// </summary>
        private int Licensed = 0;
        /// <summary>
        /// License message shown under the form whenever it is not empty; CreateChildControls
        /// blanks it while InstallDate is still unset.
        /// </summary>
        private string lic = "";
        /// <summary>
        /// True while the page is in web part edit mode; then no validators are added and the
        /// {now}, T and Tpast pickers fall back to date only.
        /// </summary>
        private bool wpEditing = false;
        /// <summary>
        /// The field specs after splitting; each entry keeps its ! or * prefix after parsing,
        /// because later code tests those prefixes on fields[i].
        /// </summary>
        private string[] fields;
        /// <summary>
        /// Starts as a second copy of the split field list and is reset per field to the text after
        /// =, or to empty when the spec has no preset.
        /// </summary>
        private string[] preset;
        /// <summary>
        /// labels, ftypes, lookups and the control arrays have a fixed length of 99 and are indexed
        /// by column position, so a form can have at most 99 columns.
        /// </summary>
        private string[] labels = new string[99];
        /// <summary>
        /// Filled in CreateChildControls only for columns that receive a control; the ID column
        /// keeps null here, which makes the update loop leave it untouched.
        /// </summary>
        private string[] ftypes = new string[99];
        /// <summary>
        /// 0 means no record selected and no form, 1 means update the row named by recID or by the
        /// ID condition, 2 means insert a new row.
        /// </summary>
        private int mode = 0;
        /// <summary>
        /// One slot per column; a lookup that is read-only or failed to load also creates a textbox
        /// here in place of its dropdown.
        /// </summary>
        private TextBox[] tbox = new TextBox[99];
        private CheckBox[] cbox = new CheckBox[99];
        private DateTimeControl[] dtc = new DateTimeControl[99];
        private DropDownList[] drop = new DropDownList[99];
        private CheckBoxList[] chck = new CheckBoxList[99];
        /// <summary>
        /// Created only when their conditions in CreateChildControls hold; btnUpdateRecord stays
        /// null when no update button is shown, which RenderContents checks before writing the
        /// auto-submit click.
        /// </summary>
        private Button btnUpdateRecord;
        private Button btnDeleteRecord;
        private Button btnCancelRecord;
        private Button btnCloseRecord;
        /// <summary>
        /// The connection string actually used: after the [name] lookup, the app-setting mapping,
        /// {pwd} replacement and an appended PWD part.
        /// </summary>
        private string sc = "";
        /// <summary>
        /// The SELECT TOP 1 query built in CreateChildControls; the update and delete handlers
        /// reuse it to refill the current row through a data adapter.
        /// </summary>
        private string qry = "";
        /// <summary>
        /// Holds only the WHERE clause once CreateChildControls has run; the update handler
        /// prefixes it with UPDATE table SET or replaces it with an INSERT, and the delete handler
        /// prefixes DELETE FROM.
        /// </summary>
        private string updateQry = "";
        /// <summary>
        /// The matched lookup column name per column, keeping its % prefix for checkbox lists. A
        /// non-empty entry tells the update loop to read the dropdown or checkbox list; a lookup
        /// that failed to load is cleared here so its fallback textbox is read instead.
        /// </summary>
        private string[] lookups = new string[99];
        /// <summary>
        /// The option text after the first single slash of each field spec; an M prefix is removed
        /// from it once the multi-line sizes have been read.
        /// </summary>
        private string[] fieldOptions;
        /// <summary>
        /// The SQL column expression per field without its ! or * prefix; an expression like X AS Y
        /// is cut back to X by the update handler before it goes into SET.
        /// </summary>
        private string[] columnNames;
        /// <summary>
        /// Table name from the property, template file, cache or tile querystring; it is
        /// concatenated into every statement as it stands.
        /// </summary>
        private string dbTable = "";
        /// <summary>
        /// The lowercased connection string, taken before {pwd} is replaced and before PWD is
        /// appended; only its prefix and its uid= and ;pwd= content are tested.
        /// </summary>
        private string connLower = "";
        /// <summary>
        /// Trace HTML collected through the request and written by RenderContents at the end when
        /// tracing is on.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// Text after the first colon of each field spec, shown under the field's control as an
        /// aeformcomment paragraph.
        /// </summary>
        private string[] description;
        private string cssStyle = "";
        /// <summary>
        /// Set after an update or delete click; RenderContents then writes the window-close script
        /// in dialogs and the completion message.
        /// </summary>
        private bool buttonClicked = false;
        /// <summary>
        /// ID of the most recently created required checkbox; only that one is tested by the client
        /// validateCheckBox function written in RenderContents.
        /// </summary>
        private string mandatoryCheckbox = "";
        /// <summary>
        /// Script collected from the javascript option and in RenderContents; every ¦ in it is
        /// turned into | when it is written, which lets the option text carry a pipe that the
        /// options split would otherwise cut.
        /// </summary>
        private string javaScript = "";
        /// <summary>
        /// True whenever the querystring contains IsDlg, whatever its value; it controls dialog
        /// styles, dialog-closing scripts and the close and cancel buttons.
        /// </summary>
        private bool isDlg = false;
        /// <summary>
        /// Copied from the ExplicitUpdate setting or its overrides; the update handler forces it to
        /// true for OLE DB and ODBC in mode 1.
        /// </summary>
        private bool explicitUpdate = false;
        /// <summary>
        /// True when the arguments came from the cache through a key parameter; then no
        /// WebPartManager is consulted and OnPreRender does nothing.
        /// </summary>
        private bool isAspxDialog = false;
        /// <summary>
        /// Set by addnew=2: after each insert the controls are blanked, and RenderContents renders
        /// the form again even on a postback.
        /// </summary>
        private bool addNewStandalone = false;
        private bool isDisabled = false;
        private string storedProcedure = "";
        private string idColumn = "";
        private bool autoSubmit = false;
        private bool embeddedEdit = false;
        /// <summary>
        /// The record ID from the querystring or from the id and recid options; any non-empty value
        /// puts the form into update mode.
        /// </summary>
        private string recID = "";
        private bool hasTabs = false;
        /// <summary>
        /// Tab names in order of their [[Name]] markers in the field list; the first tab is shown
        /// and the others start hidden.
        /// </summary>
        private ArrayList Sections = new ArrayList();
        private string tabCss = "padding:4px;width:100px;border:1px solid silver;text-align:center;color:black";
        private string tabActiveCss = "padding:4px;width:100px;border:1px solid silver;border-bottom:1px solid white;text-align:center;color:black";
        /// <summary>
        /// With refreshpage=1 a successful update reloads the page with aeupdated=1 in the
        /// querystring.
        /// </summary>
        private bool refreshPage = false;
        /// <summary>
        /// A site;list;item;field=value;... description of a SharePoint list item that the update
        /// handler writes after the database update.
        /// </summary>
        private string updateList = "";
        /// <summary>
        /// Holds a cascading parent and child combo; when OnInit had to create the ScriptManager,
        /// partial rendering is off and the panel's postbacks reload the whole page.
        /// </summary>
        protected UpdatePanel updatePanel = new UpdatePanel();
        private LiteralControl panelContent = new LiteralControl();
        private Label panelTrace = new Label();

        /// <summary>
        /// Defaults to true; closedialog with any value other than 1 keeps the dialog open after
        /// update, delete and cancel.
        /// </summary>
        private bool closeDialog = true;
        /// <summary>
        /// The character that marks a typed number as money in the explicit update and that picks
        /// the decimal validator pattern; with a dot, group commas are also removed from displayed
        /// decimals.
        /// </summary>
        private string decimalPoint = ".";
        /// <summary>
        /// Client ID of the textbox that receives the asset picker's result; a non-empty value
        /// makes the part load and configure the picker scripts.
        /// </summary>
        private string assetPathClientID = "";
        private string completionMessage = "";
        /// <summary>
        /// Names of list fields that the updateList step fills with the current user as ID;#Name.
        /// </summary>
        private string listAuthor = "";
        private string listEditor = "";
        private ScriptManager scriptManager;
        /// <summary>
        /// HTML placed between a cascade parent and its child combo and between their names in the
        /// child's label; the value &amp;nbsp; switches the label to Parent / Child form.
        /// </summary>
        private string cascadeSeparator = "<p style='margin-top:10px'>";
        /// <summary>
        /// Index of the combo that has a dependent child, or -1 when there is none; while it is not
        /// -1 the update handler does not stop on an invalid page.
        /// </summary>
        private int cascadeParent = -1;
        /// <summary>
        /// The child combo's lookup SQL with its {v} placeholder, rerun by the cascade handler
        /// whenever the parent selection changes.
        /// </summary>
        private string cascadeSQL = "";
        /// <summary>
        /// Column index and control ID of the last Duration picker; validateDuration in
        /// RenderContents reads the hours and minutes boxes of that picker only.
        /// </summary>
        private int dtcDurationId;
        private string dtcDurationName = "";
        /// <summary>
        /// Logging is switched on by log=1, which also sets logPath to aelog.txt in the mapped
        /// _layouts folder.
        /// </summary>
        private bool logging = false;
        private string logPath = "";
        /// <summary>
        /// Output parameter names for the stored procedure; after the call spReturnMessage and
        /// spRedirectParameters are overwritten with the returned texts.
        /// </summary>
        private string spReturnCode = "";
        private string spReturnMessage = "";
        private string spRedirectParameters = "";
        /// <summary>
        /// Hidden field that carries updated from an update postback into a later Close postback.
        /// </summary>
        private HiddenField updateState;
        /// <summary>
        /// Set by embedded=2; like embedded=1 it hides the cancel button and makes Retry reload the
        /// request URL as it is.
        /// </summary>
        private bool embeddedMess = false;
        /// <summary>
        /// The password in use, kept so HidePassword can mask it in trace output.
        /// </summary>
        private string connPassword = "";

        /// <summary>
        /// Set by trace=2; adds the raw stored value of each column to the trace.
        /// </summary>
        private bool fullTrace = false;
        /// <summary>
        /// True when the querystring has a wp parameter; tile mode accepts some settings and a
        /// license key from the querystring.
        /// </summary>
        private bool isTile = false;
        /// <summary>
        /// True when an ifr parameter is present; RenderContents then resizes the host page's
        /// iframe to fit this part.
        /// </summary>
        bool isSPFx = false;
        /// <summary>
        /// Major build version of the farm; it picks the hive folder for License.txt and adds
        /// button styles in dialogs above version 14.
        /// </summary>
        private int SPVersion;
        /// <summary>
        /// True when the cache key is MyWebpart; after each button the page navigates back to the
        /// Source parameter instead of closing a dialog.
        /// </summary>
        private bool spfx = false;

        #region Ribbon & 'New' Option

        // web part ribbon editor area

        public override EditorPartCollection CreateEditorParts()
        {
            // Returns a collection holding a single MyEditor part; deriving the editor ID from
            // this web part's ID keeps it distinct when several instances sit on one page.
            ArrayList editors = new ArrayList();
            MyEditor editor = new MyEditor();
            editor.ID = this.ID + "_editorPart";
            editors.Add(editor);
            EditorPartCollection editorPartCollection = new EditorPartCollection(editors);
            return editorPartCollection;
        }

        /// <summary>
        /// Appends one line, prefixed AESE and the current time without a date, to the file at
        /// logPath, opened in append mode, under elevated privileges. It does nothing while the log
        /// option is off, and logging and logPath are both set in CreateChildControls.
        /// </summary>
        private void LogEvent(string message)
        {
            if (logging)
            {
                SPSecurity.CodeToRunElevated elevatedCode = new SPSecurity.CodeToRunElevated(delegate()
                {
                    var logStream=new System.IO.StreamWriter(logPath, true);
                    logStream.WriteLine("AESE " + DateTime.Now.ToLongTimeString() + ":" + message);
                    logStream.Close();
                });
                SPSecurity.RunWithElevatedPrivileges(elevatedCode);
            }
        }

        #endregion

        // a table or column name that can go into the SQL as it is
        private static bool IsPlainName(string name)
        {
            // Allows only word characters, dots and square brackets, at least one: dbo.[Orders]
            // passes, while an empty string, a space, a quote or a semicolon fails; null fails
            // before the pattern is tried.
            return name != null && System.Text.RegularExpressions.Regex.IsMatch(name, @"^[\w.\[\]]+$");
        }

        // the Source page to go back to, as a script string: a page on this site's host only, else none
        private static string BackSource()
        {
            // Source is resolved against the request URL so relative values work, and it is
            // rejected when missing, unparsable, not on a scheme starting with http, or on another
            // host. The original Source text is returned, JavaScript-string-encoded for the
            // single-quoted scripts the callers write.
            string source = HttpContext.Current.Request.QueryString["Source"];
            Uri back;
            if (source == null || !Uri.TryCreate(HttpContext.Current.Request.Url, source, out back) || !back.Scheme.StartsWith("http") || back.Host != HttpContext.Current.Request.Url.Host) return "";
            return HttpUtility.JavaScriptStringEncode(source);
        }

        // hide the connection password in trace output
        private string HidePassword(string text)
        {
            // Replaces every occurrence of the connection password with ***; the text is returned
            // unchanged when either is empty, so trace lines written before CreateChildControls
            // stores connPassword are not masked.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(connPassword)) return text;
            return text.Replace(connPassword, "***");
        }

        /// <summary>
        /// Refills the current row through a data adapter over qry, copies each control's value
        /// into that DataRow by column index and then either runs a parameterized statement or
        /// stored procedure, or lets the adapter update the DataSet. Afterwards it may update a
        /// SharePoint list item and then closes the dialog, shows a procedure message, redirects or
        /// reloads, depending on options and return code. Every failure is caught and reported in
        /// lit.
        /// </summary>
        protected void btnUpdateRecord_Click(Object sender, EventArgs e)
        {
            if (trace) dmp = dmp + "<hr><b>Submitting..</b><br>" + HidePassword(sc) + "<br>Query=" + qry+"<br>Page is valid="+Page.IsValid;
            if (trace) dmp=dmp+("<br>SP=" + storedProcedure);
            if (logging) { LogEvent("Submitting record:" + mode + "|" + Page.IsValid); };

            // An invalid page stops the update only when no cascading combo exists; with a cascade
            // parent the handler goes on even on an invalid page.
            if (!Page.IsValid && cascadeParent==-1) return;

            try
            {
                // update sql database
                DataRow dr=null;
                DataTable dt=null;
                DataSet ds=null;
                SqlDataAdapter da=null;
                SqlConnection conn=null;
                SqlCommand cmd = new SqlCommand();
                OleDbDataAdapter odbDataAdapter = null;
                OleDbConnection odbConnection = null;
                OleDbCommand odbCommand = null;
                OdbcDataAdapter odDataAdapter = null;
                OdbcConnection odConnection = null;
                OdbcCommand odCommand = null;

                // Names the provider branch for the rest of the method, sql, oledb or odbc,
                // decided by the same connLower prefixes that CreateChildControls used to read the
                // row.
                string providerType = "sql";

                
                // update SQL, OLE-DB, or ODBC table.
                if (connLower.StartsWith("provider="))
                {
                    // The adapter fills the row selected by qry, and the command builder lets the
                    // implicit path call Update; for OLE DB that path is reached only in add mode,
                    // because mode 1 forces the explicit statement below.
                    odbConnection = new OleDbConnection(sc);
                    odbDataAdapter = new OleDbDataAdapter(qry, odbConnection);
                    OleDbCommandBuilder odbDataAdapterBuilder = new OleDbCommandBuilder(odbDataAdapter);
                    ds = new DataSet();
                    odbDataAdapter.Fill(ds, dbTable);	
                    dt = ds.Tables[0];
                    odbCommand = new OleDbCommand();                    

                    // ole requires explicit updates
                    if (mode == 1) { explicitUpdate = true; }
                    
                    providerType = "oledb";
                    if (trace) dmp += "<li>Update OLE-DB";
                }
                else if (connLower.StartsWith("dsn=") || connLower.StartsWith("driver="))
                {
                    // ODBC mirrors the OLE DB branch: the row is filled over qry, and an existing
                    // row is always written with an explicit statement using ? placeholders.
                    odConnection = new OdbcConnection(sc);
                    odDataAdapter = new OdbcDataAdapter(qry, odConnection);
                    OdbcCommandBuilder dataAdapterBuilder = new OdbcCommandBuilder(odDataAdapter);
                    ds = new DataSet();
                    odDataAdapter.Fill(ds, dbTable);
                    dt = ds.Tables[0];
                    odCommand = new OdbcCommand();

                    // odbc requires explicit updates
                    if (mode == 1) { explicitUpdate = true; }
                    
                    providerType = "odbc";
                    if (trace) dmp += "<li>Update ODBC";
                }
                else
                {
                    // SqlClient serves any other connection string and is the only provider for
                    // which the implicit adapter update of an existing row and the stored
                    // procedure are used.
                    conn = new SqlConnection(sc);
                    da = new SqlDataAdapter(qry, conn);
                    SqlCommandBuilder dataAdapterBuilder = new SqlCommandBuilder(da);
                    ds = new DataSet();
                    da.Fill(ds, dbTable);
                    dt = ds.Tables[0];
                    cmd = new SqlCommand();
                }          

                string values = "";
                int returnCode=0;

                // Mode 1 edits the filled row, so Rows[0] throws when the WHERE clause no longer
                // matches; mode 2 creates a detached row that is added to the table only on the
                // implicit path. In mode 2 qry has no WHERE, so the fill serves only to give dt
                // its schema.
                if (mode == 1)
                {
                    dr = dt.Rows[0];
                }
                else if (mode == 2)
                {
                    dr = dt.NewRow();
                }

                // if an SQL stored procedure is specified then replace the {ID} and {column} placeholders and explicitly set the update to the sp instead.
                storedProcedure = storedProcedure.Replace("{" + idColumn + "}", recID);

                // iterate the columns to be inserted
                System.Collections.ArrayList ColumnNames = new System.Collections.ArrayList();
                // Column names and values in table order, kept for the updateList step, where a
                // field value naming a column is replaced by its posted value.
                System.Collections.ArrayList ColumnValues = new System.Collections.ArrayList();
                

                // iterate the update columns
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // t is the .NET type name recorded by CreateChildControls; it is null for the
                    // ID column and any column without a control, so none of the branches below
                    // touches those columns.
                    string t = ftypes[i];

                    // skip empty fields if specified so
                    bool updateEmpty = fieldOptions[i].ToLower().IndexOf("updateempty") > -1;

                    // numeric column type checks
                    bool IsNumeric = (t == "System.Int32" || t == "System.Single" || t == "System.Int16" || t == "System.Byte" || t == "System.Double" || t == "System.Decimal");

                    if (trace)
                    {
                        dmp = dmp + "<li>Update " + i + ":" + dt.Columns[i].ColumnName + " (" + t + ")=";
                    }

                    // v carries the value as text for the stored procedure placeholders and the
                    // explicit parameters; it stays empty for skipped columns.
                    string v = "";
                    // A non-empty lookups entry means the column was rendered as a dropdown or
                    // checkbox list; a lookup that failed to load was cleared and falls through to
                    // the textbox branch.
                    if (!string.IsNullOrEmpty(lookups[i]))
                    {
                        // update lookup column
                        if (lookups[i].StartsWith("%"))
                        {
                            // multichoice
                            for (int k = 0; k < chck[i].Items.Count; k++)
                            {
                                // Selected checkbox values are joined with commas, for example A
                                // and C selected gives A,C, and the joined string is stored in the
                                // column.
                                if (chck[i].Items[k].Selected)
                                {
                                    if (trace) dmp = dmp + chck[i].Items[k].Value + "|dsp=" + chck[i].Items[k].Selected;
                                    if (v.Length > 0) v += ",";
                                    v += chck[i].Items[k].Value;
                                }
                            }
                            dr[i] = v;
                        }
                        else
                        {
                            // The dropdown's selected value is used; a read-only lookup's dropdown
                            // is not on the page, so its value is the one CreateChildControls
                            // assigned while rebuilding the form, normally the stored value.
                            v = drop[i].SelectedValue;
                            if (trace) dmp = dmp + "|val=" + v;
                            if (logging) { LogEvent("Update "+ i + ":" + dt.Columns[i].ColumnName + " (" + t + ")=" + v); }
                            // An empty selection on a numeric column becomes DBNull instead of an
                            // empty string.
                            if (IsNumeric)
                            {
                                if (!string.IsNullOrEmpty(v))
                                    dr[i] = v;
                                else
                                {
                                    dr[i] = DBNull.Value;
                                    if (trace) dmp += "|numeric null";
                                }
                            }
                            else
                            {
                                dr[i] = v;
                            }
                        }

                        // handle explicit updates (the standard way by now)
                        if (explicitUpdate)
                        {
                            // A column written as X AS Y in the field list is cut back to X,
                            // because the alias is not a column that SET or INSERT can address.
                            string columnName = columnNames[i];
                            if (columnName.Contains(" AS "))
                            {
                                int p = columnName.IndexOf(" AS ");
                                columnName = columnName.Substring(0, p);
                            }
                            // Lookup values always travel as NVarChar or LongVarWChar text,
                            // numeric column or not, and the database converts them.
                            if (providerType == "sql")
                            {
                                SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.NVarChar);
                                cmd.Parameters.Add(prm);
                                prm.Value = v;
                            }
                            else if (providerType == "oledb")
                            {
                                OleDbParameter prm = new OleDbParameter("@col" + i, OleDbType.LongVarWChar);
                                odbCommand.Parameters.Add(prm);
                                prm.Value = v;
                            }
                            else if (providerType == "odbc")
                            {
                                // ODBC parameters are positional and named after the column; the
                                // placeholder appended below is ?, and adding parameter and
                                // placeholder in the same pass keeps them in the same order.
                                OdbcParameter prm = new OdbcParameter(columnName, OdbcType.NVarChar);
                                odCommand.Parameters.Add(prm);
                                prm.Value = v;
                            }
                            // values collects col=@colN pairs, N being the column index, so the
                            // numbering has gaps where columns are skipped; it becomes the SET
                            // list, or is split for an INSERT.
                            if (!string.IsNullOrEmpty(values)) values += ",";
                            if (providerType == "odbc")
                            {
                                values += columnName + "=?";
                            }
                            else
                            {
                                values += columnName + "=@col" + i;
                            }
                        }

                        // in case of 'add new' blank out the combobox
                        if (addNewStandalone) drop[i].SelectedIndex = 0;
                    }
                    else if (t == "System.String" || IsNumeric)
                    {
                        // A textbox value is written only when it is non-empty or the field has
                        // the updateempty option; otherwise the column stays out of the statement
                        // and keeps its stored value.
                        v = tbox[i].Text;
                        if (!string.IsNullOrEmpty(v) || updateEmpty)
                        {
                            // Text columns: an empty value with updateempty becomes DBNull,
                            // anything else is stored as typed.
                            if (!IsNumeric)
                            {
                                if (string.IsNullOrEmpty(v))
                                    dr[i] = DBNull.Value;
                                else
                                    dr[i] = v;

                                if (explicitUpdate)
                                {
                                    string columnName = columnNames[i];
                                    if (columnName.Contains(" AS "))
                                    {
                                        int p = columnName.IndexOf(" AS ");
                                        columnName = columnName.Substring(0, p);
                                    }
                                    if (providerType == "sql")
                                    {
                                        SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.NVarChar);
                                        cmd.Parameters.Add(prm);
                                        prm.Value = v;
                                    }
                                    else if (providerType == "oledb")
                                    {
                                        OleDbParameter prm = new OleDbParameter("@col" + i, OleDbType.LongVarWChar);
                                        odbCommand.Parameters.Add(prm);
                                        prm.Value = v;
                                    }
                                    else if (providerType == "odbc")
                                    {
                                        OdbcParameter prm = new OdbcParameter(columnName, OdbcType.NVarChar);
                                        odCommand.Parameters.Add(prm);
                                        prm.Value = v;
                                    }

                                    if (!string.IsNullOrEmpty(values)) values += ",";
                                    if (providerType == "odbc")
                                    {
                                        values += columnName + "=?";
                                    }
                                    else
                                    {
                                        values += columnName + "=@col" + i;
                                    }
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(v) || updateEmpty)
                                {
                                    string val = "";
                                    bool valuenull = false;
                                    if (string.IsNullOrEmpty(v))
                                    { dr[i] = DBNull.Value; valuenull = true; }
                                    else
                                    {
                                        val = v;
                                        if (trace) dmp = dmp + val + "|";
                                        dr[i] = val;
                                    }

                                    // SQL direct update only
                                    if (explicitUpdate)
                                    {
                                        // ismoney depends only on whether the text contains
                                        // decimalPoint and is checked before the column type:
                                        // 12.50 goes as Money even in a Decimal column, 12 in a
                                        // Decimal column goes as Decimal, and 7 in an Int, Single
                                        // or Double column goes as Int.
                                        bool ismoney = val.Contains(decimalPoint);
                                        if (trace) dmp += "|money=" + ismoney;
                                        string columnName = columnNames[i];
                                        if (columnName.Contains(" AS "))
                                        {
                                            int p = columnName.IndexOf(" AS ");
                                            columnName = columnName.Substring(0, p);
                                        }
                                        if (providerType == "sql")
                                        {
                                            // numeric field
                                            if (ismoney)
                                            {
                                                // decimal value with money type
                                                SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.Money);
                                                cmd.Parameters.Add(prm);
                                                if (valuenull)
                                                {
                                                    prm.Value = DBNull.Value;
                                                }
                                                else
                                                {
                                                    prm.Value = val;
                                                }
                                            }
                                            else if (t == "System.Decimal")
                                            {
                                                // decimal field
                                                SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.Decimal);
                                                cmd.Parameters.Add(prm);
                                                if (valuenull)
                                                {
                                                    prm.Value = DBNull.Value;
                                                }
                                                else
                                                {
                                                    if (trace) dmp = dmp + "|DecimalValue=" + decimal.Parse(val) + "|";
                                                    // decimal.Parse reads val with the server's current
                                                    // culture.
                                                    prm.Value = decimal.Parse(val);
                                                }
                                            }
                                            else
                                            {
                                                // integer or float field
                                                SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.Int);
                                                cmd.Parameters.Add(prm);
                                                if (valuenull)
                                                {
                                                    prm.Value = DBNull.Value;
                                                }
                                                else
                                                {
                                                    prm.Value = val;
                                                }
                                            }
                                        }
                                        else if (providerType == "oledb")
                                        {
                                            // OLE DB numeric values are sent as Integer whatever
                                            // the column type.
                                            OleDbParameter prm = new OleDbParameter("@col" + i, OleDbType.Integer);
                                            odbCommand.Parameters.Add(prm);
                                            prm.Value = val;
                                        }
                                        else if (providerType == "odbc")
                                        {
                                            if (trace) dmp += "/int";
                                            // ODBC numeric values are sent as Numeric, named after
                                            // the column and matched to a ? placeholder.
                                            OdbcParameter prm = new OdbcParameter(columnName, OdbcType.Numeric);
                                            odCommand.Parameters.Add(prm);
                                            prm.Value = val;
                                        }

                                        if (!string.IsNullOrEmpty(values)) values += ",";
                                        if (providerType == "odbc")
                                        {
                                            values += columnName + "=?";
                                        }
                                        else
                                        {
                                            values += columnName + "=@col" + i;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (trace && string.IsNullOrEmpty(tbox[i].Text)) dmp += "empty, no update because input value is empty, data base value remains: ";
                        }
                        // in case of 'add new' blank out the textbox
                        if (addNewStandalone) tbox[i].Text = "";
                    }
                    else if (t == "System.Boolean")
                    {
                        // Checkboxes are always written, checked or not, because there is no empty
                        // state to skip.
                        v = "" + cbox[i].Checked;
                        dr[i] = cbox[i].Checked;

                        // explicit update
                        if (explicitUpdate)
                        {
                            string columnName = columnNames[i];
                            if (columnName.Contains(" AS "))
                            {
                                int p = columnName.IndexOf(" AS ");
                                columnName = columnName.Substring(0, p);
                            }
                            if (providerType == "sql")
                            {
                                SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.Bit);
                                cmd.Parameters.Add(prm);
                                prm.Value = cbox[i].Checked;
                            }
                            else if (providerType == "oledb")
                            {
                                OleDbParameter prm = new OleDbParameter("@col" + i, OleDbType.Boolean);
                                odbCommand.Parameters.Add(prm);
                                prm.Value = cbox[i].Checked;
                            }
                            else if (providerType == "odbc")
                            {
                                if (trace) dmp += "/int";
                                OdbcParameter prm = new OdbcParameter(columnName, OdbcType.Bit);
                                odCommand.Parameters.Add(prm);
                                prm.Value = cbox[i].Checked;
                            }

                            if (!string.IsNullOrEmpty(values)) values += ",";
                            if (providerType == "odbc")
                            {
                                values += columnName + "=?";
                            }
                            else
                            {
                                values += columnName + "=@col" + i;
                            }
                        }
                    }
                    else if (t == "System.TimeSpan")
                    {
                        // only the SQL provider supports SQL time fields
                        if (providerType == "sql" && explicitUpdate)
                        {
                            // Time columns are written only through SqlClient with an explicit
                            // statement; otherwise nothing is assigned and the stored time stays
                            // as it is. An empty textbox becomes DBNull.
                            string columnName = columnNames[i];
                            if (columnName.Contains(" AS "))
                            {
                                int p = columnName.IndexOf(" AS ");
                                columnName = columnName.Substring(0, p);
                            }
                            SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.Time);
                            cmd.Parameters.Add(prm);
                            v = tbox[i].Text;
                            if (string.IsNullOrEmpty(v))
                                prm.Value = DBNull.Value;
                            else
                                prm.Value = v;

                            if (!string.IsNullOrEmpty(values)) values += ",";
                            values += columnName + "=@col" + i;
                        }
                    }
                    else if (t == "System.DateTime")
                    {
                        // An error in one date column is caught here and added to lit, and the
                        // loop goes on with the next column.
                        try
                        {
                            if (trace) dmp = dmp + "|isDateEmpty:" + dtc[i].IsDateEmpty + "|isReadOnly:" + fields[i].StartsWith("!");
                            // A date is written when a date was picked, with updateempty, for a
                            // read-only field (its ! prefix is still on fields[i]), for a
                            // {timestamp} preset and for a Duration field; an empty optional date
                            // otherwise keeps its stored value.
                            if (!dtc[i].IsDateEmpty || updateEmpty || fields[i].StartsWith("!") || preset[i] == "{timestamp}" || fieldOptions[i] == "Duration")
                            {
                                // set db field to DEFAULT GETDATE() by feeding DBNull
                                bool storeAsDate = false;
                                // The Duration picker's hours and minutes are added to the date
                                // and time of the picker in the previous column, so a duration
                                // field must directly follow its start field: start 08:30 plus
                                // duration 01:15 stores 09:45 on the start's date.
                                if (fieldOptions[i] == "Duration")
                                {
                                    // calc duration from start time
                                    DateTime st = dtc[i].SelectedDate;
                                    int h = st.Hour;
                                    int m = st.Minute;
                                    DateTime et = dtc[i - 1].SelectedDate;
                                    et = et.AddHours(h);
                                    DateTime td = et.AddMinutes(m);
                                    dr[i] = td.ToShortDateString() + " " + td.ToShortTimeString();
                                }
                                else if (dtc[i].IsDateEmpty && updateEmpty != false)
                                {
                                    // An empty date with updateempty stores DBNull, and
                                    // storeAsDate makes the explicit SqlClient parameter DBNull as
                                    // well.
                                    dr[i] = DBNull.Value;
                                    storeAsDate = true;
                                }
                                else
                                {
                                    if (trace) dmp = dmp + "(" + dtc[i].DateOnly + ")";
                                    // A {now} preset or a picker showing time stores date and
                                    // short time; {timestamp} stores the current server time with
                                    // seconds instead of the picked value; other dates store the
                                    // date only. All are strings in the server's culture format.
                                    if (preset[i] == "{now}" || dtc[i].DateOnly == false)
                                    {
                                        dr[i] = dtc[i].SelectedDate.ToShortDateString() + " " + dtc[i].SelectedDate.ToShortTimeString();
                                    }
                                    else if (preset[i] == "{timestamp}")
                                    {
                                        dr[i] = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                                    }
                                    else
                                    {
                                        dr[i] = dtc[i].SelectedDate.ToShortDateString();
                                    }
                                }
                                // The stored text, not the picker, supplies v for the procedure
                                // placeholders.
                                v = dr[i].ToString();
                                // append update to query if explicit update is chosen
                                if (explicitUpdate)
                                {
                                    string columnName = columnNames[i];
                                    if (columnName.Contains(" AS "))
                                    {
                                        int p = columnName.IndexOf(" AS ");
                                        columnName = columnName.Substring(0, p);
                                    }
                                    if (providerType == "sql")
                                    {
                                        SqlParameter prm = new SqlParameter("@col" + i, SqlDbType.DateTime);
                                        cmd.Parameters.Add(prm);
                                        if (storeAsDate)
                                        {
                                            prm.Value = DBNull.Value;
                                        }
                                        else
                                        {
                                            prm.Value = dr[i];
                                        }
                                    }
                                    else if (providerType == "oledb")
                                    {
                                        OleDbParameter prm = new OleDbParameter("@col" + i, OleDbType.Date);
                                        odbCommand.Parameters.Add(prm);
                                        prm.Value = dr[i];
                                    }
                                    else if (providerType == "odbc")
                                    {
                                        OdbcParameter prm = new OdbcParameter(columnName, OdbcType.DateTime);
                                        odCommand.Parameters.Add(prm);
                                        prm.Value = dr[i];
                                    }

                                    if (!string.IsNullOrEmpty(values)) values += ",";
                                    if (providerType == "odbc")
                                    {
                                        values += columnName + "=?";
                                    }
                                    else
                                    {
                                        values += columnName + "=@col" + i;
                                    }
                                }
                            }
                            // empty date combo and dropdown if from standalone-new-page option
                            if (addNewStandalone) dtc[i].ClearSelection();
                        }
                        catch (Exception exc)
                        {
                            lit += "<br>DateTime Update Error: " + exc.Message;
                        }
                    }
                    // replace value placeholders in the optional stored procedure
                    storedProcedure = storedProcedure.Replace("{" + dt.Columns[i].ColumnName + "}", v);

                    // Trace only: the value assigned to the row and whether updateempty was set.
                    if (trace) dmp+=dr[i] + (updateEmpty?", option: update empty":"");

                    // columns and value list for update List
                    ColumnNames.Add(dt.Columns[i].ColumnName);
                    // For updateList the date is taken from the picker in sortable
                    // yyyy-MM-ddTHH:mm:ss form rather than from the culture-formatted string in
                    // the row.
                    if (t == "System.DateTime")
                        ColumnValues.Add(String.Format("{0:s}", dtc[i].SelectedDate));
                    else
                        ColumnValues.Add(dr[i]);
                }
                // From here the collected values are written either as one explicit statement or
                // through the adapter.
                if (explicitUpdate)
                {
                    // execute explicit update using sql parameters to protect against sql injections
                    if (mode == 1)
                    {
                        // updateQry held only the WHERE clause, so this yields UPDATE table SET
                        // a=@col1,b=@col3 WHERE ID=42, or the full condition of a ! ID column.
                        updateQry = "UPDATE " + dbTable + " SET " + values + updateQry;                        
                    }
                    else
                    {
                        // new item/row
                        string columns = "";
                        // For an insert the pairs are split at the first = into a column list and
                        // a placeholder list: Name=@col1,Qty=@col3 becomes INSERT INTO table
                        // (Name,Qty) VALUES (@col1,@col3).
                        string vals = "";
                        foreach (string s in values.Split(','))
                        {
                            if (columns.Length > 0)
                            {
                                columns += ",";
                                vals += ",";
                            }
                            int p = s.IndexOf("=");
                            columns += s.Substring(0, p);
                            vals += s.Substring(p + 1);
                        }
                        updateQry = "INSERT INTO " + dbTable + " (" + columns + ") VALUES (" + vals + ")";
                    }

                    if (trace) dmp = dmp + "<li>Update Query=" + updateQry;

                    try
                    {
                        if (providerType == "sql")
                        {
                            conn.Open();
                            // A configured stored procedure replaces the built statement; its
                            // parameters come from the procedure text and the @colN parameters
                            // collected in cmd are not used.
                            if (!string.IsNullOrEmpty(storedProcedure))
                            {
                                if (trace) dmp += "<li>Stored Proc=";
                                // The first ;-separated part is the procedure name; every later
                                // part with = after its first character becomes a string
                                // parameter. Example usp_Save;@id=42;@name=Ann calls usp_Save with
                                // @id 42 and @name Ann.
                                string[] parameterList = storedProcedure.Split(';');
                                SqlCommand scmd = new SqlCommand();
                                scmd.Connection = conn;
                                scmd.CommandType = CommandType.StoredProcedure;
                                scmd.CommandText = parameterList[0];
                                if (trace) dmp += parameterList[0];
                                for (int pp = 1; pp < parameterList.Length; pp++)
                                {
                                    int n = parameterList[pp].IndexOf("=");
                                    if (n > 0)
                                    {
                                        string parm = parameterList[pp].Substring(0, n).Trim();
                                        string parmvalue = parameterList[pp].Substring(n + 1).Trim();
                                        if (trace) dmp += "|" + parm + "=" + parmvalue;
                                        scmd.Parameters.Add(new SqlParameter(parm, parmvalue));
                                    }
                                }
                                // With spreturncode set, an Int output parameter named @ plus that
                                // value is added; a 255-character message output is added when
                                // spreturnmessage starts with @, and a redirect output when
                                // spredirect is set.
                                if (!string.IsNullOrEmpty(spReturnCode))
                                {
                                    string returnParm = "@" + spReturnCode;
                                    if (trace) dmp += "<br>retParm=" + spReturnCode;
                                    SqlParameter rc = new SqlParameter(returnParm, SqlDbType.Int);
                                    rc.Direction = ParameterDirection.Output;
                                    scmd.Parameters.Add(rc);
                                    bool handleMessage = !string.IsNullOrEmpty(spReturnMessage) && spReturnMessage.StartsWith("@");
                                    if (handleMessage)
                                    {
                                        if (trace) dmp += "<br>retMessParm=" + spReturnMessage;
                                        SqlParameter rcm = new SqlParameter(spReturnMessage, SqlDbType.VarChar, 255);
                                        rcm.Direction = ParameterDirection.Output;
                                        scmd.Parameters.Add(rcm);
                                    }
                                    bool handleRedirect = !string.IsNullOrEmpty(spRedirectParameters);
                                    if (handleRedirect)
                                    {
                                        if (trace) dmp += "<br>redirParm=" + spRedirectParameters;
                                        SqlParameter rrp = new SqlParameter(spRedirectParameters, SqlDbType.VarChar, 255);
                                        rrp.Direction = ParameterDirection.Output;
                                        scmd.Parameters.Add(rrp);
                                    }

                                    // execute the stored proc and retrieve output returncode, message and redirect parameters
                                    scmd.ExecuteNonQuery();
                                    // The return code is cast straight to int, so a procedure that
                                    // leaves it unset makes the cast throw, which the catch below
                                    // records. The message and redirect fields are then
                                    // overwritten with the returned texts, which is why their
                                    // names are read before this point.
                                    returnCode = (int)scmd.Parameters[returnParm].Value;
                                    if (trace) dmp += "<br>rc=" + returnCode;
                                    if (handleMessage)
                                    {
                                        spReturnMessage = (string)scmd.Parameters[spReturnMessage].Value;
                                        if (trace) dmp += "<br>rmess=" + spReturnMessage;
                                    }
                                    if (handleRedirect)
                                    {
                                        spRedirectParameters = (string)scmd.Parameters[spRedirectParameters].Value;
                                        if (trace) dmp += "<br>redirParms=" + spRedirectParameters;
                                    }
                                }
                                else
                                {
                                    // Without a return code option the procedure is executed and
                                    // returnCode stays 0.
                                    scmd.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // Without a stored procedure the parameters gathered in the loop
                                // are bound to the built statement.
                                cmd.Connection = conn;
                                cmd.CommandText = updateQry;
                                cmd.ExecuteNonQuery();
                            }
                            conn.Close();
                        }
                        else if (providerType == "oledb")
                        {
                            // OLE DB and ODBC ignore the stored procedure option and always run
                            // the built statement.
                            odbConnection.Open();
                            odbCommand.Connection = odbConnection;
                            odbCommand.CommandText = updateQry;
                            odbCommand.ExecuteNonQuery();
                            odbConnection.Close();
                        }
                        else if (providerType == "odbc")
                        {
                            odConnection.Open();
                            odCommand.Connection = odConnection;
                            odCommand.CommandText = updateQry;
                            odCommand.ExecuteNonQuery();
                            odConnection.Close();
                        }
                    }
                    catch (Exception exc)
                    {
                        // The error is only recorded here; the updateList step and the closing
                        // logic after this block still run.
                        lit += "<br>SQL Explicit Update Error: " + exc.Message;
                        if (trace) dmp += "<li>" + exc.StackTrace;
                    }
                    finally
                    {
                        // Closing again in finally covers the exception case; Close on an already
                        // closed connection does nothing.
                        if (providerType == "sql")
                        {
                            conn.Close();
                        }
                        else if (providerType == "oledb")
                        {
                            odbConnection.Close();
                        }
                        else if (providerType == "odbc")
                        {
                            odConnection.Close();
                        }
                    }
                }
                else
                {
                    // implicit database update from the DataSet using the data Adapter
                    if (mode == 2) dt.Rows.Add(dr);
                    // Implicit path: the new row is added so the adapter issues an INSERT through
                    // the command builder, and an edited row makes it issue an UPDATE; generating
                    // that UPDATE needs the SELECT to return key column information.
                    if (providerType == "oledb")
                    {
                        odbDataAdapter.Update(ds, dbTable);
                    }
                    else if (providerType == "odbc")
                    {
                        odDataAdapter.Update(ds, dbTable);
                    }
                    else
                    {
                        da.Update(ds, dbTable);
                    }
                }

                // provide an update button which triggers updating a list
                if (!string.IsNullOrEmpty(updateList))
                {
                    // updateList is site;list;item;field=value;...; the parts are read by
                    // position, so the first three must always be present.
                    string[] updateParms = updateList.Split(';');

                    string siteUrl = SPContext.Current.Site.Url;
                    // An empty first part keeps the current site collection URL.
                    if (!string.IsNullOrEmpty(updateParms[0])) siteUrl = updateParms[0];

                    // The list item is written with elevated privileges; the web is opened by the
                    // current web's ID inside the chosen site.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(siteUrl))
                        {
                            SPWeb web = site.OpenWeb(SPContext.Current.Web.ID);
                            web.AllowUnsafeUpdates = true;
                            // The list is found by its title in that web.
                            SPList list = web.Lists[updateParms[1]];
                            if (trace) dmp += "<li>UpdateList URL=" + list.ParentWebUrl;
                            string id = updateParms[2];
                            // {id} takes the item querystring parameter, int.Parse throws when
                            // that is missing or not a number, and an item chosen this way is then
                            // checked against the current user's edit rights.
                            if (id == "{id}") id = HttpContext.Current.Request.QueryString["item"];
                            SPListItem lsti = list.GetItemById(int.Parse(id));
                            // an item chosen in the querystring is only updated with the user's own rights on it
                            if (updateParms[2] == "{id}" && !lsti.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.EditListItems)) throw new UnauthorizedAccessException("UpdateList: no rights on item " + id);
                            // Each later part is field=value: {uid} gives the login name, {user}
                            // the display name, {now} the server time, and the name of a posted
                            // column gives that column's value; anything else is written
                            // literally. Example Status=Done;Owner={user};Amount=Qty sets Owner to
                            // the user's name and Amount to the posted Qty.
                            for (int i = 3; i < updateParms.Length; i++)
                            {
                                int p = updateParms[i].IndexOf("=");
                                if (p > 0)
                                {
                                    string fld = updateParms[i].Substring(0, p);
                                    string val = updateParms[i].Substring(p + 1);
                                    if (val == "{uid}")
                                    {
                                        val = HttpContext.Current.User.Identity.Name.ToString();
                                    }
                                    else if (val == "{user}")
                                    {
                                        val = SPContext.Current.Web.CurrentUser.Name;
                                    }
                                    else if (val == "{now}")
                                    {
                                        val = DateTime.Now.ToString();
                                    }
                                    else
                                    {
                                        // find value in posted columns
                                        int n = ColumnNames.IndexOf(val);
                                        if (n >= 0)
                                        {
                                            val = ColumnValues[n].ToString();
                                        }
                                    }
                                    if(trace)	
                                    {
                                        dmp += "<br>- " + fld + "=" + val;
                                    }
                                    lsti[fld] = val;     
                                }
                            }

                            // try updating author and editor fields if specified
                            if (!string.IsNullOrEmpty(listAuthor) || !string.IsNullOrEmpty(listEditor))
                            {
                                try
                                {
                                    if (trace) dmp += "<br>adding Author:";
                                    SPUser user = SPContext.Current.Web.CurrentUser;
                                    if (user != null)
                                    {
                                        // Author and editor fields get the current user as
                                        // ID;#Name, the text form of a user lookup value.
                                        if (!string.IsNullOrEmpty(listAuthor)) lsti[listAuthor] = user.ID + ";#" + user.Name;
                                        if (!string.IsNullOrEmpty(listEditor)) lsti[listEditor] = user.ID + ";#" + user.Name;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    dmp += "<br>Author Error: " + exc.Message;
                                }
                            }
                            // An exception from the item update leaves the elevated block and is
                            // reported by the outer catch as SQL Update Error.
                            lsti.Update();
                        }
                    });
                }

                // prevent btnCancel / Close from the editform to bypass the AutoSubmit
                buttonClicked=true;
                // The hidden field carries updated into the next postback, so a later Close
                // reports a change to the dialog caller.
                updateState.Value="updated";

                // close dialog box if desired
                HttpContext context = HttpContext.Current;
                // Exit order: an SPFx caller is sent back to Source; a dialog closes with result 1
                // when not tracing, closeDialog is on and the procedure returned 0; otherwise
                // return codes 1 to 3 show a message or redirect, and refreshPage reloads.
                if (spfx)
                {
                    string source = BackSource();
                    context.Response.Write("<script type='text/javascript'>window.location.href='" + source + "';</script>");
                }
                else if (isDlg && !trace && closeDialog && returnCode==0)
                {
                    // commitPopup(1) closes the SharePoint dialog with result 1, and Response.End
                    // stops the page so nothing else is rendered.
                    context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>");
                    context.Response.Flush();
                    context.Response.End();
                }
                else if (returnCode == 1)
                {
                    // Retry goes to the current path and query on the web's own host, the web URL
                    // combined with the request path.
                    string redirUrl = new Uri(new Uri(SPContext.Current.Web.Url), HttpContext.Current.Request.Url.PathAndQuery).AbsoluteUri;   // the web's host, the request's path
                    // Embedded forms retry on the request URL exactly as it arrived.
                    if (embeddedEdit || embeddedMess) redirUrl = HttpContext.Current.Request.Url.AbsoluteUri;
                    lit += "<div style='padding:20px' class=aeformmessage>" + spReturnMessage + "<p style='text-align:right'><button class='UserButton aebutton' type='button' onclick='window.location.href=\"" + HttpUtility.JavaScriptStringEncode(redirUrl) + "\"'>Retry</button></p></div>";
                }
                else if (returnCode == 2)
                {
                    // Return code 2 appends the procedure's redirect text right after the path, so
                    // that text must open the querystring itself: ?ID=5 gives
                    // page.aspx?ID=5&IsDlg=1.
                    string redirUrl = HttpContext.Current.Request.Url.AbsolutePath + spRedirectParameters + "&IsDlg=1";
                    HttpContext.Current.Response.Redirect(redirUrl);
                }
                else if (returnCode == 3)
                {
                    // Return code 3 shows the procedure message with an OK button that closes the
                    // modal dialog.
                    lit += "<div style='padding:20px' class=aeformmessage>" + spReturnMessage + "<p style='text-align:right'><button class='UserButton aebutton' type='button' onclick='window.frameElement.commonModalDialogClose(1,\"text\");'>OK</button></p></div>";
                }
                else if (refreshPage)
                {
                    // refreshPage reloads with aeupdated=1, joined with & or ? depending on
                    // whether a query exists; btnClose_Click reads that flag.
                    string redir = HttpContext.Current.Request.Url.AbsoluteUri;
                    if (redir.Contains("?"))
                    {
                        redir += "&aeupdated=1";
                    }
                    else
                    {
                        redir += "?aeupdated=1";
                    }
                    HttpContext.Current.Response.Redirect(redir);
                }
            }	
            catch (Exception exc)
            {
                // Any error outside the explicit statement, including a missing row in mode 1,
                // ends here with its message in lit.
                lit+="<br>SQL Update Error: "+exc.Message;
                if (trace) dmp += "<li>" + exc.StackTrace;
            }
        }


        /// <summary>
        /// Deletes the current record either with a DELETE statement built from dbTable and the
        /// stored WHERE clause or by refilling the row over qry, marking it deleted and letting the
        /// adapter write it. It then sets buttonClicked and, like the update handler, sends an SPFx
        /// caller back or closes the dialog; failures go to lit.
        /// </summary>
        protected void btnDeleteRecord_Click(Object sender, EventArgs e)
        {
            if (trace) dmp = dmp + "<hr>Deleting.." + HidePassword(sc) + "<br>Query=" + qry;
            try
            {
                // in case of explicit update do the respective delete via ado.net commands
                if (explicitUpdate)
                {
                    // The delete button exists only in mode 1, so updateQry is the WHERE clause
                    // built in CreateChildControls, giving DELETE FROM table WHERE ID=42 or the
                    // full ! condition.
                    string dqry = "DELETE FROM " + dbTable + updateQry;
                    if (trace) dmp = dmp + "<li>DELETE Query=" + dqry;

                    string providerType = "sql";

                    // update SQL, OLE-DB, or ODBC table.
                    SqlConnection conn = null;
                    SqlCommand cmd = new SqlCommand();
                    OleDbConnection odbConnection = null;
                    OleDbCommand odbCommand = null;
                    OdbcConnection odConnection = null;
                    OdbcCommand odCommand = null;
                    // Same provider choice as the update handler: provider= for OLE DB, dsn= or
                    // driver= for ODBC, SqlClient otherwise.
                    if (connLower.StartsWith("provider="))
                    {
                        odbConnection = new OleDbConnection(sc);
                        odbCommand = new OleDbCommand();
                        providerType = "oledb";
                    }
                    else if (connLower.StartsWith("dsn=") || connLower.StartsWith("driver="))
                    {
                        odConnection = new OdbcConnection(sc);
                        odCommand = new OdbcCommand();
                        providerType = "odbc";
                    }
                    else
                    {
                        conn = new SqlConnection(sc);
                        cmd = new SqlCommand();
                    }

                    try
                    {
                        if (providerType == "sql")
                        {
                            conn.Open();
                            cmd.Connection = conn;
                            cmd.CommandText = dqry;
                            cmd.ExecuteNonQuery();
                            conn.Close();
                        }
                        else if (providerType == "oledb")
                        {
                            odbConnection.Open();
                            odbCommand.Connection = odbConnection;
                            odbCommand.CommandText = dqry;
                            odbCommand.ExecuteNonQuery();
                            odbConnection.Close();
                        }
                        else if (providerType == "odbc")
                        {
                            odConnection.Open();
                            odCommand.Connection = odConnection;
                            odCommand.CommandText = dqry;
                            odCommand.ExecuteNonQuery();
                            odConnection.Close();
                        }
                    }
                    catch (Exception exc)
                    {
                        lit += "<br>SQL Explicit Delete Error: " + exc.Message;
                    }
                    finally
                    {
                        // Closing again in finally covers the exception case; a second Close does
                        // nothing.
                        if (providerType == "sql")
                        {
                            conn.Close();
                        }
                        else if (providerType == "oledb")
                        {
                            odbConnection.Close();
                        }
                        else if (providerType == "odbc")
                        {
                            odConnection.Close();
                        }
                    }
                }
                else
                {
                    // delete using data set which requires the correct update query and will then delete everything which is passed
                    DataSet ds = new DataSet();

                    // update SQL, OLE-DB, or ODBC table.
                    if (connLower.StartsWith("provider="))
                    {
                        // Implicit delete: the command builder generates the DELETE, which needs
                        // key column information in the SELECT, and Rows[0] throws when the record
                        // no longer exists.
                        OleDbConnection odbConnection = new OleDbConnection(sc);
                        OleDbDataAdapter odbDataAdapter = new OleDbDataAdapter(qry, odbConnection);
                        OleDbCommandBuilder odbDataAdapterBuilder = new OleDbCommandBuilder(odbDataAdapter);
                        odbDataAdapter.Fill(ds, dbTable);
                        DataTable dt = ds.Tables[0];
                        DataRow dr = dt.Rows[0];
                        dr.Delete();
                        odbDataAdapter.Update(ds, dbTable);
                    }
                    else if (connLower.StartsWith("dsn=") || connLower.StartsWith("driver="))
                    {
                        OdbcConnection odConnection = new OdbcConnection(sc);
                        OdbcDataAdapter odDataAdapter = new OdbcDataAdapter(qry, odConnection);
                        OdbcCommandBuilder dataAdapterBuilder = new OdbcCommandBuilder(odDataAdapter);
                        odDataAdapter.Fill(ds, dbTable);
                        DataTable dt = ds.Tables[0];
                        DataRow dr = dt.Rows[0];
                        dr.Delete();
                        odDataAdapter.Update(ds, dbTable);
                    }
                    else
                    {
                        SqlConnection conn = new SqlConnection(sc);
                        SqlDataAdapter da = new SqlDataAdapter(qry, conn);
                        SqlCommandBuilder dataAdapterBuilder = new SqlCommandBuilder(da);
                        da.Fill(ds, dbTable);
                        DataTable dt = ds.Tables[0];
                        DataRow dr = dt.Rows[0];
                        dr.Delete();
                        da.Update(ds, dbTable);
                    }
                }

                // set the state to prevent auto submit to update again
                buttonClicked = true;

                // close dialog box if desired
                HttpContext context = HttpContext.Current;
                // Unlike the update handler, the dialog here closes without checking any procedure
                // return code.
                if (spfx)
                {
                    string source = BackSource();
                    context.Response.Write("<script type='text/javascript'>window.location.href='" + source + "';</script>");
                }
                else if (isDlg && !trace && closeDialog)
                {
                    context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>");
                    context.Response.Flush();
                    context.Response.End();
                }
            }	
            catch (Exception exc)
            {
                lit+="<br>SQL Delete Error: "+exc.Message;
            }
        }

        // editform cancel
        protected void btnCancel_Click(Object sender, EventArgs e)
        {
            // An SPFx caller is sent back to Source; otherwise the dialog closes without a result
            // when closeDialog is on, and with closeDialog off the click does nothing.
            if (spfx)
            {
                string source = BackSource();
                HttpContext.Current.Response.Write("<script type='text/javascript'>window.location.href='" + source + "';</script>");
                return;
            }

            // close dialog box if desired
            if (closeDialog)
            {
                HttpContext context = HttpContext.Current;
                // commitPopup without an argument tells the dialog caller that nothing was saved.
                context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                context.Response.Flush();
                context.Response.End();
            }
        }

        // close 
        protected void btnClose_Click(Object sender, EventArgs e)
        {
            // A change counts as saved when the hidden field says updated after an update in this
            // dialog, or when the page was reloaded with aeupdated=1 by refreshPage.
            bool now_updated = updateState.Value == "updated" || HttpContext.Current.Request.QueryString["aeupdated"]=="1";
            if (trace) dmp = dmp + "<br>AEUpdated=" + HttpContext.Current.Request.QueryString["aeupdated"];
            // The close only acts in a dialog and without tracing; elsewhere the click has no
            // effect.
            if (isDlg && !trace)
            {
                HttpContext context = HttpContext.Current;
                if (now_updated)
                {
                    context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup(1);</script>");
                }
                else
                {
                    context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                }
                context.Response.Flush();
                context.Response.End();
            }
        }

        // cascading combo: reload the child combo when the parent selection changes
        private void EvteVikCascadeParentCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Reloads the child dropdown, the column right after cascadeParent, with cascadeSQL
            // where {v} becomes the parent's selected value. CreateChildControls attaches it to
            // the parent combo; it always uses SqlClient, takes column 0 as text and column 1 as
            // value, and reports errors in lit.
            try
            {
                if (trace) dmp += "<li><b>ComboIndexChanged</b>";
                if (logging) { LogEvent("ComboIndexChanged"); }
                if (trace)
                {
                    dmp = dmp + "<li>" + drop[cascadeParent].SelectedValue + "|postback=" + Page.IsPostBack+"|asynccallback="+Page.IsAsync+"|callback="+Page.IsCallback;
                    panelTrace.Text = DateTime.Now.ToString() + "<br>" + drop[cascadeParent].SelectedValue + "|postback=" + Page.IsPostBack + "|asynccallback=" + Page.IsAsync + "|callback=" + Page.IsCallback;
                }

                // hit an event?
                string postBoxName = HttpContext.Current.Request["__EVENTTARGET"];
                if (trace)
                {
                    dmp = dmp + "<li>EventTar=" + postBoxName;
                    panelTrace.Text += "<br>EventTar=" + postBoxName;
                }
                // Without an __EVENTTARGET the request did not come from a postback control, and
                // the child keeps what the form build bound.
                if (string.IsNullOrEmpty(postBoxName)) return;

                if (trace) { dmp += "<li>Reload child combo.." ; }
                if (logging) { LogEvent("Reload child combo"); }

                // reload the dependent combo box
                SqlConnection conn = new SqlConnection(sc); 
                conn.Open();
                DataSet myDataSet=new DataSet();
                // Single quotes in the parent value are doubled so it can stand inside a quoted
                // literal in cascadeSQL: O'Neil becomes O''Neil.
                string sqlChild=cascadeSQL.Replace("{v}",drop[cascadeParent].SelectedValue.Replace("'", "''"));
                if(trace)
                {
                    panelTrace.Text+="<br>"+sqlChild + "<br>";
                }
                SqlCommand dropCmd = new SqlCommand(sqlChild,conn);                 			
                SqlDataAdapter dropDa=new SqlDataAdapter(dropCmd);
                dropDa.Fill(myDataSet);
                // The child is found as cascadeParent+1, so it must be the column directly after
                // its parent in the field list.
                int p=cascadeParent+1;
                drop[p].Items.Clear();
                drop[p].DataSource = myDataSet.Tables[0].DefaultView;
                drop[p].DataTextField = myDataSet.Tables[0].Columns[0].ColumnName;
                drop[p].DataValueField = myDataSet.Tables[0].Columns[1].ColumnName;
                drop[p].DataBind();
                conn.Close();
            }
            catch (Exception exc)
            {
                lit+="<br>Cascade Error: "+exc.Message;
                if (trace) dmp += "<li>" + exc.StackTrace;
            }
        }

        /// <summary>
        /// Makes sure a ScriptManager exists for the update panel that holds cascading combos. An
        /// existing one is kept; otherwise a new one with partial rendering off is inserted first
        /// in the form, so panel postbacks reload the whole page.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // generate a ScriptManager if not already present
            scriptManager = ScriptManager.GetCurrent(Page);
            if (scriptManager == null)
            {
                if (trace) dmp += "<br>adding ScriptMananger..";
                try
                {
                    scriptManager = new ScriptManager();
                    scriptManager.EnablePartialRendering = false;
                    Page.Form.Controls.AddAt(0, scriptManager);
                }
                catch (Exception exc)
                {
                    lit += "<br>ScriptManager Error: " + exc.Message;
                    if (trace) dmp += "<li>" + exc.StackTrace;
                }
            }
        }

        /// <summary>
        /// Builds the whole form: checks the disabled switch, gathers settings from properties,
        /// template file, cache or tile querystring and options, checks the license, resolves the
        /// connection string, parses the field list into per-column arrays, loads the row and adds
        /// a labelled control per column with validators, buttons and a hidden state field. It
        /// returns early with only a message when the template file is missing, a tile column name
        /// is rejected or no record is selected; nearly all errors go to lit.
        /// </summary>
        protected override void CreateChildControls()
        {
            // stop if disabled
            isDisabled=Page.Request.QueryString["AEdisabled"]=="1" || Title.EndsWith("/disabled");
            // Disabled by AEdisabled=1 in the querystring or by a title ending in /disabled;
            // OnPreRender and RenderContents then return at once as well.
            if (isDisabled) return;

            // The AEtrace switch works only for users who may customize pages; the trace option
            // and a /trace submit suffix later can switch tracing on or off regardless.
            if (HttpContext.Current.Request.QueryString["AEtrace"] == "1" && SPContext.Current.Web.DoesUserHavePermissions(SPBasePermissions.AddAndCustomizePages)) trace = true;   // only for who may edit the page
            dmp += "<li><b>CreateChildControls</b>";

            // embedded in a SharePoint Framework iframe?
            isSPFx=!string.IsNullOrEmpty(Page.Request.QueryString["ifr"]);

            // Get Webpart properties
            string StrConnection = _StrConnection;
            // The password comes from InnerPassword, the copy OnPreRender saves, not from
            // Password, which shows ***.
            string psw = _InnerPassword;
            dbTable = _DBTable;   // setting database table property
            string fCol = _FormColumns;  // setting field columns property
            idColumn = _IDColumn;   // update/delete clause column
            string lCol = _LookupColumns;    // setting lookup columns property
            string frmStyle = _FormStyle;  // customisable form entry style property
            string lblStyle = _LabelStyle;  // customisable field values style
            Layouts layout = _Layout;  // layout property
            string submit = _Submit;    // submit button text
            int NbrColumns = _NbrColumns;    // number of input text field columns
            int NbrRows = _NbrRows;    // number of input text field rows
            bool readOnly = _ReadOnly;  // read-only display
            bool allowDelete = _AllowDelete;  // delete button
            // dbTable, idColumn and explicitUpdate are fields because the click handlers use them;
            // the other settings are locals that exist only while the form is built.
            explicitUpdate = _ExplicitUpdate;  // use explicit SQL query instead of database dataset update every time for efficiency
            string headerText = _HeaderText;  // header text placed between header section and form tables
            string options = _Options;  // user option string
            string pageUrl = HttpContext.Current.Request.Url.AbsoluteUri;  // current url
            string license = _LicenseKey;  // license key

            // A wp parameter marks tile mode, which accepts some settings and the license key lk
            // from the querystring.
            isTile = HttpContext.Current.Request.QueryString["wp"] != null;
            bool tileColumns = false;

            // overwrite any properties with arguments passed in the querystring (and 'template' key
            string key = HttpContext.Current.Request.QueryString["template"];          
            // A template key selects a settings file; without one, a key parameter may supply
            // settings from the cache instead.
            if (!string.IsNullOrEmpty(key))
            {
                // get the ID from querystring - format template=[key]&[id]=[value] (querystring job order)
                recID = HttpContext.Current.Request.QueryString["AESEId"];
                
                // read a configuration file from ../features/<feature>/ directory
                string ROOTPath = HttpContext.Current.Server.MapPath("~\\_layouts");
                // The Features folder is found beside the layouts folder: the last segment of the
                // mapped _layouts path is cut off and Features\BellaRen\ plus the key is appended.
                int p = ROOTPath.LastIndexOf("\\");
                string fullTemplatePath = ROOTPath.Substring(0, p) + "\\Features\\BellaRen\\" + key + "";
                dmp += "<li>Parameter File=" + fullTemplatePath;
                // A key holding a slash or backslash is refused, so only files directly in that
                // folder can be read; a missing or refused file ends the build with a message and
                // no form.
                if (key.IndexOfAny(new char[] { '/', '\\' }) < 0 && File.Exists(fullTemplatePath))   // a key is a file name in the folder
                {
                    dmp += "<br>opening Parameter File..";
                    try
                    {
                        StreamReader fileReader = new StreamReader(fullTemplatePath);
                        while (fileReader.Peek() >= 0)
                        {
                            string fileLine = fileReader.ReadLine();
                            // Each line is name=value split at the first =, names compared in
                            // lower case and unknown names ignored; a bool or int parse error ends
                            // the reading, and the settings read before it stay.
                            p = fileLine.IndexOf("=");
                            if (p > 0)
                            {
                                string parm = fileLine.Substring(0, p);
                                fileLine = fileLine.Substring(p + 1);
                                dmp += "<br>-" + parm + "=" + (parm.ToLower() == "password" ? "***" : fileLine);
                                switch (parm.ToLower())
                                {
                                    case "connectionstring":
                                        StrConnection = fileLine;
                                        break;
                                    case "password":
                                        psw = fileLine;
                                        break;
                                    case "databasetable":
                                        dbTable = fileLine;
                                        break;
                                    case "formfields":
                                        fCol = fileLine;
                                        break;
                                    case "idcolumn":
                                        idColumn = fileLine;
                                        break;
                                    case "lookupcolumns":
                                        lCol = fileLine;
                                        break;
                                    case "formstyle":
                                        frmStyle = fileLine;
                                        break;
                                    case "labelstyle":
                                        lblStyle = fileLine;
                                        break;
                                    case "layout":
                                        // Layout values must be written in lower case here; any
                                        // other text keeps the current layout.
                                        if (fileLine == "vertical") { layout = Layouts.Vertical; }
                                        else if (fileLine == "leftadjust") { layout = Layouts.Leftadjust; }
                                        else if (fileLine == "rightadjust") { layout = Layouts.Rightadjust; }
                                        break;
                                    case "submitbutton":
                                        submit = fileLine;
                                        break;
                                    case "nbrcolumns":
                                        NbrColumns = int.Parse(fileLine);
                                        break;
                                    case "nbrrows":
                                        NbrRows = int.Parse(fileLine);
                                        break;
                                    case "readonly":
                                        readOnly = bool.Parse(fileLine);
                                        break;
                                    case "allowdelete":
                                        allowDelete = bool.Parse(fileLine);
                                        break;
                                    case "explicitupdate":
                                        explicitUpdate = bool.Parse(fileLine);
                                        break;
                                    case "headertext":
                                        headerText = fileLine;
                                        break;
                                    case "pageurl":
                                        pageUrl = fileLine;
                                        break;
                                    case "options":
                                        options = fileLine;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        fileReader.Close();
                    }
                    catch (Exception exc)
                    {
                        lit += "<br>" + fullTemplatePath + " Error:" + exc.Message; ;
                    }
                }
                else
                {
                    lit += "<br>Parameter File not found: " + HttpUtility.HtmlEncode(fullTemplatePath);
                    return;
                }

                // tile parameters from the querystring (table, id column and column names go into the SQL: plain names only;
                // a connection only by its name in the site's connection strings; lookups only as text lists)
                if (isTile)
                {
                    // Tile overrides: table and ID column only when IsPlainName accepts them,
                    // connection only as [name] of a configured connection string, and lookups
                    // only when no entry's source starts with select or $.
                    if (IsPlainName(HttpContext.Current.Request.QueryString["table"]))
                    {
                        dbTable = HttpContext.Current.Request.QueryString["table"];
                    }
                    if (HttpContext.Current.Request.QueryString["connection"] != null && HttpContext.Current.Request.QueryString["connection"].StartsWith("[") && HttpContext.Current.Request.QueryString["connection"].EndsWith("]"))
                    {
                        StrConnection = HttpContext.Current.Request.QueryString["connection"];
                    }
                    if (HttpContext.Current.Request.QueryString["pwd"] != null)
                    {
                        psw = HttpContext.Current.Request.QueryString["pwd"];
                    }
                    if (HttpContext.Current.Request.QueryString["columns"] != null)
                    {
                        fCol = HttpContext.Current.Request.QueryString["columns"];
                        tileColumns = true;
                    }
                    if (IsPlainName(HttpContext.Current.Request.QueryString["idcolumn"]))
                    {
                        idColumn = HttpContext.Current.Request.QueryString["idcolumn"];
                    }
                    // The pattern finds any ;-separated entry whose text after the first = begins
                    // with select and a space, or with $, ignoring case: Status=O:Open|C:Closed
                    // passes, City=select Name,ID from Cities is refused.
                    if (HttpContext.Current.Request.QueryString["lookupcolumns"] != null && !System.Text.RegularExpressions.Regex.IsMatch(HttpContext.Current.Request.QueryString["lookupcolumns"], @"(^|;)[^;=]*=(select |\$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        lCol = HttpContext.Current.Request.QueryString["lookupcolumns"];
                    }
                    if (HttpContext.Current.Request.QueryString["submit"] != null)
                    {
                        submit = HttpContext.Current.Request.QueryString["submit"];
                    }
                    // Querystring lookups ignore case, so the test on readOnly and the read of
                    // readonly address the same parameter; any value other than 1 means editable.
                    if (HttpContext.Current.Request.QueryString["readOnly"] != null)
                    {
                        readOnly = HttpContext.Current.Request.QueryString["readonly"] == "1";
                    }
                    if (HttpContext.Current.Request.QueryString["delete"] != null)
                    {
                        allowDelete = HttpContext.Current.Request.QueryString["delete"] == "1";
                    }
                    if (HttpContext.Current.Request.QueryString["layout"] != null)
                    {
                        string lay = HttpContext.Current.Request.QueryString["layout"];
                        int layInt = 0;
                        if (int.TryParse(lay, out layInt))
                        {
                            // Any integer is cast to Layouts without a range check; non-numeric
                            // text is ignored.
                            layout = (Layouts)layInt;
                        }
                    }
                }
            }
            else
            {
                // read the cache key from querystring - format: ../form1.aspx?key=[key]&[id]=[value]&&..
                string argsKey = HttpContext.Current.Request.QueryString["key"];
                dmp += "<li>Cache Key=" + argsKey;
                // The key MyWebpart marks an SPFx caller, which is sent back to Source after each
                // button and gets 45-column textboxes.
                spfx = argsKey == "MyWebpart";
                if (!string.IsNullOrEmpty(argsKey))
                {
                    // get the ID from querystring / format id=..., ncr=..., srn=...
                    recID = HttpContext.Current.Request.QueryString["AESEId"];

                    // aspx dialog called from the AESE muliti-form webpart -> find arguments from the cache which were passed to this webpart via url
                    isAspxDialog = true;
                    // Arguments are looked up in the ASP.NET cache under EvteVikArgs_ plus the
                    // key; when the entry is gone the property values stay in effect.
                    argsKey = "EvteVikArgs_" + argsKey;
                    if (HttpContext.Current.Cache[argsKey] != null)
                    {
                        try
                        {
                            string o = (string)HttpContext.Current.Cache[argsKey];
                            dmp += "<li>Passed arguments:" + o;
                            // The cached string is split on ¦ into at least 17 values in a fixed
                            // order; a short or malformed string throws, and the values assigned
                            // before that point stay.
                            string[] aVal = o.Split('¦');
                            dmp += "/count=" + aVal.Length;

                            // go through the passed arguments and override the properties
                            StrConnection = aVal[0];
                            psw = aVal[1];
                            dbTable = aVal[2];
                            fCol = aVal[3];
                            idColumn = aVal[4];
                            lCol = aVal[5];
                            frmStyle = aVal[6];
                            lblStyle = aVal[7];
                            string lyt = aVal[8];
                            switch (lyt)
                            {
                                case "Vertical":
                                    layout = Layouts.Vertical;
                                    break;
                                case "Leftadjust":
                                    layout = Layouts.Leftadjust;
                                    break;
                                case "Rightadjust":
                                    layout = Layouts.Rightadjust;
                                    break;
                                default:
                                    break;
                            }
                            submit = aVal[9];
                            NbrColumns = int.Parse(aVal[10]);
                            if (spfx) NbrColumns = 45;
                            NbrRows = int.Parse(aVal[11]);
                            readOnly = bool.Parse(aVal[12]);
                            allowDelete = bool.Parse(aVal[13]);
                            explicitUpdate = bool.Parse(aVal[14]);
                            headerText = aVal[15];
                            pageUrl = aVal[16];
                            // Options and license key are optional trailing values at positions 17
                            // and 18.
                            if (aVal.Length > 17) options = aVal[17];
                            if (aVal.Length > 18) license = aVal[18];
                        }
                        catch (Exception exc)
                        {
                            lit += "<br>Passed Parameters Error: " + exc.Message;
                        }
                    }
                }
            }

            // determine if new item (no recId is passed into the webpart) or an existing currency item (pass recId into edit webpart)
            recID = HttpContext.Current.Request.QueryString[idColumn];
            // The record ID comes from the querystring parameter named like the ID column, else
            // from AESEId; the id and recid options below may still replace it.
            if (string.IsNullOrEmpty(recID)) recID = HttpContext.Current.Request.QueryString["AESEId"];
            string footerText = "";
            bool addNew = false;
            bool showUpdate = true;
            bool allowEmptyLookups = false;  // 1.1.9
            bool isCondition;
            string cancel = "Cancel";
            string currencyFmt = "N";
            string spacing = "2";
            string closeText = "";
            bool showAllErrors = true;
            string extraText = "";
            bool selectAll = false;
            bool deselectAll = false;
            string reqErrTxt = "please enter a value";
            bool showHidden = false;
            bool sortLookups = true;

            // webpart option passing
            try
            {
                // Options are |-separated, each split at the first = and matched in lower case;
                // each one is echoed into dmp after the switch.
                string[] Options = options.Split('|');
                foreach (string opt in Options)
                {
                    string optName = opt;
                    string optVal = "";
                    int p = optName.IndexOf("=");
                    if (p > 0)
                    {
                        optVal = optName.Substring(p + 1);
                        optName = optName.Substring(0, p);
                    }
                    
                    switch (optName.ToLower())
                    {
                        // addnew=1 opens an empty form for a new row; addnew=2 does the same and
                        // clears the controls after each insert for the next entry.
                        case "addnew":
                            addNew = optVal == "1";
                            addNewStandalone = optVal == "2";
                            if (addNewStandalone) addNew = true;
                            break;
                        // id names the querystring parameter holding the record ID, while recid
                        // gives the ID itself; whichever comes later in the options wins.
                        case "id":
                            recID = HttpContext.Current.Request.QueryString[optVal];
                            break;
                        case "update":
                            showUpdate = optVal != "0";
                            break;
                        case "lookup":
                            allowEmptyLookups = optVal == "allowempty";
                            break;
                        case "cancel":
                            cancel = optVal;
                            break;
                        case "footer":
                            footerText = optVal;
                            break;
                        case "numberformat":
                            currencyFmt = optVal;
                            break;
                        // The javascript option may write ¦ for a pipe, since RenderContents turns
                        // ¦ into | on output.
                        case "javascript":
                            javaScript = optVal;
                            break;
                        case "autosubmit":
                            autoSubmit = optVal == "1";
                            break;
                        case "storedprocedure":
                            storedProcedure = optVal;
                            break;
                        case "recid":
                            recID = optVal;
                            break;
                        case "embedded":
                            embeddedEdit = optVal == "1";
                            embeddedMess = optVal == "2";
                            break;
                        case "padding":
                            spacing = optVal;
                            break;
                        case "updatelist":
                            updateList = optVal;
                            break;
                        case "tabcss":
                            tabCss = optVal;
                            break;
                        case "tabactivecss":
                            tabActiveCss = optVal;
                            break;
                        case "closedialog":
                            closeDialog = optVal == "1";
                            break;
                        case "refreshpage":
                            refreshPage = optVal == "1";
                            break;
                        case "closebutton":
                            closeText = optVal;
                            break;
                        case "decimalpoint":
                            decimalPoint = optVal;
                            break;
                        case "errors":
                            showAllErrors = optVal != "0";
                            break;
                        case "extrabutton":
                            extraText = optVal;
                            break;
                        case "selectall":
                            selectAll = optVal == "1";
                            break;
                        case "deselectall":
                            deselectAll = optVal == "1";
                            break;
                        case "completionmessage":
                            completionMessage = optVal;
                            break;
                        case "listauthor":
                            listAuthor = optVal;
                            break;
                        case "listeditor":
                            listEditor = optVal;
                            break;
                        case "requirederror":
                            reqErrTxt = optVal;
                            break;
                        case "css":
                            cssStyle = optVal;
                            break;
                        case "showhidden":
                            showHidden = optVal == "1";
                            break;
                        case "cascadeseparator":
                            cascadeSeparator = optVal;
                            break;
                        case "spreturncode":
                            spReturnCode = optVal;
                            break;
                        case "spreturnmessage":
                            spReturnMessage = optVal;
                            break;
                        case "spredirect":
                            spRedirectParameters = optVal;
                            break;
                        case "sortlookups":
                            sortLookups = optVal == "1";
                            break;
                        case "log":
                            logging = optVal == "1";
                            break;
                        // trace=2 also lists raw column values; any other value switches tracing
                        // off, even when AEtrace had switched it on.
                        case "trace":
                            trace = optVal == "1" || optVal == "2";
                            fullTrace = optVal == "2";
                            break;
                        default:
                            break;
                    }
                    dmp += "<li>Option " + optName + "=" + optVal;
                }
            }
            catch (Exception exc)
            {
                lit += "<br>Options Error: " + exc.Message;
            }

            // optional trace switch appended to the submit button text
            if (submit.EndsWith("/trace"))
            {
                // The /trace suffix switches tracing on without the page-rights check and stays
                // part of the button text.
                trace = true;
            }

            // The farm's major build version picks the hive folder for License.txt and the dialog
            // styles; the build number enters the license check.
            SPVersion = SPFarm.Local.BuildVersion.Major;
			int mBuild = SPFarm.Local.BuildVersion.Build;

            if (trace)
            {
                dmp += "<li>Version=" + version;
                dmp += "<li>Postback=" + Page.IsPostBack;
                dmp += "<li>SP Version=" + SPVersion+"|Build=" + mBuild;
            }
            // The log file lies in the mapped _layouts folder and is set only when log=1.
            if (logging) { logPath = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts") + "\\aelog.txt"; LogEvent("CreateChildControls|" + version + "|" + Page.IsPostBack); }

            this.CssClass = "AESE AEWebpart";

            // handle detached controls
            if (Page.IsPostBack)
            {
                // hit an event?
                string postBoxName = HttpContext.Current.Request["__EVENTTARGET"];
                string argBoxName = HttpContext.Current.Request["__EVENTARGUMENT"];
                if (trace) dmp += "<li>EventTar=" + postBoxName+ "|" + argBoxName;
            }

            // an ID column starting with "!" is a complete condition with querystring placeholders
            isCondition = idColumn.StartsWith("!");
            // A condition ID column is filled from every querystring parameter with quotes
            // doubled: !OrderNo='{o}' AND Line={l} with ?o=A1&l=2 gives OrderNo='A1' AND Line=2.
            // mode becomes 1 only when the querystring has at least one parameter.
            if (isCondition)
            {
                idColumn = idColumn.Substring(1);
                foreach (string qcol in HttpContext.Current.Request.QueryString)
                {
                    idColumn = idColumn.Replace("{" + qcol + "}", HttpContext.Current.Request.QueryString[qcol].Replace("'", "''"));
                    mode = 1;
                }
                if (trace) dmp += "<li>ID Column=" + idColumn;
            }
            string webPartID = this.ID.ToString();
            if (trace)
            {
                dmp += "<li>WebPartID="+webPartID;
            }
            // Any record ID means update mode; an addNew=1 querystring or the addnew option then
            // switches to insert mode, and without either the mode stays 0 and no form is built.
            if (!string.IsNullOrEmpty(recID))
            {
                mode = 1;   // currency item: update
            }
            if (trace) dmp += "<li>AddNew=" + HttpContext.Current.Request.QueryString["addNew"];
            if (HttpContext.Current.Request.QueryString["addNew"] == "1" || addNew)
            {
                mode = 2;    // new item: insert
            }
            if (trace) dmp += "<li>Mode=" + mode;

            // IsDlg only has to be present; its value is not read.
            isDlg = HttpContext.Current.Request.QueryString["IsDlg"] != null;

            // handle web part manager (only on non Dialog pages)
            bool isDesigned = false;
            bool hasWebPartManager = false;
            // The WebPartManager is consulted only on web part pages; wpEditing turns off
            // validators and isDesigned turns off required markers.
            if (!isAspxDialog)
            {
                try 
                {
                    WebPartManager current = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
                    hasWebPartManager = (current != null);

                    if (hasWebPartManager)
                    {
                        // in edit mode?
                        if (current.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.EditDisplayMode)
                        {
                            wpEditing = true;
                        }
                        if (trace) dmp += "<li>wpEditing=" + wpEditing;

                        // in design mode?
                        if (current.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.DesignDisplayMode)
                        {
                            isDesigned = true;
                        }
                        if (trace) dmp += "<li>DesignMode=" + isDesigned;
                    }
                }
                catch (Exception exc)
                {
                    lit += "<br>Web Part Manager Error: " + exc.Message;
                }
            }

            // license check =================================================================================
            if (string.IsNullOrEmpty(license))
            {
                // License sources in order: LicenseKey property, AESE and AEWB app settings,
                // License.txt under the Features folder and, in tile mode, the lk parameter.
                license = System.Configuration.ConfigurationSettings.AppSettings["AESE"];
            }
            if (string.IsNullOrEmpty(license))
            {
                license = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
            }
            if (string.IsNullOrEmpty(license))
            {
                try
                {
                    // read a license file from ../features directory if no key was provided
                    var ROOTPath = HttpContext.Current.Server.MapPath("~\\_layouts");
                    // For SharePoint 15 or 16 the hive number \14 in the mapped path is switched
                    // to \15 or \16 before the file is read.
                    if (SPVersion == 15)
                    {
                        ROOTPath = ROOTPath.Replace("\\14", "\\15");
                    }
                    if (SPVersion == 16)
                    {
                        ROOTPath = ROOTPath.Replace("\\14", "\\16");
                    }
                    if (trace) dmp += "<li>LicPath=" + ROOTPath;
                    int p = ROOTPath.LastIndexOf("\\");
                    string fp = ROOTPath.Substring(0, p) + "\\Features\\BellaRen\\License.txt";
                    if (trace) dmp += "<li>LicFile=" + fp;
                    StreamReader fileReader = new StreamReader(fp);
                    license = fileReader.ReadToEnd();
                    if (trace) dmp += "<li>LicKey=[" + license + "]";
                    fileReader.Close();
                }
                catch (Exception exc)
                {
                    if (trace) dmp += "<li>License File Read Error:" + exc.Message;
                }
            }
            if (string.IsNullOrEmpty(license) && isTile)
            {
                license = HttpContext.Current.Request.QueryString["lk"];
            }
            // Without any key, non-tile parts run a 30-day evaluation counted from InstallDate: 12
            // days after installation the message says 18 days left and Licensed becomes 4; after
            // 30 days only the expiry message is set.
            if (string.IsNullOrEmpty(license))
            {
                if (!isTile)
                {
                    TimeSpan ts = DateTime.Now - InstallDate;
                    if (ts.Days > 30)
                    {
                        lic = "30 day Evaluation period has expired!";
                    }
                    else
                    {
                        Licensed = 4;
                        lic = "30 day Evaluation period: " + (30 - ts.Days) + " days left"; //evaluation message
                    }
                }
            }
            else
            {
                // The key is split on - and checked for its prefix, the build thresholds, a
                // checksum and a time limit; only a key passing all of them sets Licensed to 4,
                // and any parse or index error gives License Key Error.
                try
                {
                    lic = "Invalid License Key";
                    string[] validate = license.Split('-');
                    if (validate[0] == "AESE" && validate[1] == "2" || validate[0] == "AEWB")
                    {
                        int r1 = int.Parse(validate[2]);
                        int r2 = int.Parse(validate[3]);
                        int license_version = int.Parse(validate[4]);
                        if (SPVersion == 16 && mBuild>10000 && r2 < 28130 && license_version != 11) 
                        {
                            lic = "No valid SP 2019 License Key";
                        }
                        else if (SPVersion == 16 && r2 < 27254 && license_version!=11) 
                        {
                            lic = "No valid SP 2016 License Key";
                        }
                        else
                        { 
                            int md = (r1 + r2) % 99;
                            if (md == int.Parse(validate[5]))
                            {
                                DateTime prodStart = new DateTime(1951, 10, 17);
                                TimeSpan ti = DateTime.Now - prodStart;
                                int totalDays = ti.Days; 
                                if (totalDays <= r2)
                                {
                                    lic = "";
                                    Licensed = 4;
                                    if (license_version == 11)
                                    {
                                        lic = "Evaluation copy:" + (r2 - totalDays) + " days left";
                                    }
                                }
                                else
                                {
                                    lic = "Trial License has expired!";
                                }
                            }
                        }
                    }
                }
                catch
                {
                    lic = "License Key Error";
                }
            }
            // empty the message for disabled licensing (empty InstallDate)
            if (InstallDate == DateTime.MinValue) lic = "";


            if (trace) dmp += "<li>Licensed=" + Licensed;
            // license check =================================================================================            

            base.CreateChildControls();

            // An empty connection string falls back to the AESV_ConnectionString app setting; a
            // bracketed name is looked up in the connection strings section, and a missing name
            // leaves the bracketed text and puts an error in lit.
            if (string.IsNullOrEmpty(StrConnection))
            {
                StrConnection = System.Configuration.ConfigurationSettings.AppSettings["AESV_ConnectionString"];
            }
            else
            {
                if (StrConnection.StartsWith("[") && StrConnection.EndsWith("]"))
                {
                    string conKey = StrConnection.Substring(1, StrConnection.Length - 2);
                    if (trace) { dmp += "<li>Connection String Lookup=" + conKey; }
                    try
                    {
                        StrConnection = System.Configuration.ConfigurationManager.ConnectionStrings[conKey].ConnectionString;
                    }
                    catch (Exception exc)
                    {
                        lit += "<br>ConnectionString not found: " + conKey + "/" + exc.Message;
                    }
                }
            }

            // optional connection string replacement (find~replace) from the web.config app settings
            string connRedirectStrings = System.Configuration.ConfigurationSettings.AppSettings["AESV_ConnectionStringMapping"];
            // The AESV_ConnectionStringMapping app setting holds find~replace, split at the first
            // ~, and is applied to every resolved connection string; a ~ at position 0 leaves it
            // unused.
            if (!string.IsNullOrEmpty(connRedirectStrings) && !string.IsNullOrEmpty(StrConnection))
            {
                int p = connRedirectStrings.IndexOf("~");
                if (p > 0)
                {
                    string find = connRedirectStrings.Substring(0, p);
                    string repl = connRedirectStrings.Substring(p + 1);
                    StrConnection = StrConnection.Replace(find, repl);
                }
            }

            // Stored for HidePassword, so trace output from here on masks the password.
            connPassword = psw;
            if (trace) dmp += "<li>Connection String=" + HidePassword(StrConnection);
            if (!string.IsNullOrEmpty(StrConnection))
            {
                // database table

                if (!string.IsNullOrEmpty(dbTable))
                {
                    int ec = 0;
                    string idQuote = "";
                    // A numeric record ID goes unquoted; any other ID is quoted with its single
                    // quotes doubled, so 42 gives ID=42 and O'Neil gives ID='O''Neil'.
                    bool isN = int.TryParse(recID, out ec);
                    if (!isN) idQuote = "'";
                    string safeRecID = (recID ?? "").Replace("'", "''");
                    //=============================================================================

                    // lookup SQL queries
                    string[] lSQL = lCol.Split(';');
                    // ¬ in the field list stands for a space.
                    fCol = fCol.Replace("¬", " ");
                    fields = fCol.Split(',');
                    // fields and preset start from the same split; every preset entry is
                    // overwritten in the loop below.
                    preset = fCol.Split(',');
                    qry = "";
                    // These arrays are sized to the field count, while the fixed 99-slot arrays
                    // are shared with the update handler.
                    fieldOptions = new string[fields.Length];
                    columnNames = new string[fields.Length];
                    description = new string[fields.Length];
                    // fsc holds each field's tab section, carried forward from the last [[Name]]
                    // marker; fds marks fields preceded by a separator line.
                    string[] fsc = new string[fields.Length];
                    bool[] fds = new bool[fields.Length];
                    string fs = "";
                    // dbcolcnt counts the fields, minus read-only ! fields when they are hidden;
                    // the tab logic treats dbcolcnt-1 as the last column.
                    int dbcolcnt = 0;

                    // iterate over form fields (could be more than DB columns when Sections are included)--------------------------
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (trace) dmp += "<li>Field " + i + ":<b>" + fields[i] + "</b>";
                        fsc[i] = fs;
                        // [[Tab]]Name starts a new section, and every following field belongs to
                        // it until the next marker.
                        if (fields[i].StartsWith("[["))
                        {
                            int sectionEnd = fields[i].IndexOf("]]");
                            fsc[i] = fields[i].Substring(2, sectionEnd - 2);   // current tab section name
                            fields[i] = fields[i].Substring(sectionEnd + 2);
                            fs = fsc[i];
                            Sections.Add(fs);
                            if(trace) dmp += "<br>Field section: "+fsc[i];
                        }
                        // A - after the section marker draws a line before this field; the - is
                        // removed from the spec.
                        fds[i] = fields[i].Trim().StartsWith("-"); // separator line
                        if (fds[i])
                        {
                            fields[i] = fields[i].Trim().Substring(1);
                            if (trace) dmp += "<br>Separator..";
                        }
                        description[i] = "";
                        // The parse order matters: the description is cut at the first colon
                        // before anything else, so a colon meant for an option or preset ends up
                        // in the description.
                        int p = fields[i].IndexOf(":");
                        if (p > 0)
                        {
                            description[i] = fields[i].Substring(p + 1);
                            fields[i] = fields[i].Remove(p);
                            if (trace) dmp += "<br>Found field description: " + description[i];
                        }
                        fieldOptions[i] = "";
                        // A double slash protects a literal slash: Url//Path/hidden becomes column
                        // Url/Path with option hidden.
                        fields[i] = fields[i].Replace("//", "~");
                        p = fields[i].IndexOf("/"); 
                        if (p > -1)
                        {
                            fieldOptions[i] = fields[i].Substring(p + 1);
                            fields[i] = fields[i].Remove(p);
                            if (trace) dmp += "<br>Found field option(s): " + fieldOptions[i];
                        }
                        fields[i] = fields[i].Replace("~", "/");
                        preset[i] = "";
                        // The preset is the text after the first =, cut before the label, so
                        // Name|Label=abc gives preset abc.
                        p = fields[i].IndexOf("=");
                        if (p > 0)
                        {
                            preset[i] = fields[i].Substring(p + 1);
                            fields[i] = fields[i].Remove(p);
                            if (trace) dmp += "<br>Found field preset: " + preset[i];
                        }
                        // The label is the text after the first |; without one the column name is
                        // shown.
                        p = fields[i].IndexOf("|");
                        if (p > 0)
                        {
                            labels[i] = fields[i].Substring(p + 1);
                            fields[i] = fields[i].Remove(p);
                            if (trace) dmp += "<br>Found field alias: " + labels[i];
                        }

                        if (i>0) qry += ",";
                        fields[i] = fields[i].Trim();
                        dbcolcnt++;
                        // ! fields are read-only and leave dbcolcnt when hidden, * fields are
                        // required; both prefixes are dropped from the SQL column name but stay on
                        // fields[i], where later code tests them.
                        if (fields[i].StartsWith("!") && !showHidden) dbcolcnt--;
                        if (fields[i].StartsWith("!") || fields[i].StartsWith("*"))
                        {
                            qry += fields[i].Substring(1);
                            columnNames[i] = fields[i].Substring(1);
                        }
                        else
                        {
                            qry += fields[i];
                            columnNames[i] = fields[i];
                        }
                        // Tile field lists must hold plain column names; the first other name ends
                        // the build with a message.
                        if (tileColumns && !IsPlainName(columnNames[i]))
                        {
                            lit += "<br>Invalid column name: " + HttpUtility.HtmlEncode(columnNames[i]);
                            return;
                        }
                    }
                    // Example: fields Name,Qty with ID 42 give SELECT TOP 1 Name,Qty FROM Orders
                    // WHERE ID=42, and updateQry receives the same WHERE clause for the handlers.
                    qry = "SELECT TOP 1 " + qry + " FROM " + dbTable;
                    if (mode == 1)
                    {
                        if (isCondition)
                        {
                            qry += " WHERE " + idColumn; // complete condition
                            updateQry += " WHERE " + idColumn;
                        }
                        else
                        {
                            qry += " WHERE " + idColumn + "=" + idQuote + safeRecID + idQuote; // column equals the record ID
                            updateQry += " WHERE " + idColumn + "=" + idQuote + safeRecID + idQuote;
                        }
                    }
                    //=============================================================================

                    if (trace) dmp += "<li>SQL Query=" + qry;

                    // stop if no input fields are to be rendered
                    if (mode == 0) return;


                    // build soures/target connection strings according to new parameters of database providers
                    sc = StrConnection;
                    // connLower is taken before {pwd} is replaced, so provider detection and the
                    // ;pwd= test see the placeholder: UID=u;PWD={pwd} contains ;pwd= and gets no
                    // second PWD.
                    connLower = sc.ToLower();

                    // handle password and user assembly from several places
                    if (sc.Contains("{pwd}"))
                    {
                        // {pwd} is filled from InnerPassword or a template, cache or tile
                        // override.
                        sc = sc.Replace("{pwd}", psw);
                    }
                    if (trace) { dmp += "<br>Conn=" + HidePassword(sc); }

                    try
                    {
                        if (trace) dmp += "<br>Pass=" + HidePassword(psw);
                        // When the string names a user with uid= but has no ;pwd=, the password is
                        // appended as ;PWD=.
                        if (connLower.Contains("uid=") && !connLower.Contains(";pwd="))
                        {
                            sc += ";PWD=" + psw;
                        }

                        //READ SQL DATABASE
                        SqlConnection myDbConn = null;

                        // qry was built starting with SELECT above, so this branch is always
                        // taken.
                        if (qry.ToLower().StartsWith("select "))
                        {
                            dt = new DataTable();

                            // SQL query executed
                            if (connLower.StartsWith("provider="))
                            {
                                // OLE-DB connection
                                OleDbConnection conn = new OleDbConnection(sc);
                                // OLE DB and ODBC load the row through a reader; only the
                                // SqlClient branch sets myDbConn, and the header query and the
                                // SELECT or stored procedure lookups all run over myDbConn.
                                OleDbCommand cmd = new OleDbCommand(qry, conn);
                                conn.Open();
                                OleDbDataReader myOleDbDataReader = cmd.ExecuteReader();
                                dt.Load(myOleDbDataReader);
                                conn.Close();
                            }
                            else if (connLower.StartsWith("dsn=") || connLower.StartsWith("driver="))
                            {
                                // ODBC connection
                                OdbcConnection conn = new OdbcConnection(sc);
                                OdbcCommand cmd = conn.CreateCommand();
                                conn.Open();
                                cmd.CommandText = qry;
                                OdbcDataReader myOdbcDataReader = cmd.ExecuteReader();
                                dt.Load(myOdbcDataReader);
                                myOdbcDataReader.Close();
                                cmd.Dispose();
                                conn.Close();
                            }
                            else
                            {
                                // SQL connection
                                myDbConn = new SqlConnection(sc);
                                SqlDataAdapter objAdapter = new SqlDataAdapter(qry, myDbConn);
                                objAdapter.Fill(dt);
                                // FillSchema adds column information such as MaxLength, which
                                // sizes the textboxes below.
                                objAdapter.FillSchema(dt, SchemaType.Source);
                            }

                            try
                            {
                                //  dropdown labels are displayed above the control
                                string tdOpen = "</td><td class=aeformcontrol>";
                                // curTab and lastTab track tab sections while columns are drawn;
                                // dropid holds the ID of the control just created, for its
                                // validators.
                                string curTab = "";
                                string lastTab = "";
                                string dropid = "";
                                bool dropCheck = false;             // required check of the parent combo, shown on the child combo label

                                //identify current username
                                string thisuserid = "";
                                string thisuser = "";
                                try
                                {
                                    if (HttpContext.Current.User != null && HttpContext.Current.User.Identity.Name != null)
                                    {
                                        thisuserid = HttpContext.Current.User.Identity.Name;
                                        if (thisuserid.Contains("w|"))
                                        {
                                            int p = thisuserid.LastIndexOf("w|");
                                            thisuserid = thisuserid.Substring(p + 2);
                                        }
                                        thisuser = thisuserid;
                                        if (!string.IsNullOrEmpty(thisuserid))
                                        {
                                            if (thisuser.Contains("@"))
                                            {
                                                thisuser = thisuser.Split('@')[0];
                                            }
                                            else
                                            {
                                                thisuser = thisuser.Split('\\')[1];
                                            }
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    if (trace) dmp += "<br>Username Error: " + exc.Message;
                                }

                                // vertical layout: control below the label
                                if (layout == Layouts.Vertical) tdOpen = "<br/>";

                                // Each section gets a tab cell, the first marked active;
                                // AESETabClick itself is written in RenderContents.
                                if (Sections.Count > 0)
                                {
                                    hasTabs = true;
                                    string tabs = "<table class=aeformtabs><tr>";
                                    for (int i = 0; i < Sections.Count; i++)
                                    {
                                        string s = Sections[i].ToString();
                                        string active = "";
                                        if (i == 0) { active = "active"; }
                                        tabs += "<td class=aesetab" + active + " id=AESEtab" + s + " onclick='AESETabClick(\"" + s + "\")' style='cursor:pointer'>" + s + "</td>";
                                    }
                                    Controls.Add(new LiteralControl(tabs + "</tr></table>"));
                                }

                                // optional header information (inside the table start tag for border formatting)
                                if (!string.IsNullOrEmpty(headerText))
                                {
                                    if (trace) dmp += "<br>HeaderText=" + headerText;
                                    if (headerText.ToLower().StartsWith("select "))
                                    {
                                        // header text is SQL query
                                        SqlCommand cmd = new SqlCommand();
                                        // A SELECT header runs as a scalar query with {id}
                                        // replaced by the record ID with quotes doubled; it needs
                                        // the SqlClient connection, since with OLE DB or ODBC
                                        // myDbConn is null and the exception ends the build with a
                                        // DataBind Error.
                                        myDbConn.Open();
                                        cmd.Connection = myDbConn;
                                        cmd.CommandText = headerText.Replace("{id}", safeRecID);
                                        object o = cmd.ExecuteScalar();
                                        headerText = o.ToString();
                                        myDbConn.Close();
                                    }
                                    // {Column} tokens take the raw values of row 0, so the header
                                    // can show data of the edited record.
                                    if (headerText.Contains("{"))
                                    {
                                        // replace column names
                                        for (int colNbr = 0; colNbr < dt.Columns.Count; colNbr++)
                                        {
                                            headerText = headerText.Replace("{" + dt.Columns[colNbr].ColumnName + "}", dt.Rows[0][colNbr].ToString());
                                        }
                                    }
                                    if (headerText.Contains("["))
                                    {
                                        // replace passed querystring column names
                                        foreach (string qcol in HttpContext.Current.Request.QueryString)
                                        {
                                            // [param] tokens take querystring values HTML-encoded.
                                            headerText = headerText.Replace("[" + qcol + "]", HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString[qcol]));
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(headerText))
                                    {
                                        headerText = "<div class=aeformheader>" + headerText + "</div>";
                                    }
                                }

                                // dialog style
                                string dlgStyle = "";
                                // In a dialog the outer and container tables stretch to full
                                // width.
                                if (isDlg) dlgStyle = " width=100%";

                                //set css background style
                                this.Controls.Add(new LiteralControl("<div class=aeformstyle style='" + frmStyle + "'>" + headerText + "<table" + dlgStyle + "><tr><td valign=top>"));
                                // The padding option sets the container's cellpadding.
                                this.Controls.Add(new LiteralControl("<table class=aeformcontainer" + dlgStyle + " cellpadding=" + spacing + " border=0>"));

                                // iterate over all columns
                                for (int colNbr = 0; colNbr < dt.Columns.Count; colNbr++)
                                {
                                    // detect tab links
                                    if (hasTabs && fsc[colNbr]!=curTab)
                                    {
                                        // A tbody opens whenever the section changes; sections
                                        // other than the first start hidden.
                                        string dsp="";
                                        if(fsc[colNbr]!=Sections[0].ToString()) dsp="' style='display:none'";
                                        Controls.Add(new LiteralControl("<tbody id=aeft"+fsc[colNbr]+" class=aeformtab"+fsc[colNbr]+" "+dsp+">"));
                                    }
                                    if (trace)
                                    {
                                        dmp = dmp + "<li><b>" + dt.Columns[colNbr].ColumnName + "</b> (" + dt.Columns[colNbr].DataType + "; maxlen=" + dt.Columns[colNbr].MaxLength + ")=";
                                        if (fullTrace)
                                        {
                                            if (dt.Rows[0].IsNull(colNbr))
                                            {
                                                dmp += "null";
                                            }
                                            else
                                            {
                                                dmp = dmp + dt.Rows[0][colNbr];
                                            }
                                        }
                                        dmp = dmp + "|disp=" + lastTab + "~" + fsc[colNbr] + "";
                                    }
                                    if (fds[colNbr])
                                    {
                                        // insert separator line from - prefix
                                        string dsp = "";
                                        string rowid = "aeformrow";
                                        // The separator row is drawn before the field it belongs
                                        // to and takes the section class when the section differs
                                        // from the first tab.
                                        if (!string.IsNullOrEmpty(fsc[colNbr]) && !string.IsNullOrEmpty(lastTab) && lastTab != fsc[colNbr]) rowid += " ae" + fsc[colNbr];
                                        Controls.Add(new LiteralControl("<tr class='" + rowid + "'" + dsp + "><td colspan=2><hr style='border:0;background:silver;height:1px'></td></tr>"));
                                    }
                                    string dbColName = dt.Columns[colNbr].ColumnName;
                                    // The ID column, plain or in brackets, gets no control and no
                                    // ftypes entry, so the update loop leaves it alone.
                                    if (dbColName != idColumn && "[" + dbColName + "]" != idColumn)
                                    {
                                        string t = dt.Columns[colNbr].DataType.ToString();    // datatype
                                        bool isNum = (t == "System.Int32" || t == "System.Single" || t == "System.Int16" || t == "System.Byte" || t == "System.Double" || t == "System.Decimal");   // numeric check
                                        bool valueDefault = false;   // legacy
                                        // valueDefault is true when the stored value is empty, and
                                        // then presets also apply in update mode. Reading row 0 is
                                        // guarded: with no row it stays false and the trace notes
                                        // it.
                                        try { valueDefault = string.IsNullOrEmpty(dt.Rows[0][colNbr].ToString()); }
                                        catch { dmp += "<br>Row 0 not found"; }
                                        int len = dt.Columns[colNbr].MaxLength;    // determine textbox length
                                        // MaxLength -1 is treated as 64.
                                        if (len == -1) len = 64;  // changed to max 64 for unlimited text fields
                                        // hidden is matched anywhere in the option text.
                                        bool isHidden = fieldOptions[colNbr].Contains("hidden");  // hidden field option check
                                        if (string.IsNullOrEmpty(labels[colNbr])) labels[colNbr] = dbColName;
                                        string labelNowrap = "";
                                        if (labels[colNbr].StartsWith("~"))
                                        {
                                            labels[colNbr] = labels[colNbr].Substring(1);
                                            labelNowrap = " nowrap";
                                        }
                                        // The type is recorded for the update handler, which runs
                                        // after this same build on the postback.
                                        ftypes[colNbr] = t;

                                        // draw a new form TR / TD column section
                                        string fldHdrTag = "<tr id='aefield" + (colNbr + 1) + "' class='aeformrow";
                                        if (!string.IsNullOrEmpty(fsc[colNbr]))
                                        {
                                            fldHdrTag += " ae" + fsc[colNbr];
                                            if (string.IsNullOrEmpty(lastTab)) lastTab = fsc[colNbr];
                                            if (fsc[colNbr] != curTab) curTab = fsc[colNbr];
                                        }
                                        fldHdrTag += "'>";
                                        // Rightadjust right-aligns the label cell; the other
                                        // layouts keep the default alignment.
                                        string tdLabelOpen = fldHdrTag + "<td" + labelNowrap + " class=aeformlabel valign=top>"; if (layout == Layouts.Rightadjust) { tdLabelOpen = fldHdrTag + "<td" + labelNowrap + " class=aeformlabel valign=top align=right>"; }
                                        this.Controls.Add(new LiteralControl(tdLabelOpen));

                                        // optional field properties (overwrite global properties)
                                        bool isRO = readOnly;                  // read-only behaviour
                                        bool readOnlyField = fields[colNbr].StartsWith("!");
                                        // A read-only field in add mode is hidden unless
                                        // showhidden=1.
                                        if (readOnlyField && mode==2 && !showHidden) isHidden = true;   // readonly field in add mode
                                        // Required markers and validators are off in web part
                                        // design mode.
                                        bool isRequired = fields[colNbr].StartsWith("*") && !isDesigned;       // required check
                                        int tbCol = NbrColumns;                // textbox width
                                        int tbRow = NbrRows;                   // textbox height

                                        if (trace) dmp+="|"+tbCol;

                                        // multi-line field textbox height option using the "M" prefix
                                        bool IsMultiline = false;
                                        // The M option makes the box multi-line and may set width
                                        // and rows: M40-6/updateempty is lowercased, stripped of
                                        // updateempty and slashes to 40-6, giving 40 columns and 6
                                        // rows. A part that is not a number makes TryParse set the
                                        // count to 0.
                                        if (fieldOptions[colNbr].StartsWith("M"))
                                        {
                                            IsMultiline = true;
                                            fieldOptions[colNbr] = fieldOptions[colNbr].Substring(1);
                                            string fieldOption = fieldOptions[colNbr].ToLower();
                                            if (trace) dmp += "|fop=" + fieldOption;
                                            if (fieldOption.Contains("-"))
                                            {
                                                fieldOption = fieldOption.Replace("updateempty", "").Trim('/');
                                                int p = fieldOption.IndexOf("-");
                                                string re = fieldOption.Substring(p + 1);
                                                int.TryParse(re, out tbRow);
                                                if (trace) dmp += "|r=" + tbRow;
                                                fieldOption = fieldOption.Substring(0, p);
                                            }
                                            int.TryParse(fieldOption, out tbCol);
                                            if (trace) dmp += "|c=" + tbCol;
                                        }

                                        // find lookup options in the ';' separated lookup column list
                                        string lookupSQL = "";
                                        string lookupDefault = "";
                                        bool isMltChk = false;
                                        string cascadeParentField = "";
                                        string cascadeChildField = "";
                                        // The first lookup entry naming this column, with or
                                        // without %, is used; later entries for the same column
                                        // are ignored.
                                        for (int i = 0; i < lSQL.Length; i++)
                                        {
                                            if (lSQL[i].Contains("="))
                                            {
                                                int s = lSQL[i].IndexOf("=");
                                                string lookupCol = lSQL[i].Substring(0, s);
                                                if (lookupCol == dt.Columns[colNbr].ColumnName || lookupCol == "%" + dt.Columns[colNbr].ColumnName)
                                                {
                                                    lookups[colNbr] = lookupCol;
                                                    isMltChk = lookupCol.StartsWith("%");

                                                    // lookup SQL direct from query
                                                    lookupSQL = lSQL[i].Substring(s + 1);

                                                    // cascading comboboxes
                                                    s = lookupSQL.IndexOf("/parent=");
                                                    // Suffixes are cut in the order /parent=, /child=,
                                                    // /default=, each taking everything after it, so a
                                                    // combined source must put /parent= last and
                                                    // /default= before /child=. The /parent= text names
                                                    // the previous column, and the SQL before it, with
                                                    // {v}, becomes cascadeSQL.
                                                    if (s > 0)
                                                    {
                                                        cascadeParentField = lookupSQL.Substring(s + 8);
                                                        lookupSQL = lookupSQL.Substring(0, s);
                                                        cascadeSQL = lookupSQL;
                                                    }
                                                    s = lookupSQL.IndexOf("/child=");
                                                    if (s > 0)
                                                    {
                                                        cascadeChildField = lookupSQL.Substring(s + 7);
                                                        lookupSQL = lookupSQL.Substring(0, s);
                                                        dropCheck = isRequired; // this is set for the parent combo, caution!
                                                    }    

                                                    // pre-assigned lookup value
                                                    s = lookupSQL.IndexOf("/default=");
                                                    if (s > 0)
                                                    {
                                                        // A default applies only in add mode; {year} becomes
                                                        // the current year.
                                                        if(mode==2) lookupDefault = lookupSQL.Substring(s + 9).Replace("{year}", DateTime.Today.Year.ToString());
                                                        lookupSQL = lookupSQL.Substring(0, s);
                                                    }

                                                    // replace a {userid} and {uid} placeholder in the lookupSQL string
                                                    if (lookupSQL.Contains("{userid}"))
                                                    {
                                                        lookupSQL = lookupSQL.Replace("{userid}", thisuserid);
                                                    }
                                                    else
                                                    {
                                                        if (lookupSQL.Contains("{uid}"))
                                                        {
                                                            lookupSQL = lookupSQL.Replace("{uid}", thisuser);
                                                        }
                                                    }

                                                    // replace a {mode} placeholder with the current working mode
                                                    if (lookupSQL.Contains("{mode}"))
                                                    {
                                                        lookupSQL = lookupSQL.Replace("{mode}", mode.ToString());
                                                    }

                                                    // {column} replacement from database record (e.g. modify)
                                                    if (mode == 1 && lookupSQL.Contains("{"))
                                                    {
                                                        // In update mode {Column} tokens take stored values
                                                        // of row 0 as they are, and {param} tokens take
                                                        // querystring values with quotes doubled. For the
                                                        // column named by /parent=, a postback drops the
                                                        // WHERE clause so all child values load, while a
                                                        // first load fills {v} with the stored parent value.
                                                        for (int j = 0; j < dt.Columns.Count; j++)
                                                        {
                                                            if (trace) dmp += "<br>Lookup:" + dt.Columns[j].ColumnName +"="+ dt.Rows[0][j].ToString();
                                                            lookupSQL = lookupSQL.Replace("{" + dt.Columns[j].ColumnName + "}", dt.Rows[0][j].ToString());
                                                            if (dt.Columns[j].ColumnName == cascadeParentField && lookupSQL.Contains("{v}"))
                                                            {
                                                                if (this.Page.IsPostBack)
                                                                {
                                                                    s = lookupSQL.IndexOf(" WHERE");
                                                                    if (s > 0) lookupSQL = lookupSQL.Substring(0, s);
                                                                }
                                                                else
                                                                {
                                                                    lookupSQL = lookupSQL.Replace("{v}", dt.Rows[0][j].ToString());
                                                                }
                                                            }
                                                        }
                                                        foreach (string qcol in HttpContext.Current.Request.QueryString)
                                                        {
                                                            lookupSQL = lookupSQL.Replace("{" + qcol + "}", HttpContext.Current.Request.QueryString[qcol].Replace("'", "''"));
                                                        }
                                                    }
                                                    else if (mode == 2 && lookupSQL.Contains("{"))
                                                    {
                                                        // replace passed querystring column names (e.g. prefill)
                                                        foreach (string qcol in HttpContext.Current.Request.QueryString)
                                                        {
                                                            lookupSQL = lookupSQL.Replace("{" + qcol + "}", HttpContext.Current.Request.QueryString[qcol].Replace("'", "''"));
                                                        }
                                                        // In add mode leftover placeholders mean the WHERE
                                                        // clause depends on values not known yet, so
                                                        // everything from WHERE on is dropped: select
                                                        // Name,ID from City WHERE Country='{c}' without c in
                                                        // the querystring becomes select Name,ID from City.
                                                        if (lookupSQL.Contains("{"))
                                                        {
                                                            // add mode: SQL with a dynamic WHERE clause contains dependencies on other fields for modify mode: eliminate the WHERE clause to accept content
                                                            s = lookupSQL.IndexOf(" WHERE");
                                                            if (s > 0) lookupSQL = lookupSQL.Substring(0, s);
                                                        }
                                                    } 
                                                    if (trace) dmp += "<br>Lookup:" + lookups[colNbr] + "=" + lookupSQL+"|default="+lookupDefault+"|parent="+cascadeParentField+"|required="+isRequired+","+dropCheck;
                                                    if (logging) LogEvent("Lookup:" + lookups[colNbr] + "=" + lookupSQL);
                                                    break;
                                                }
                                            }
                                        }

                                        // field label
                                        if (!isHidden && string.IsNullOrEmpty(cascadeChildField))
                                        {
                                            // The label is skipped for hidden fields and for a
                                            // cascade parent, whose name is shown in its child's
                                            // label instead; required fields get a red star.
                                            Label fieldLabel=new Label();  // label
                                            string ecol;
                                            if (!string.IsNullOrEmpty(lblStyle))
                                            {
                                                ecol = "<span class='aeformlabel aeformlabel" + colNbr + "' style='" + lblStyle + "'>" + labels[colNbr] + ":</span>";
                                            }
                                            else
                                            {
                                                ecol = "<span class='aeformlabel aeformlabel" + colNbr + "'>" + labels[colNbr] + ":</span>";
                                            }
                                            if (isRequired)
                                            {
                                                ecol = "<span style='color:red;font-weight:bold'>*</span>" + ecol;
                                            }
                                            fieldLabel.ID = "AESELabel" + colNbr;
                                            // A cascade child's label starts with the parent name,
                                            // separated by cascadeSeparator, or by a slash when
                                            // the separator is &nbsp;; dropCheck, set from the
                                            // parent's required flag, adds a star to that name.
                                            if (!string.IsNullOrEmpty(cascadeParentField))
                                            {
                                                string parentDecor=cascadeParentField;
                                                if(dropCheck) parentDecor="<span style='color:red;font-weight:bold'>*</span>"+cascadeParentField;
                                                if(cascadeSeparator=="&nbsp;") {
                                                    ecol=parentDecor+" / "+ecol;
                                                } else {
                                                    ecol=parentDecor+":&nbsp;"+cascadeSeparator+ecol;
                                                }
                                            }
                                            fieldLabel.Text = ecol + "&nbsp;";
                                            fieldLabel.EnableViewState = false;
                                            this.Controls.Add(fieldLabel);
                                        }
                                        // In vertical layout this is a line break, otherwise it
                                        // closes the label cell and opens the control cell.
                                        this.Controls.Add(new LiteralControl(tdOpen));


                                        // display combo box if optional "/lookups=" string passed
                                        if (!string.IsNullOrEmpty(lookupSQL))
                                        {
                                            // add a combo box with the lookup values as a list of options
                                            dropid = "EvteVikCombo" + colNbr;
                                            // On a lookup load error the field falls back to an
                                            // editable textbox, and lookups[colNbr] is cleared so
                                            // the update reads that textbox.
                                            bool lookupError = false;    // convert combo errors to textboxes

                                            // allow dropdown or multichoice
                                            if (isMltChk)
                                                chck[colNbr] = new CheckBoxList() { ID = dropid, CssClass="AESEcheckbox"};
                                            else
                                                drop[colNbr] = new DropDownList() { ID = dropid, CssClass="ms-input" };

                                            // default value lookup (for new items)
                                            string dftLookupValue="";

                                            // if SQL statement start with Select then its a lookup that will be added from database table
                                            if (lookupSQL.ToLower().StartsWith("select ") || lookupSQL.StartsWith("$"))
                                            {
                                                try
                                                {
                                                    // A $ source calls a stored procedure:
                                                    // $usp_List:@dept=5,@active=1 calls usp_List with
                                                    // string parameters @dept 5 and @active 1.
                                                    bool isSP = lookupSQL.StartsWith("$");
                                                    if (isSP) lookupSQL = lookupSQL.Substring(1);

                                                    // replace a {userid} and {uid} placeholder in the lookupSQL string
                                                    if (lookupSQL.Contains("{userid}"))
                                                    {
                                                        lookupSQL = lookupSQL.Replace("{userid}", thisuserid);
                                                    }
                                                    else
                                                    {
                                                        if (lookupSQL.Contains("{uid}"))
                                                        {
                                                            lookupSQL = lookupSQL.Replace("{uid}", thisuser);
                                                        }
                                                    }

                                                    // add SQL data source for lookup labels
                                                    myDbConn.Open();
                                                    DataSet myDataSet = new DataSet();
                                                    if (isSP)
                                                    {
                                                        SqlCommand spCmd = new SqlCommand();  // stored procedure
                                                        spCmd.Connection = myDbConn;
                                                        spCmd.CommandType = CommandType.StoredProcedure;
                                                        int inpPos=lookupSQL.IndexOf(":");
                                                        if(inpPos > 0) {
                                                            string spParms=lookupSQL.Substring(inpPos+1);
                                                            string[] spParmAssigns=spParms.Split(',');
                                                            for(int spp=0;spp<spParmAssigns.Length;spp++) {
                                                                int spAssignPos=spParmAssigns[spp].IndexOf("=");
                                                                if(spAssignPos>0) {
                                                                    string spParm=spParmAssigns[spp].Substring(0,spAssignPos).Trim();
                                                                    string spValue=spParmAssigns[spp].Substring(spAssignPos+1).Trim();
                                                                    spCmd.Parameters.Add(new SqlParameter(spParm,spValue));
                                                                    if(trace) dmp+="<li>SP Parameter:"+spParm+"="+spValue;
                                                                }    
                                                            }
                                                            lookupSQL=lookupSQL.Substring(0,inpPos).Trim();
                                                        }
                                                        spCmd.CommandText = lookupSQL;
                                                        SqlDataAdapter spAdapter = new SqlDataAdapter(spCmd);
                                                        spAdapter.Fill(myDataSet);
                                                    }
                                                    else
                                                    {
                                                        SqlCommand dropCmd = new SqlCommand(lookupSQL, myDbConn);    // ADO.NET
                                                        SqlDataAdapter dropDa = new SqlDataAdapter(dropCmd);
                                                        dropDa.Fill(myDataSet);
                                                    }

                                                    // allowempty adds a blank row to lookup data in add
                                                    // mode, giving an empty choice.
                                                    if (allowEmptyLookups && mode == 2)
                                                    {
                                                        DataRow dr = myDataSet.Tables[0].NewRow();
                                                        myDataSet.Tables[0].Rows.Add(dr);
                                                    }

                                                    // 1.1.7 sorting
                                                    if (mode == 2)  // 1.1.9d
                                                    {
                                                        // Lookups are sorted by their first column only in
                                                        // add mode, with sortlookups not set to 0 and no
                                                        // ORDER BY in the SQL.
                                                        if (sortLookups && !lookupSQL.ToLower().Contains("order by"))  // 1.1.9d allow no sorting
                                                        {
                                                            myDataSet.Tables[0].DefaultView.Sort = myDataSet.Tables[0].Columns[0].ColumnName;
                                                            if (trace) dmp += "<br>sorting by:" + myDataSet.Tables[0].Columns[0].ColumnName;
                                                        }
                                                    }

                                                    // bind labels
                                                    if (isMltChk)
                                                    {
                                                        // group layout
                                                        if (fieldOptions[colNbr].StartsWith("columns="))
                                                        {
                                                            // columns=N lays the checkboxes out in N columns; a
                                                            // non-numeric N throws and the lookup falls back to
                                                            // a textbox.
                                                            string cols = fieldOptions[colNbr].Substring(8);
                                                            chck[colNbr].RepeatColumns = int.Parse(cols);
                                                        }

                                                        // Column 0 is the text and column 1 the value; an
                                                        // optional column 2 of True preselects, column 3
                                                        // gives a text color, and column 4 of False disables
                                                        // an item, matched by position in the bound view.
                                                        chck[colNbr].DataSource = myDataSet.Tables[0].DefaultView;
                                                        chck[colNbr].DataTextField = myDataSet.Tables[0].Columns[0].ColumnName;
                                                        chck[colNbr].DataValueField = myDataSet.Tables[0].Columns[1].ColumnName;
                                                        chck[colNbr].DataBind();
                                                        if (trace) dmp += "<br>Value=" + dt.Rows[0][colNbr].ToString();

                                                        // Presetting the checkboxes with 3rd column option
                                                        if (myDataSet.Tables[0].Columns.Count >= 3)
                                                        {
                                                            DataView dv = myDataSet.Tables[0].DefaultView;
                                                            if (trace) dmp += "<br>Nbr Checkboxes=" + dv.Count;
                                                            for (int k = 0; k < dv.Count; k++)
                                                            {
                                                                if (trace) dmp += "<br>Checkbox preset:" + dv[k][0].ToString() + "=" + dv[k][2].ToString();
                                                                if (dv[k][2].ToString() == "True")
                                                                {
                                                                    chck[colNbr].Items[k].Selected = true;
                                                                }
                                                            }
                                                        }

                                                        // iterate the RBG colors
                                                        if (myDataSet.Tables[0].Columns.Count >= 4)
                                                        {
                                                            DataView dv = myDataSet.Tables[0].DefaultView;
                                                            for (int k = 0; k < dv.Count; k++)
                                                            {
                                                                string rgb = dv[k][3].ToString();
                                                                if (trace) dmp += "|Color:" + rgb;
                                                                if (!string.IsNullOrEmpty(rgb))
                                                                {
                                                                    chck[colNbr].Items[k].Attributes.Add("style", "color:" + rgb);
                                                                }
                                                            }
                                                        }

                                                        // 1.1.4 iterate the enable/disable options
                                                        if (myDataSet.Tables[0].Columns.Count >= 5)
                                                        {
                                                            DataView dv = myDataSet.Tables[0].DefaultView;
                                                            for (int k = 0; k < dv.Count; k++)
                                                            {
                                                                string enabled = dv[k][4].ToString();
                                                                if (trace) dmp += "|Enabled:" + enabled;
                                                                if (enabled=="False")
                                                                {
                                                                    chck[colNbr].Items[k].Enabled=false;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else if ((mode == 1 || string.IsNullOrEmpty(cascadeParentField) || this.Page.IsPostBack))
                                                    {
                                                        // A dropdown is bound in update mode, on postbacks,
                                                        // or when it is not a cascade child; a child in a
                                                        // fresh add form stays empty until the parent
                                                        // changes.
                                                        if (trace) dmp += "<li>Dropdown DataBind:" + colNbr;
                                                        if (logging) LogEvent("Dropdown DataBind:" + colNbr);
                                                        drop[colNbr].DataSource = myDataSet.Tables[0].DefaultView;
                                                        drop[colNbr].DataTextField = myDataSet.Tables[0].Columns[0].ColumnName;
                                                        drop[colNbr].DataValueField = myDataSet.Tables[0].Columns[1].ColumnName;
                                                        drop[colNbr].DataBind();
                                                    }

                                                    myDbConn.Close();

                                                    // rainbow sorting on all dropdown items
                                                    if (!isMltChk) {
                                                        // A background-color: or color: part in an item text
                                                        // becomes the item's style and is cut from the text,
                                                        // so Red color:#c00 shows Red in that color;
                                                        // background-color: is tested first because it also
                                                        // contains color:.
                                                        foreach (ListItem vi in drop[colNbr].Items) {
                                                            if (vi.Text.Contains("background-color:")) {
                                                                int p = vi.Text.IndexOf("background-color:");
                                                                vi.Attributes.Add("style", vi.Text.Substring(p));
                                                                vi.Text = vi.Text.Substring(0, p);
                                                            } else if(vi.Text.Contains("color:")) {
                                                                int p=vi.Text.IndexOf("color:");
                                                                vi.Attributes.Add("style", vi.Text.Substring(p));
                                                                vi.Text=vi.Text.Substring(0, p);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    if (myDbConn != null) myDbConn.Close();   // the next lookup opens it again
                                                    if (showAllErrors) lit += "<br>Combo DataBind Error: " + exc.Message;
                                                    if (trace) dmp += "<li>Combo DataBind Error: " + exc.StackTrace;
                                                    // With errors=0 the message is hidden, but the
                                                    // textbox fallback still happens.
                                                    lookupError = true;
                                                    lookups[colNbr] = "";
                                                }

                                                // lookup combo-display update mode
                                                if (!isMltChk)
                                                {
                                                    // In update mode the stored value is selected, since
                                                    // a /default= is read only in add mode; in add mode
                                                    // a configured default is selected.
                                                    if (mode == 1)
                                                    {
                                                        if (string.IsNullOrEmpty(lookupDefault)) lookupDefault=dt.Rows[0][colNbr].ToString();
                                                        drop[colNbr].SelectedValue = lookupDefault;
                                                        dftLookupValue = lookupDefault;
                                                    }
                                                    else if (mode == 2 && !string.IsNullOrEmpty(lookupDefault))
                                                    {
                                                        if (trace) dmp += "<br>Lookup Combo Default=" + lookupDefault;
                                                        drop[colNbr].SelectedValue = lookupDefault;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // not a SQL select statement so its a list of options where a pipe separator was coded "text1:value1|text2:value2"
                                                string[] Lookups = lookupSQL.Split('|');
                                                bool defaultSelected = false;
                                                for (int k = 0; k < Lookups.Length; k++)
                                                {
                                                    // Fixed list items are value:text split at the first
                                                    // colon, ~ standing for a literal colon, and a
                                                    // leading ! marks the default: !O:Open|C:Closed
                                                    // lists Open and Closed with O selected. An item
                                                    // without a colon uses the same text for both.
                                                    bool lookupDefaultValue = Lookups[k].StartsWith("!");
                                                    if (lookupDefaultValue) Lookups[k] = Lookups[k].Substring(1); // a "!" prefix marks the default option

                                                    string lookupText = Lookups[k]; string lookupValue = Lookups[k];
                                                    int dc = Lookups[k].IndexOf(":");
                                                    if (dc >= 0)   // check for value and text an split into value / text pairs at the first colon
                                                    {
                                                        lookupText = Lookups[k].Substring(dc + 1); lookupValue = Lookups[k].Substring(0, dc);
                                                    }
                                                    lookupText = lookupText.Replace("~", ":");
                                                    lookupValue = lookupValue.Replace("~", ":");
                                                    if (trace) dmp += "<br>- " + lookupText + "|" + lookupValue;

                                                    if (isMltChk)
                                                    {
                                                        chck[colNbr].Items.Add(new ListItem(lookupText, lookupValue));
                                                        // A checkbox item is checked in update mode only
                                                        // when its value equals the whole stored value, so a
                                                        // stored A,B checks nothing.
                                                        if (mode == 1 && lookupValue == dt.Rows[0][colNbr].ToString())
                                                        {
                                                            chck[colNbr].Items[k].Selected = true;
                                                        }
                                                    }
                                                    else
                                                        drop[colNbr].Items.Add(new ListItem(lookupText, lookupValue));
                                                    // Only the first ! item is selected, and its text is
                                                    // kept for the read-only textbox.
                                                    if (!isMltChk && !defaultSelected)
                                                    {
                                                        if (lookupDefaultValue)
                                                        {
                                                            drop[colNbr].Items[k].Selected = true;
                                                            dftLookupValue = lookupText;
                                                            defaultSelected = true;
                                                        }
                                                    }
                                                }

                                                // display current value in combobox
                                                if (isMltChk)
                                                {
                                                    // multichoice
                                                    if (fieldOptions[colNbr].StartsWith("columns="))
                                                    {
                                                        string cols = fieldOptions[colNbr].Substring(8);
                                                        chck[colNbr].RepeatColumns = int.Parse(cols);
                                                    }
                                                }
                                                else if (mode == 1)
                                                {
                                                    // In update mode the stored value replaces any !
                                                    // default.
                                                    drop[colNbr].SelectedValue = dt.Rows[0][colNbr].ToString();
                                                    dftLookupValue = dt.Rows[0][colNbr].ToString();
                                                }
                                                else if (mode == 2 && !string.IsNullOrEmpty(lookupDefault))
                                                {
                                                    drop[colNbr].SelectedValue = lookupDefault;
                                                }
                                            }

                                            // finalize a dropdown list
                                            if (isMltChk)
                                                chck[colNbr].EnableViewState = false;
                                            else
                                            {
                                                drop[colNbr].EnableViewState = false;
                                                // aefieldN numbers the fields from 1 for styling.
                                                drop[colNbr].CssClass="ms-input aedropdown aefield"+(colNbr+1);

                                                // 1.1.9 combo extensibility
                                                if (fieldOptions[colNbr].StartsWith("onchange="))
                                                {
                                                    // onchange=script adds that script as the dropdown's
                                                    // onChange handler.
                                                    drop[colNbr].Attributes.Add("onChange","javascript:"+fieldOptions[colNbr].Substring(9));
                                                }
                                            }

                                            if (isMltChk)
                                            {
                                                this.Controls.Add(chck[colNbr]);
                                                // Select All links appear with selectall=1; Deselect
                                                // All needs deselectall=1 as well.
                                                if (selectAll) {
                                                    this.Controls.Add(new LiteralControl("<p class=AESEselectall style='text-align:right'><a class=AESEselectallLink href='#' onclick=\"javascript:CheckBoxSelectAll('" + chck[colNbr].ClientID + "',true)\">Select All</a>"));
                                                }
                                                if (selectAll) {
                                                    if(deselectAll) this.Controls.Add(new LiteralControl("&nbsp;|&nbsp;<a class=AESEselectallLink href='#' onclick=\"javascript:CheckBoxSelectAll('" + chck[colNbr].ClientID + "',false)\">Deselect All</a>"));
                                                }
                                                if (selectAll) {
                                                    this.Controls.Add(new LiteralControl("</p>"));
                                                }
                                            } else {
                                                // Read-only or failed lookups show a grey textbox
                                                // and the dropdown is not added to the page; for a
                                                // read-only lookup the update still reads the
                                                // dropdown's value as set here.
                                                if (readOnly || readOnlyField || lookupError)
                                                {
                                                    // grey text box instead of combo box
                                                    drop[colNbr].Enabled = false;    // no ro property for combo available
                                                    tbox[colNbr] = new TextBox();
                                                    dropid = "EvteVikTextbox" + colNbr;
                                                    tbox[colNbr].ID = dropid;
                                                    tbox[colNbr].CssClass="ms-input";
                                                    if (!lookupError) tbox[colNbr].ReadOnly = true;    // editable textbox instead of combo in error mode
                                                    tbox[colNbr].Text = dftLookupValue;
                                                    this.Controls.Add(tbox[colNbr]);
                                                }
                                                else
                                                {
                                                    // RequiredFieldValidator treats an item with an
                                                    // empty value as no choice.
                                                    if (isRequired && !wpEditing && !isHidden && !readOnlyField)
                                                    {
                                                        // add input required validator 
                                                        RequiredFieldValidator validator = new RequiredFieldValidator();
                                                        validator.ErrorMessage = "please choose a value<br/>";
                                                        validator.ControlToValidate = dropid;
                                                        validator.Display = ValidatorDisplay.Dynamic;
                                                        validator.ForeColor = ColorTranslator.FromHtml("red");
                                                        validator.EnableClientScript = true;
                                                        validator.EnableViewState = false;
                                                        validator.ValidationGroup = webPartID;
                                                        this.Controls.Add(validator);
                                                    }
                                                    if (!string.IsNullOrEmpty(cascadeParentField))
                                                    {
                                                        // place parent and child combo into the update panel
                                                        if (trace) {
                                                          dmp +="<br>adding Updatepanel:" + colNbr + "|" + dropid;
                                                        }
                                                        if (logging) LogEvent("adding Updatepanel" + colNbr + "|" + dropid);

                                                        // A cascade child goes into the update panel
                                                        // together with the combo one column before it, its
                                                        // parent, which is not added anywhere else.
                                                        Control cph = updatePanel.ContentTemplateContainer;
                                                        if (trace) cph.Controls.Add(panelTrace);
                                                        cph.Controls.Add(drop[colNbr-1]);
                                                        cph.Controls.Add(new LiteralControl(cascadeSeparator));
                                                        cph.Controls.Add(drop[colNbr]);
                                                        this.Controls.Add(updatePanel);
                                                    }
                                                    else if (string.IsNullOrEmpty(cascadeChildField))
                                                        this.Controls.Add(drop[colNbr]);
                                                    else
                                                    {
                                                        // The cascade parent posts back on change and
                                                        // reloads the child through the handler; it reaches
                                                        // the page only inside its child's panel.
                                                        drop[colNbr].SelectedIndexChanged+=new EventHandler(EvteVikCascadeParentCombo_SelectedIndexChanged);
                                                        drop[colNbr].AutoPostBack = true;
                                                        if(trace) dmp+="<br>Cascade Parent:"+colNbr;
                                                        cascadeParent=colNbr;
                                                    }
                                                }
                                            }
                                        }
                                        else if (t == "System.String" || isNum || t == "System.Guid" || t == "System.TimeSpan")
                                        {
                                            // add a text textbox
                                            tbox[colNbr] = new TextBox();
                                            // Text, numeric, GUID and time columns all get a
                                            // textbox.
                                            dropid = "EvteVikTextbox" + colNbr;
                                            tbox[colNbr].ID = dropid;
                                            tbox[colNbr].CssClass="ms-input aetextbox";

                                            // field options after the slash
                                            if (!string.IsNullOrEmpty(fieldOptions[colNbr]) && !IsMultiline)    // Mltiline has priority over option checks
                                            {
                                                // Non-M options: updateempty and slashes are
                                                // removed, password switches to masked input, and
                                                // the rest is read as the width; text like hidden or
                                                // email makes TryParse set the width to 0, which
                                                // leaves the size unset.
                                                string fieldOption = fieldOptions[colNbr].ToLower();
                                                fieldOption = fieldOption.Replace("updateempty", "").Trim('/');
                                                if (fieldOption.Contains("password"))
                                                {
                                                    tbox[colNbr].TextMode = TextBoxMode.Password;
                                                    fieldOption = fieldOption.Replace("password", "");
                                                }
                                                int.TryParse(fieldOption, out tbCol);
                                                if (trace) dmp += "|" + tbCol;
                                            }
                                            // Time columns get a fixed five-character box for
                                            // hh:mm.
                                            if (t == "System.TimeSpan")
                                            {
                                                tbox[colNbr].Columns = 5;    // fixed size
                                            }
                                            else
                                            {
                                                tbox[colNbr].Columns = tbCol;
                                            }
                                            if (isNum)
                                            {
                                                // currency validation: single, double, int16, byte ... numbers
                                                tbox[colNbr].Style["text-align"] = "right";
                                                // Numeric columns always get 12 columns and right
                                                // alignment, overriding any width option.
                                                tbox[colNbr].Columns = 12;  // increased from 6 simple decimal places to numbers with 999'999'999'999.999
                                                // Integer and decimal columns get a pattern
                                                // validator, floats and doubles none: decimals allow
                                                // an optional minus, no leading zero before other
                                                // digits and a fraction after decimalPoint, so -12.5
                                                // passes and 012 fails; integers accept any digits,
                                                // so 007 passes.
                                                if (!wpEditing && !(t == "System.Single" || t == "System.Double"))   // dont do this for floats/doubles
                                                {
                                                    // add decimal validation
                                                    RegularExpressionValidator regularValidator = new RegularExpressionValidator();
                                                    regularValidator.ErrorMessage = reqErrTxt + "<br/>";
                                                    if (t == "System.Decimal")
                                                    {
                                                        if (decimalPoint == ",") {
                                                            regularValidator.ValidationExpression = "^-?(0|[1-9]\\d*)(\\,\\d+)?$";   //comma as decimal point
                                                        } else {
                                                            regularValidator.ValidationExpression = "^-?(0|[1-9]\\d*)(\\.\\d+)?$";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        regularValidator.ValidationExpression = "^-?\\d+$";   // integers only
                                                    }
                                                    regularValidator.ControlToValidate = dropid;
                                                    regularValidator.Display = ValidatorDisplay.Dynamic;
                                                    regularValidator.EnableClientScript = true;
                                                    regularValidator.EnableViewState = false;
                                                    regularValidator.ValidationGroup = webPartID;
                                                    this.Controls.Add(regularValidator);
                                                    if (trace) dmp += "|regex=" + regularValidator.ValidationExpression;
                                                }
                                            }
                                            else if (len > 256 || IsMultiline)
                                            {
                                                // Multi-line comment box
                                                tbox[colNbr].TextMode = TextBoxMode.MultiLine;
                                                tbox[colNbr].Wrap = true;
                                                tbox[colNbr].Rows = tbRow;
                                                // Multi-line boxes come from a length over 256 or
                                                // the M option; only M boxes get a MaxLength.
                                                if(IsMultiline) tbox[colNbr].MaxLength=len;
                                            }
                                            else
                                            {
                                                // Single-line boxes are limited to the column
                                                // length; the exact option email adds an address
                                                // pattern validator.
                                                tbox[colNbr].MaxLength = len;
                                                // 1.1.9 add fieldoption for e-mail checking
                                                if (fieldOptions[colNbr] == "email")
                                                {
                                                    // add e-mail validation
                                                    RegularExpressionValidator emailValidator = new RegularExpressionValidator();
                                                    emailValidator.ErrorMessage = "please enter a valid e-mail address<br/>";
                                                    emailValidator.ValidationExpression = "\\w+([-+.']\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*";
                                                    emailValidator.ControlToValidate = dropid;
                                                    emailValidator.Display = ValidatorDisplay.Dynamic;
                                                    emailValidator.EnableClientScript = true;
                                                    emailValidator.EnableViewState = false;
                                                    emailValidator.ForeColor = ColorTranslator.FromHtml("#cc0000");
                                                    emailValidator.ValidationGroup = webPartID;
                                                    this.Controls.Add(emailValidator);
                                                    if (trace) dmp += "|email regex";
                                                }
                                            }                                                                           
                                            // update mode: populate database value
                                            if (mode == 1)
                                            {
                                                string tval = dt.Rows[0][colNbr].ToString();
                                                if (trace) dmp += "|val=" + tval;
                                                // Stored decimals with a dot are reformatted with
                                                // numberformat, default N: in a culture writing
                                                // 1234.5 that gives 1,234.50, and with decimalPoint
                                                // . the commas are removed, leaving 1234.50.
                                                if (t == "System.Decimal" && tval.Contains("."))   // currency string in Swiss format
                                                {
                                                    double currency = double.Parse(tval);
                                                    tval = String.Format("{0:" + currencyFmt + "}", currency);
                                                    if (decimalPoint == ".") {
                                                        tval = tval.Replace(",", "");
                                                    }
                                                }
                                                else if (t == "System.TimeSpan" && tval.EndsWith(":00"))   // trancate secs for date comparison
                                                {
                                                    // A time stored as 08:30:00 shows 08:30; other
                                                    // seconds stay.
                                                    tval = tval.Remove(tval.Length - 3);
                                                }

                                                tbox[colNbr].Text = tval;
                                                if (trace) dmp += "|updated..";
                                            }
                                            // Presets apply in add mode, to hidden fields and to
                                            // empty stored values; {userid}, {uid} and
                                            // {useraccount} replace the whole preset,
                                            // {useraccount} keeping the text after the first |.
                                            if (mode == 2 || isHidden || valueDefault)
                                            {
                                                // new item insert: prepopulate prefixed value from db defaults
                                                if (!string.IsNullOrEmpty(preset[colNbr]))
                                                {
                                                    if (preset[colNbr].Contains("{userid}")) {
                                                        preset[colNbr]=thisuserid;
                                                    } else if (preset[colNbr].Contains("{uid}")) {
                                                        preset[colNbr]=thisuser;
                                                    } else if (preset[colNbr].Contains("{useraccount}")) {
                                                        string fUser=thisuserid;
                                                        int p=fUser.IndexOf("|");
                                                        if(p>0) fUser=fUser.Substring(p+1);
                                                        preset[colNbr]=fUser;
                                                    }
                                                    if (preset[colNbr].Contains("{url}"))
                                                    {
                                                        preset[colNbr] = preset[colNbr].Replace("{url}", pageUrl);
                                                    }
                                                    // {urlN} takes the Nth /-separated part after the
                                                    // scheme: when that part reads
                                                    // host/sites/a/page.aspx, {url0} is host and {url2}
                                                    // is a, while {url} alone is the whole URL.
                                                    if (preset[colNbr].Contains("{url"))
                                                    {
                                                        string purl = pageUrl;
                                                        int purlpos = purl.IndexOf("://");
                                                        if (purlpos > 0) purl = purl.Substring(purlpos + 3);
                                                        string[] purlsplit = purl.Split('/');
                                                        for (int purli = 0; purli < purlsplit.Length; purli++)
                                                        {
                                                            preset[colNbr] = preset[colNbr].Replace("{url" + purli + "}", purlsplit[purli]);
                                                        }
                                                    }
                                                    // replace a {parameters} from the posted form when in edit mode and from the querystring if in add-mode
                                                    foreach (string qcol in HttpContext.Current.Request.QueryString)
                                                    {
                                                        // {param} tokens take querystring values as they
                                                        // are.
                                                        preset[colNbr] = preset[colNbr].Replace("{" + qcol + "}", HttpContext.Current.Request.QueryString[qcol]);
                                                    }
                                                    if (trace) dmp += "/Preset=" + preset[colNbr];
                                                    // The preset lands in the box; a {modifiedby} preset
                                                    // is applied right after in every mode and puts in
                                                    // the short user name, so each edit records the
                                                    // current user.
                                                    tbox[colNbr].Text = preset[colNbr];
                                                }
                                            }
                                            // always check modifiedby field
                                            if (preset[colNbr] == "{modifiedby}"){ tbox[colNbr].Text = thisuser; }

                                            // hide element if option was enabled
                                            if (isHidden)
                                            {
                                                // A hidden textbox is not rendered and posts
                                                // nothing, so the update writes the value set here,
                                                // the stored or preset value.
                                                tbox[colNbr].Visible = false;
                                            }

                                            // read only check
                                            tbox[colNbr].EnableViewState = false;
                                            // A read-only TextBox keeps the text set here on
                                            // postback, so read-only fields write back their
                                            // stored value.
                                            if (isRO || readOnlyField) {
                                              tbox[colNbr].ReadOnly = true;
                                              tbox[colNbr].BackColor = ColorTranslator.FromHtml("#e7e7e7");
                                            }

                                            // add input required validator
                                            if (isRequired && !wpEditing && !isHidden && !readOnlyField)
                                            {
                                                RequiredFieldValidator validator = new RequiredFieldValidator();
                                                validator.ErrorMessage = reqErrTxt + "<br/>";
                                                validator.ControlToValidate = dropid;
                                                validator.Display = ValidatorDisplay.Dynamic;
                                                validator.EnableClientScript = true;
                                                validator.EnableViewState = false;
                                                validator.ValidationGroup = webPartID;
                                                this.Controls.Add(validator);
                                            }

                                            this.Controls.Add(tbox[colNbr]);

                                            // integrate SharePoint 2013 Asset Picker									
                                            if (fieldOptions[colNbr] == "asset")
                                            {
                                                // add an asset selection button after the textbox
                                                this.Controls.Add(new LiteralControl("&nbsp;<img src='/_layouts/images/upload.gif' onclick='AEopenAssetPicker()' style='border:none;cursor:pointer' title='add asset..'>"));

                                                // prepare a selection script after /_layouts/15/selectorcontrols.js
                                                assetPathClientID = tbox[colNbr].ClientID;
                                                if (trace) dmp += "<li>AssetPath=" + assetPathClientID;
                                            }

                                        }												

                                        else if (t == "System.Boolean")
                                        {
                                            // add a checkbox for boolean values
                                            cbox[colNbr] = new CheckBox();
                                            dropid = "EvteVikCheckbox" + colNbr;
                                            cbox[colNbr].ID = dropid;
                                            cbox[colNbr].CssClass="ms-input aecheckbox";
                                            cbox[colNbr].EnableViewState = false;
                                            // In update mode a stored True checks the box.
                                            if (mode == 1 && dt.Rows[0][colNbr].ToString() == "True")
                                            {
                                                cbox[colNbr].Checked = true;  // current checkbox in update mode
                                            }
                                            if (mode == 2 || isHidden)
                                            {
                                                if (!string.IsNullOrEmpty(preset[colNbr]))
                                                {
                                                    // replace a {parameters} from the posted form when in edit mode and from the querystring if in add-mode
                                                    foreach (string qcol in HttpContext.Current.Request.QueryString)
                                                    {
                                                        preset[colNbr] = preset[colNbr].Replace("{" + qcol + "}", HttpContext.Current.Request.QueryString[qcol]);
                                                    }
                                                    // A preset of 1, possibly from a {param} querystring
                                                    // value, checks the box in add mode or when hidden.
                                                    if (preset[colNbr]=="1") {
                                                        cbox[colNbr].Checked = true;   // preset checked in addmode
                                                    }
                                                }
                                            }
                                            if (isRO || readOnlyField) {
                                              cbox[colNbr].Enabled = false;
                                            }
                                            if (isHidden)
                                            {
                                                cbox[colNbr].Visible = false;
                                            }

                                            // add javascript require
                                            if (isRequired && !wpEditing && !isHidden && !readOnlyField)
                                            {
                                                // The CustomValidator has no ControlToValidate, so
                                                // its client function runs on every validation;
                                                // mandatoryCheckbox keeps only the last required
                                                // checkbox, the one that function tests.
                                                cbox[colNbr].CausesValidation = true;
                                                CustomValidator validator = new CustomValidator();       // custom validator adds an OnClick event handler to the checkbox
                                                validator.ID = dropid + "_Validator";
                                                validator.ErrorMessage = "mandatory field<br/>";
                                                validator.EnableClientScript = true;
                                                validator.ValidationGroup = webPartID;
                                                validator.ClientValidationFunction = "validateCheckBox";
                                                this.Controls.Add(validator);
                                                mandatoryCheckbox = dropid;
                                            }

                                            this.Controls.Add(cbox[colNbr]);
                                        }
                                        else if (t == "System.DateTime")
                                        {
                                            // datepicker control
                                            dtc[colNbr] = new DateTimeControl();
                                            dropid = "EvteVikDatePicker" + colNbr;
                                            dtc[colNbr].ID = dropid;
                                            // The picker uses the web's locale, which also decides
                                            // how the update handler's date strings are formatted.
                                            dtc[colNbr].LocaleId = SPContext.Current.Web.Locale.LCID;
                                            dtc[colNbr].EnableViewState = false;

                                            // 1.2.5 duration timepickers
                                            if (fieldOptions[colNbr] == "Duration")
                                            {
                                                // Duration pickers show time only and keep view
                                                // state outside web part edit mode.
                                                dtc[colNbr].DateOnly = false;   // 1.2.6 fix for time() present
                                                dtc[colNbr].TimeOnly = true;
                                                if (!wpEditing)
                                                {
                                                    dtc[colNbr].EnableViewState = true;  // 1.2.5b
                                                }
                                                // In update mode the duration shown is this column's
                                                // stored time minus the previous column's, as hours
                                                // and minutes on today: 08:30 to 09:45 shows 01:15;
                                                // whole days are dropped, so 26 hours shows 02:00.
                                                if (mode == 1 && !dt.Rows[0].IsNull(colNbr))
                                                {
                                                    // calc duration from start time
                                                    DateTime st = DateTime.Parse(dt.Rows[0][colNbr - 1].ToString());
                                                    DateTime at = DateTime.Parse(dt.Rows[0][colNbr].ToString());
                                                    TimeSpan ts = at.Subtract(st);
                                                    DateTime td = DateTime.Today;
                                                    td = td.AddHours(ts.Hours);
                                                    dtc[colNbr].SelectedDate = td.AddMinutes(ts.Minutes);
                                                }
                                                if (trace) dmp += "|Duration";
                                            }
                                            else if (preset[colNbr] == "{now}" || fieldOptions[colNbr] == "T" || fieldOptions[colNbr] == "Tpast")
                                            {
                                                // {now}, T and Tpast show a time part outside web
                                                // part edit mode and date only while editing.
                                                if (!wpEditing) {
                                                    dtc[colNbr].DateOnly = false;  // 1.1.9e now for time() field /{now} now preset option prefix
                                                    dtc[colNbr].EnableViewState = true;
                                                } else {
                                                    dtc[colNbr].DateOnly = true;
                                                }
                                            }
                                            else
                                            {
                                                dtc[colNbr].DateOnly = true;   // show calendar only in default case
                                            }

                                            if (fieldOptions[colNbr] == "Tpast")
                                            {
                                                // Tpast caps the picker at now and adds a compare
                                                // validator on the picker's inner date box,
                                                // addressed as id$idDate.
                                                dtc[colNbr].MaxDate = DateTime.Now;    // 1.2.2
                                                CompareValidator validator = new CompareValidator();
                                                validator.ErrorMessage = "Datum muss kleiner/gleich heute sein<br/>";
                                                validator.Type = ValidationDataType.Date;
                                                validator.Operator = ValidationCompareOperator.LessThanEqual;
                                                validator.ControlToValidate = dropid + "$" + dropid + "Date";
                                                validator.ValueToCompare = DateTime.Today.ToShortDateString();
                                                validator.Display = ValidatorDisplay.Dynamic;
                                                validator.EnableClientScript = true;
                                                validator.EnableViewState = false;
                                                validator.ForeColor = ColorTranslator.FromHtml("#cc0000");
                                                validator.ValidationGroup = webPartID;
                                                this.Controls.Add(validator);
                                            }
                                            else if (fieldOptions[colNbr] == "Duration")
                                            {
                                                // The Duration validator runs validateDuration from
                                                // RenderContents to block a zero time.
                                                CustomValidator validator = new CustomValidator();   // validator to block empty-time
                                                validator.ID = dropid + "_Validator";
                                                validator.ErrorMessage = "Bitte einen Wert ungleich Null eingeben";
                                                validator.Display = ValidatorDisplay.Dynamic;
                                                validator.EnableClientScript = true;
                                                validator.ValidationGroup = webPartID;
                                                validator.ClientValidationFunction = "validateDuration";
                                                validator.ForeColor = ColorTranslator.FromHtml("#cc0000");
                                                this.Controls.Add(validator);
                                                // Only the last Duration field is kept for
                                                // validateDuration.
                                                dtcDurationId = colNbr;
                                                dtcDurationName = dropid;
                                            }

                                            if (isRequired && !wpEditing && !isHidden && !readOnlyField)
                                            {
                                                // datecombo invisible validator                
                                                RequiredFieldValidator validator = new RequiredFieldValidator();
                                                validator.ErrorMessage = reqErrTxt + "<br/>";
                                                // The required check also targets the picker's inner
                                                // date box.
                                                validator.ControlToValidate = dropid + "$" + dropid + "Date";
                                                validator.Display = ValidatorDisplay.Dynamic;
                                                validator.EnableClientScript = true;
                                                validator.EnableViewState = false;
                                                validator.ForeColor = ColorTranslator.FromHtml("#cc0000");
                                                validator.ValidationGroup = webPartID;
                                                this.Controls.Add(validator);
                                            }

                                            // prepopulate
                                            try
                                            {
                                                // In update mode the stored date is parsed into the
                                                // picker, except for Duration fields, which were set
                                                // above.
                                                if (mode == 1 && !dt.Rows[0].IsNull(colNbr) && fieldOptions[colNbr] != "Duration")
                                                {
                                                    dtc[colNbr].SelectedDate = DateTime.Parse(dt.Rows[0][colNbr].ToString());    // update
                                                }
                                                if (isRO || readOnlyField)
                                                {
                                                    // hide edit icon
                                                    ((TextBox)dtc[colNbr].Controls[0]).Attributes.Add("readonly", "readOnly");
                                                    // Read-only pickers get a readonly inner box and a
                                                    // blank image in place of the calendar icon.
                                                    dtc[colNbr].CalendarImageUrl = "/_layouts/images/BellaRen/null.gif";
                                                }


                                                // 1.2.1 Timestamp and Today Preset option 
                                                if (preset[colNbr] == "{timestamp}")
                                                {
                                                    // {timestamp} always shows today, while the update
                                                    // stores the current time instead; {today} shows
                                                    // today only in add mode.
                                                    dtc[colNbr].SelectedDate = DateTime.Today;
                                                }
                                                else if (mode == 2 && preset[colNbr] == "{today}")
                                                {
                                                    dtc[colNbr].SelectedDate = DateTime.Today;
                                                }
                                                else 
                                                {
                                                    // {now} fills the current time in add mode or for an
                                                    // empty stored value; other presets with {param}
                                                    // tokens are filled from the querystring and used
                                                    // only when the result parses as a date.
                                                    if( (mode == 2 || valueDefault) && preset[colNbr] == "{now}" && !wpEditing)
                                                    {
                                                        dtc[colNbr].SelectedDate = DateTime.Now;
                                                    }
                                                    else if (mode == 2 || isHidden || valueDefault)
                                                    {
                                                        if (preset[colNbr].Contains("{"))   // replace url and qry params
                                                        {
                                                            // replace a {parameters} from the querystring when in add-mode
                                                            foreach (string qcol in HttpContext.Current.Request.QueryString)
                                                            {
                                                                preset[colNbr] = preset[colNbr].Replace("{" + qcol + "}", HttpContext.Current.Request.QueryString[qcol]);
                                                            }

                                                            // try explicit date preset from (url) parameter
                                                            DateTime dateonly = DateTime.Today;
                                                            if(DateTime.TryParse(preset[colNbr], out dateonly)) {
                                                                dtc[colNbr].SelectedDate=dateonly;
                                                            }
                                                        }
                                                    }
                                                }
                                                if (isHidden) {
                                                   dtc[colNbr].Visible=false;
                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                lit += "<br>DateTime Control Error: " + exc.Message;
                                            }
                                            this.Controls.Add(dtc[colNbr]);
                                        }

                                        // display description underneath field
                                        if (!string.IsNullOrEmpty(description[colNbr]))
                                        {
                                            // The description appears under the control as a small
                                            // paragraph.
                                            this.Controls.Add(new LiteralControl("<p class=aeformcomment style='margin-top:3px'>" + description[colNbr] + "</p>"));
                                        }

                                        // close this column (for both layout)
                                        this.Controls.Add(new LiteralControl("</td></tr>"));
                                        if (hasTabs)
                                        {
                                            if (trace) dmp+="<br>-Tab Check:"+colNbr+"="+fsc[colNbr]+"|"+curTab+"|column "+dbcolcnt;
                                            // The section's tbody is closed when this column's
                                            // section differs from curTab or when colNbr reaches
                                            // dbcolcnt-1.
                                            if (fsc[colNbr] != curTab || colNbr == (dbcolcnt - 1))
                                            {
                                                this.Controls.Add(new LiteralControl("</tbody>"));
                                            }
                                        }
                                    }
                                }
                                this.Controls.Add(new LiteralControl("<tr><td colspan=2 style='line-height:8px'>&nbsp;</td></tr>"));

                                //close form table segment
                                this.Controls.Add(new LiteralControl("<tr><td class=aeformbuttons colspan=2 align=right style='border-top:1px solid silver;padding-top:8px'>"));

                                // optional delete button text after a pipe in the submit text
                                string deleteButtonText = "Delete";
                                // Submit|Remove splits the submit text into update and delete
                                // labels.
                                if (submit.Contains("|"))
                                {
                                    int p = submit.IndexOf("|");
                                    deleteButtonText = submit.Substring(p + 1);
                                    submit = submit.Substring(0, p);
                                }
                                if (!readOnly)
                                {
                                    // The update button shows when the update option is not 0 or
                                    // in add mode, never when read-only; its validation group is
                                    // the web part ID, so only this part's validators block it.
                                    if (showUpdate || mode == 2)
                                    {
                                        btnUpdateRecord = new Button();
                                        btnUpdateRecord.Text = submit;
                                        btnUpdateRecord.Click += new EventHandler(this.btnUpdateRecord_Click);
                                        btnUpdateRecord.CssClass="UserButton aebutton aeupdatebutton";
                                        btnUpdateRecord.ID = "AESQLUpdateButton";
                                        btnUpdateRecord.EnableViewState = false;
                                        btnUpdateRecord.ValidationGroup = webPartID;
                                        this.Controls.Add(btnUpdateRecord);
                                    }
                                }

                                //delete record button
                                if (mode == 1 && !readOnly)
                                {
                                    if (allowDelete)
                                    {
                                        this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                                        // The delete button has no validation group, so this
                                        // part's validators, all in the web part's group, do not
                                        // block it.
                                        btnDeleteRecord = new Button();
                                        btnDeleteRecord.Text = deleteButtonText;
                                        btnDeleteRecord.Click += new EventHandler(this.btnDeleteRecord_Click);
                                        btnDeleteRecord.CssClass="UserButton aebutton aedeletebutton";
                                        btnDeleteRecord.ID = "AESQLDeleteButton";
                                        btnDeleteRecord.EnableViewState = false;
                                        this.Controls.Add(btnDeleteRecord);
                                    }
                                }

                                // extra button
                                if (!string.IsNullOrEmpty(extraText))
                                {
                                    // separate extra button text from attached querystring
                                    string extraParm = "";
                                    // extrabutton is Text:url; {recid} in the URL becomes the
                                    // escaped record ID, and the button opens the URL in a
                                    // SharePoint modal dialog whose close calls
                                    // AESERefreshCallback.
                                    int eqp=extraText.IndexOf(":");
                                    if(eqp>0)
                                    {
                                        extraParm=extraText.Substring(eqp+1);
                                        extraParm=extraParm.Replace("{recid}",Uri.EscapeDataString(recID ?? ""));   // 1.1.13
                                        extraText=extraText.Substring(0,eqp);
                                    }                               
                                    this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                                    string jsFunct = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + extraParm + "', title:'" + extraText + "',dialogReturnValueCallback:AESERefreshCallback})}tdql1();";                    
                                    this.Controls.Add(new LiteralControl("<button type=button class='UserButton aebutton aeextrabutton' onclick=\"" + jsFunct + "\">" + extraText + "</button>"));
                                }

                                // close button
                                if (!string.IsNullOrEmpty(closeText))
                                {
                                    // The close button exists only in dialogs and only when
                                    // closebutton gives it a text.
                                    if (isDlg) {
                                        this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                                        btnCloseRecord = new Button();
                                        btnCloseRecord.Text = closeText;
                                        btnCloseRecord.Click += new EventHandler(this.btnClose_Click);
                                        btnCloseRecord.CssClass="UserButton aebutton aeclosebutton";
                                        btnCloseRecord.ID = "AESQLCloseButton";
                                        btnCloseRecord.EnableViewState = false;
                                        this.Controls.Add(btnCloseRecord);
                                    }
                                }

                                // cancel button
                                if (!readOnly)
                                {
                                    if (isDlg)
                                    {
                                        // The cancel button appears only in dialogs that are not
                                        // embedded and only when the form is editable.
                                        if (!embeddedEdit && !embeddedMess) {
                                            this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                                            btnCancelRecord = new Button();
                                            btnCancelRecord.Text = cancel;
                                            btnCancelRecord.Click += new EventHandler(btnCancel_Click);
                                            btnCancelRecord.CssClass="UserButton aebutton aecancelbutton";
                                            btnCancelRecord.ID = "AESQLCancelButton";
                                            btnCancelRecord.EnableViewState = false;
                                            this.Controls.Add(btnCancelRecord);
                                        }
                                    }
                                }

                                // add hidden state field for close evt
                                updateState=new HiddenField();
                                // btnClose_Click reads this field; with view state off the posted
                                // value still comes back on the next postback.
                                updateState.EnableViewState=false;
                                this.Controls.Add(updateState);

                                //close form table segment
                                this.Controls.Add(new LiteralControl("</td></tr></table></td></tr></table>"));

                                // optional footer message (after the table end tag for border format)
                                if (!string.IsNullOrEmpty(footerText))
                                {
                                    // {timestamp} in the footer becomes the server time.
                                    if (footerText.Contains("{timestamp}"))
                                    {
                                        // replace timestamp in footer string
                                        footerText = footerText.Replace("{timestamp}", DateTime.Now.ToString());
                                    }
                                    this.Controls.Add(new LiteralControl(footerText));
                                }
                                this.Controls.Add(new LiteralControl("</div>"));
                            }
                            catch (Exception exc)
                            {
                                // A failure while drawing controls ends the form build here;
                                // controls added before it stay.
                                lit += "<br>DataBind Error: " + exc.Message;
                                if (trace) dmp += "<li>" + exc.StackTrace;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        lit += "<br>SQL Execute Error: " + exc.Message;
                    }
                }
                else
                {
                    // Without a table or connection string only the message is shown.
                    lit += "<br>No Database Table specified!";
                }
            }
            else
            {
                lit += "<br>No Connection string specified!";
            }

            // when updating via the assset picker then load the picker components
            if (!string.IsNullOrEmpty(assetPathClientID))
            {
                if (trace) dmp += "<li>Loading picker scripts..";
                string sitePath = "/_layouts/15/assetpickers.js";
                // Script blocks are keyed by their path, so each picker script is registered once
                // per page even with several parts.
                if (!this.Page.ClientScript.IsClientScriptBlockRegistered(sitePath))
                {
                    string formatScript = string.Format("<script language='javascript' src='{0}'></script>", sitePath);
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), sitePath, formatScript);
                }
                sitePath = "/_layouts/15/selectorcontrols.js";
                if (!this.Page.ClientScript.IsClientScriptBlockRegistered(sitePath))
                {
                    string formatScript = string.Format("<script language='javascript' src='{0}'></script>", sitePath);
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), sitePath, formatScript);
                }
            }
        }

        /// <summary>
        /// Runs only when the part is enabled and not on an aspx dialog page. With a WebPartManager
        /// it records edit mode, moves any typed Password, an empty one on first use included, into
        /// InnerPassword, replaces Password with *** outside tile mode and marks personalization
        /// dirty so both are saved; it also stamps InstallDate when still unset, saving it only
        /// when a WebPartManager exists.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (isDisabled) return;

            if (trace) dmp += "<li><b>OnPreRender</b>";
            // only run when used as site web part
            if (!isAspxDialog)
            {
                // finish initial webpart settings ========================
                bool hasWebPartManager = false;
                try
                {
                    WebPartManager current = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
                    hasWebPartManager = (current != null);
                    if (hasWebPartManager)
                    {
                        // in edit mode?
                        if (current.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.EditDisplayMode)
                        {
                            wpEditing = true;
                        }

                        // avoid clear text passwords in the web part properties pane
                        if (this.Password != "***" && !isTile)
                        {
                            // store password in innerpassword
                            this.InnerPassword = this._Password;
                            this._Password = "***";
                            if (hasWebPartManager) this.SetPersonalizationDirty();
                        }
                    }
                }
                catch (Exception exc)
                {
                    lit += "Web Part Manager:" + exc.Message;
                }
                
                // Set current date
                if (InstallDate == DateTime.MinValue)
                {
                    InstallDate = System.DateTime.Now;
                    if (hasWebPartManager)
                    {
                        SetPersonalizationDirty();
                    }
                }
            }
        }

        // Render the Userset data area
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Writes the form and everything around it: dialog styles, child controls, lit, CSS,
            // collected script, tab script, license notes, post-click scripts, the SPFx resize
            // script and the trace. Child controls are rendered only on a first load or in
            // standalone-add or embedded=1 mode, so after an ordinary postback only messages and
            // scripts appear.
            if (isDisabled) return;

            if (trace) dmp += "<li><b>Render</b>";
            if (isDlg)
            {
                // hide standard header, navigation, and ribbon areas
                string hideHeaderStyles = "<style type='text/css'>" +
                "#s4-ribbonrow, .ms-cui-topBar2, .s4-notdlg, .s4-pr s4-ribbonrowhidetitle, .s4-notdlg noindex, #ms-cui-ribbonTopBars, #s4-titlerow, #s4-pr s4-notdlg s4-titlerowhidetitle, #s4-leftpanel-content " +
                "{display:none !important;} .s4-ca{margin-left:0px !important; margin-right:0px !important;}"; 
                // SharePoint versions above 14 also get button and label styles in dialogs.
                if(SPVersion>14) {hideHeaderStyles+=".UserButton {border:1px solid #aaa;font:11px Segoe UI;background-color:white;padding:8px;min-width:66px} .UserButton:hover {background-color:#e6f2fa;border-color:#92c0e0} .aeformlabel {font:12px Segoe UI;vertical-align:baseline}";}
                writer.Write(hideHeaderStyles + "</style>");
            }

            // possible order of events in SP2010/2013:
            // OnInit>OnLoad>ValidateCombo>CreateChildControls>OnPreRender*>Render*
            if (!this.Page.IsPostBack || addNewStandalone || embeddedEdit)
            {
                // finally ensure child controls are built and render
                try
                {
                    if (trace) dmp += "<li>Ensure Child Controls";
                    // EnsureChildControls builds the form here if nothing has built it yet.
                    this.EnsureChildControls();
                    this.RenderChildren(writer);
                }
                catch (Exception exc)
                {
                    lit += "<br>Render DateTime Control Error: " + exc.Message;
                }
            }
            // Errors and messages appear after the form.
            writer.Write(lit);

            // CSS code output
            if (hasTabs) { cssStyle = ".aesetab {" + tabCss + "} .aesetabactive {" + tabActiveCss + "} " + cssStyle; }
            // Tab styles from tabcss and tabactivecss are placed before the css option text.
            if (!string.IsNullOrEmpty(cssStyle))
                writer.Write("<style>" + cssStyle + "</style>");

            // Setting autosubmit button click
            if (autoSubmit && btnUpdateRecord != null)   // no update button: read-only, hidden or mode 0
            {
                // autosubmit=1 appends a click on the update button to the script block, so the
                // form submits once that script runs.
                javaScript += "document.getElementById('" + btnUpdateRecord.ClientID + "').click();\n";
            }            
            
            if(!string.IsNullOrEmpty(assetPathClientID))
            {
                // Dialog open javascript references: multi- or single select required?
                string mediaPicker = @"
                 with(new AssetPickerConfig('assetPickerObj'))
                    {{
                         DefaultAssetImageLocation='';
                         CurrentWebBaseUrl='';
                         OverrideDialogFeatures='';
                         OverrideDialogTitle='';
                         OverrideDialogDesc='';
                         OverrideDialogImageUrl='';
                         AssetUrlClientID='[cid]';
                         AssetTextClientID='';                                                             
                         UseImageAssetPicker=true; //make this false to show Documents instead
                         DefaultToLastUsedLocation=true;
                         DisplayLookInSection=true;                                                            
                         ReturnCallback = null;}}

                function AEopenAssetPicker(){
                    APD_LaunchAssetPickerUseConfigCurrentUrl('assetPickerObj');
                }";

                // The asset picker configuration points its result at the textbox whose client ID
                // replaces [cid].
                javaScript+=mediaPicker.Replace("[cid]",assetPathClientID);
            }

            // Checkbox picker javascript function
            string chkSelAll=@"
                function CheckBoxSelectAll(cbControl,mode)
                {   
                   var chkBoxList = document.getElementById(cbControl);
                    var chkBoxCount= chkBoxList.getElementsByTagName('input');
                    for(var i=0;i<chkBoxCount.length;i++)
                    {
                        chkBoxCount[i].checked = mode;
                    }
                    return false; 
                };
                ";
            // CheckBoxSelectAll is added on every render, whether select-all links exist or not.
            javaScript+=chkSelAll;

            // catch dialog boolean results (e.g. ServiceNow support)
            string aeOnClose="function AESERefreshCallback(dialogResult, returnValue) {\n";
                if(trace) aeOnClose+="alert(dialogResult + '|' + returnValue);";
                // AESERefreshCallback reloads the current path and query when a dialog closes with
                // result 1 and a return value other than 0.
                aeOnClose+="  if (dialogResult == 1 && returnValue != 0) location.href = '" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.Url.PathAndQuery) + "';\n";
            aeOnClose+="};\n";
            javaScript+=aeOnClose;

            // javaScript always holds the helper functions by now, so this block is always
            // written.
            if (!string.IsNullOrEmpty(javaScript) || !string.IsNullOrEmpty(mandatoryCheckbox) || !string.IsNullOrEmpty(dtcDurationName))
            {
                // validate checkbox
                if (!string.IsNullOrEmpty(mandatoryCheckbox))
                {
                    // validate checkbox
                    javaScript += "function validateCheckBox(sender,args) {args.IsValid=document.getElementById('" + this.FindControl(mandatoryCheckbox).ClientID + "').checked}";
                }

                // datepicker Duration Validator
                if (!string.IsNullOrEmpty(dtcDurationName))
                {
                    // validateDuration fails only when both the hours and the minutes box contain
                    // 00: 00:15 and 01:00 pass, 00:00 fails.
                    string validateDur = "function validateDuration(sender,args) {\n";
                    validateDur += " var hh = document.getElementById('" + dtc[dtcDurationId].FindControl(dtcDurationName + "DateHours").ClientID + "').value;\n";
                    validateDur += " var mm = document.getElementById('" + dtc[dtcDurationId].FindControl(dtcDurationName + "DateMinutes").ClientID + "').value;\n";
                    validateDur += " var okay = (hh.indexOf('00') < 0) || (mm.indexOf('00') < 0);\n";
                    validateDur += " args.IsValid = okay;\n";
                    validateDur += "}";
                    javaScript += validateDur;
                }
                // Every ¦ in the collected script becomes |.
                writer.Write("<script type = 'text/javascript'>" + javaScript.Replace("¦", "|") + "</script>");
            }

            // client javascript to setup tabs
            if (hasTabs)
            {
                string tabJavaScript="<script type=\"text/javascript\">\n";
                tabJavaScript+="function AESEHideTabs() {\n";
                for (int i = 0; i < Sections.Count; i++)
                {
                    tabJavaScript+="   document.getElementById('AESEtab"+Sections[i].ToString()+"').className = 'aesetab';\n";
                    tabJavaScript+="   document.getElementById('aeft"+Sections[i].ToString()+"').style.display='none';\n";
                }
                tabJavaScript+="}\n";
                tabJavaScript+="function AESETabClick(s) {\n";
                tabJavaScript+="  AESEHideTabs();\n";
                tabJavaScript+="  document.getElementById('AESEtab' + s).className = 'aesetabactive';\n";
                // A clicked tab becomes active and its tbody is shown with display contents, after
                // all tabs were reset and hidden.
                tabJavaScript+="  document.getElementById('aeft' + s).style.display='contents';\n";
                tabJavaScript+="}\n";
                tabJavaScript+="</script>\n";
                writer.Write(tabJavaScript);
            }
            // write customer key left bottom
            if ((isTile || isDlg) && Licensed == 0)
            {
                // Tile and dialog forms without a license show an evaluation footer; otherwise a
                // non-empty lic is shown.
                writer.Write("<div style='clear:both;font:12px Segoe UI;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.samplesoftware.example/apps/page.asp?Q=5753' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2025 <a style='color:inherit' href='http://www.samplesoftware.example' target=_blank>SAMPLE SOFTWARE LTD</a></div>");
            }
            else if (!string.IsNullOrEmpty(lic))
            {
                writer.Write("<br>" + lic + "<br><b><a href='http://www.samplesoftware.example/apps/page.asp?Q=5753'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2025 <a href='http://www.samplesoftware.example'>SAMPLE SOFTWARE LTD</a>)");
            }

            // close dialog after a button click
            if (buttonClicked && isDlg && !trace)
            {
                // After a successful click in a dialog without tracing, a window.close script is
                // written as well.
                writer.Write("<script type='text/javascript'>window.close();</script>");
            }

            // additional user notification on completion - should set dialog option to 0
            if (buttonClicked && !string.IsNullOrEmpty(completionMessage))
                writer.Write(completionMessage);

            // 1.1.1
            if (isSPFx) {
                string ifr=System.Web.HttpContext.Current.Request.QueryString["ifr"];
                string fitScript = "<script type=\"text/javascript\">\n";
                // The host page's iframe named AEIF_ plus the ifr value is resized on load to this
                // part's height plus 10 pixels.
                fitScript+="window.onload=function() {window.parent.document.getElementById('AEIF_"+HttpUtility.JavaScriptStringEncode(ifr)+"').height=document.getElementById('" + this.ClientID + "').scrollHeight + 10};\n";
                fitScript+="</script>\n";
                writer.Write(fitScript);
            }                

            // Debug Output
            if (trace)
            {
                // The trace list comes last, after all other output.
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>TRACE<br>" + dmp + "</ul>");
            }
        }
    }
}
