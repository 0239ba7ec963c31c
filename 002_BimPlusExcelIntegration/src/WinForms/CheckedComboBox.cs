/*
 * Replaces a combo box's own drop-down with a borderless form that holds a checked list. Opening
 * the combo box records each item's checked state and shows that form beneath it. When the form
 * loses focus it closes and keeps the changes, while CloseDropdown(false) puts the recorded states
 * back. Either way the combo box's text is then rebuilt from the checked items.
 */
namespace BimPlusExcelIntegration.WinForms
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// A combo box whose drop-down is a list of check boxes. Its text shows the checked items
    /// joined by ", ". Checking an item raises ItemCheck with the inner list as sender; closing the
    /// drop-down keeps the changes or takes them back.
    /// </summary>
    public class CheckedComboBox : ComboBox
    {
        private readonly Dropdown _dropdown;

        public CheckedComboBox()
        {
            _dropdown = new Dropdown(this);
            // A height of 1 keeps the native drop-down list out of sight, so only the form shows.
            DropDownHeight = 1;
            // Handlers receive the inner list as sender and the item index in e, not the combo
            // box.
            _dropdown.List.ItemCheck += (sender, e) => ItemCheck?.Invoke(sender, e);
        }

        public new CheckedListBox.ObjectCollection Items => _dropdown.List.Items;

        public event ItemCheckEventHandler ItemCheck;

        public string GetCheckedItemsStringValue()
        {
            return string.Join(", ", _dropdown.List.CheckedItems.Cast<object>());
        }

        public void ShowDropdown()
        {
            _dropdown.Remember();
            // Places the form at the combo box's lower-left corner in screen coordinates, at least
            // 200 pixels wide.
            _dropdown.Location = PointToScreen(new Point(0, Height));
            _dropdown.Width = Math.Max(Width, 200);
            _dropdown.Show();
        }

        public void CloseDropdown(bool enactChanges)
        {
            if (!enactChanges)
            {
                _dropdown.Restore();
            }
            _dropdown.Hide();
            Text = GetCheckedItemsStringValue();
        }

        protected override void OnDropDown(EventArgs e)
        {
            base.OnDropDown(e);
            ShowDropdown();
        }

        internal class Dropdown : Form
        {
            private bool[] _checkedBefore = new bool[0];

            public Dropdown(CheckedComboBox owner)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                Height = 200;
                List = new CustomCheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
                Controls.Add(List);
                // Clicking anywhere outside the form deactivates it, which accepts the changes
                // rather than undoing them.
                Deactivate += (sender, e) => owner.CloseDropdown(true);
            }

            public CustomCheckedListBox List { get; }

            public void Remember()
            {
                _checkedBefore = Enumerable.Range(0, List.Items.Count).Select(List.GetItemChecked).ToArray();
            }

            public void Restore()
            {
                // Stops at the shorter of the two lengths, so items added after Remember keep
                // whatever state they have.
                for (var i = 0; i < _checkedBefore.Length && i < List.Items.Count; i++)
                {
                    if (List.GetItemChecked(i) != _checkedBefore[i])
                    {
                        List.SelectedIndex = i;
                        List.SetItemChecked(i, _checkedBefore[i]);
                    }
                }
            }

            internal class CustomCheckedListBox : CheckedListBox
            {
            }
        }
    }
}
