// Stand-in for SharePoint's date picker (Microsoft.SharePoint.WebControls.DateTimeControl): a naming container
// holding the date TextBox "<ID>Date" and, unless DateOnly, the hour and minute lists "<ID>DateHours" and "<ID>DateMinutes".
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class DateTimeControl : CompositeControl
    {
        private TextBox date;
        private DropDownList hours;
        private DropDownList minutes;

        public DateTimeControl()
        {
            DateOnly = false;
            MaxDate = DateTime.MaxValue;
            LocaleId = CultureInfo.CurrentCulture.LCID;
        }

        public bool DateOnly { get; set; }
        public bool TimeOnly { get; set; }
        public DateTime MaxDate { get; set; }
        public int LocaleId { get; set; }
        /// <summary>
        /// MaxDate and CalendarImageUrl are only stored: no date is checked against MaxDate and no
        /// calendar button is drawn, whereas SharePoint's control uses both.
        /// </summary>
        public string CalendarImageUrl { get; set; }

        private CultureInfo Culture
        {
            get { return new CultureInfo(LocaleId); }
        }

        protected override void CreateChildControls()
        {
            date = new TextBox();
            date.ID = ID + "Date";
            hours = new DropDownList();
            hours.ID = ID + "DateHours";
            minutes = new DropDownList();
            minutes.ID = ID + "DateMinutes";
            for (int h = 0; h < 24; h++) hours.Items.Add(h.ToString("00"));
            for (int m = 0; m < 60; m++) minutes.Items.Add(m.ToString("00"));
            Controls.Add(date);
            Controls.Add(hours);
            Controls.Add(minutes);
        }

        // the posted text and lists are read back: the date in the LocaleId culture, the time from the lists
        public DateTime SelectedDate
        {
            get
            {
                EnsureChildControls();
                DateTime day = DateTime.Today;
                if (!string.IsNullOrWhiteSpace(date.Text)) day = DateTime.Parse(date.Text, Culture).Date;
                if (DateOnly) return day;
                return day.AddHours(int.Parse(hours.SelectedValue)).AddMinutes(int.Parse(minutes.SelectedValue));
            }
            set
            {
                EnsureChildControls();
                date.Text = value.ToString("d", Culture);
                hours.SelectedValue = value.Hour.ToString("00");
                minutes.SelectedValue = value.Minute.ToString("00");
            }
        }

        public bool IsDateEmpty
        {
            get
            {
                EnsureChildControls();
                return string.IsNullOrWhiteSpace(date.Text);
            }
        }

        public void ClearSelection()
        {
            EnsureChildControls();
            date.Text = "";
            hours.SelectedIndex = 0;
            minutes.SelectedIndex = 0;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            EnsureChildControls();
            date.Visible = !TimeOnly;
            hours.Visible = minutes.Visible = !DateOnly;
            RenderChildren(writer);
        }
    }
}
