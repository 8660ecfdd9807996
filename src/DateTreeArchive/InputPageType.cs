/*
 * Admin control listing page types in a drop-down, bound once in its constructor with a blank
 * first entry. PageTypeID reads the selected value as an integer and gives 0 for the blank entry,
 * which ArchiveJob treats as "use the target page's own type". Setting PageTypeID selects the
 * matching item.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.DataAbstraction;
using EPiServer.Web.WebControls;
using EPiServer.Core;

namespace Dorvatix.DateTreeArchive
{
    internal class InputPageType : InputBase
    {
        private readonly DropDownList _ddl = new DropDownList
        {
            DataSource = PageType.List(),
            DataTextField = "LocalizedName",
            DataValueField = "ID"
        };

        public InputPageType()
        {
            _ddl.DataBind();
            _ddl.Items.Insert(0, string.Empty);
        }

        public int PageTypeID
        {
            get
            {
                int typeID;
                int.TryParse(_ddl.SelectedValue, out typeID);

                return typeID;
            }
            set
            {
                _ddl.SelectedIndex = _ddl.Items.IndexOf(_ddl.Items.FindByValue(value.ToString()));
            }
        }

        protected override void CreateChildControls()
        {
            Controls.Add(_ddl);
        }
    }
}
