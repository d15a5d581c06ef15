// Stand-in for the SharePoint host (assembly Microsoft.SharePoint): only the members the BellaRen web part calls.
// Site and web come from the current request, the user from HttpContext.Current.User, and lists live in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : new SPContext(); }
        }

        public SPSite Site
        {
            get { return new SPSite(SPWeb.RequestUrl()); }
        }

        public SPWeb Web
        {
            get { return new SPWeb(SPWeb.RequestUrl()); }
        }
    }

    public class SPSite : IDisposable
    {
        public SPSite(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        public SPWeb OpenWeb(Guid id)
        {
            // The id is ignored and the site's one web is given; SharePoint opens the web with
            // that ID.
            return new SPWeb(Url);
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb
    {
        // the one web of the stand-in site
        public static readonly Guid WebId = new Guid("6c1b6bbd-7b1e-4f0b-9d8e-3d2a8f1e0a01");
        private static readonly Dictionary<string, int> userIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal static string RequestUrl()
        {
            HttpRequest request = HttpContext.Current.Request;
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/');
        }

        public SPWeb(string url)
        {
            Url = url;
        }

        public Guid ID { get { return WebId; } }
        public string Url { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }

        public CultureInfo Locale
        {
            get { return CultureInfo.CurrentCulture; }
        }

        // the signed-in user; users get their IDs in the order they are first seen, as in a site's user list
        public SPUser CurrentUser
        {
            get
            {
                var user = HttpContext.Current.User;
                if (user == null || !user.Identity.IsAuthenticated) return null;
                string name = user.Identity.Name;
                lock (userIds)
                {
                    int id;
                    if (!userIds.TryGetValue(name, out id))
                    {
                        id = userIds.Count + 1;
                        userIds[name] = id;
                    }
                    return new SPUser(id, name, user.IsInRole("Owners"));
                }
            }
        }

        // rights: the stand-in grants every permission to the site's owners (the sign-in's role Owners) and none to others
        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            SPUser user = CurrentUser;
            // The permissions asked for are ignored here; SharePoint checks each one.
            return user != null && user.IsSiteAdmin;
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(Url); }
        }
    }

    // lists are made on first use and kept in memory for the life of the process
    public class SPListCollection
    {
        private static readonly Dictionary<string, SPList> lists = new Dictionary<string, SPList>(StringComparer.OrdinalIgnoreCase);
        private readonly string webUrl;

        public SPListCollection(string webUrl)
        {
            this.webUrl = webUrl;
        }

        public SPList this[string title]
        {
            get
            {
                lock (lists)
                {
                    SPList list;
                    // A title not seen before makes a new list here, where SharePoint throws for a
                    // list that does not exist.
                    if (!lists.TryGetValue(title, out list))
                    {
                        list = new SPList(webUrl);
                        lists[title] = list;
                    }
                    return list;
                }
            }
        }
    }

    public class SPList
    {
        private readonly Dictionary<int, SPListItem> items = new Dictionary<int, SPListItem>();

        public SPList(string parentWebUrl)
        {
            ParentWebUrl = parentWebUrl;
        }

        public string ParentWebUrl { get; private set; }

        // items are made on first use
        public SPListItem GetItemById(int id)
        {
            lock (items)
            {
                SPListItem item;
                // An unknown ID makes an empty item here; SharePoint throws when no item has that
                // ID.
                if (!items.TryGetValue(id, out item))
                {
                    item = new SPListItem();
                    items[id] = item;
                }
                return item;
            }
        }
    }

    // the permissions the web part asks for
    public enum SPBasePermissions
    {
        EditListItems,
        AddAndCustomizePages
    }

    // field values set through the indexer are kept once Update() is called
    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string field]
        {
            get
            {
                lock (values)
                {
                    object value;
                    return changes.TryGetValue(field, out value) || values.TryGetValue(field, out value) ? value : null;
                }
            }
            set
            {
                lock (values) { changes[field] = value; }
            }
        }

        // items inherit the web's rights
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissions)
        {
            return user != null && user.IsSiteAdmin;
        }

        public void Update()
        {
            lock (values)
            {
                foreach (var change in changes) values[change.Key] = change.Value;
                changes.Clear();
            }
        }
    }

    public class SPUser
    {
        public SPUser(int id, string name, bool isSiteAdmin)
        {
            ID = id;
            Name = name;
            IsSiteAdmin = isSiteAdmin;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public bool IsSiteAdmin { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // the stand-in runs everything under the one process account
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        // SharePoint Server 2019
        public Version BuildVersion
        {
            get { return new Version(16, 0, 10337, 12109); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    // present so that the web part's using line resolves
    public static class SPUtility
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    // present so that the editor part's using line resolves
    public class WebPartPage : System.Web.UI.Page
    {
    }
}
