/*
 * Shows a role map's role and mapping type in drop-down lists and its search string in a text box,
 * in a fixed-size dialog. RoleMap builds a new map from these controls after the dialog closes. OK
 * starts disabled, and the TextChanged handler enables it only while the trimmed search string is
 * not empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// Edits one role map: role, mapping type and search string. The Id is kept as given.
    /// </summary>
    internal class RoleMapDialog : Form
    {
        private readonly int _id;
        private ComboBox roleComboBox;
        private ComboBox mappingComboBox;
        private TextBox searchStringTextBox;
        private Button okButton;
        private Button cancelButton;

        public RoleMapDialog(UnifyRoleMap roleMap)
        {
            InitializeComponent();
            _id = roleMap.Id;
            roleComboBox.DataSource = Enum.GetValues(typeof(UnifyRole));
            mappingComboBox.DataSource = Enum.GetValues(typeof(MappingType));
            roleComboBox.SelectedItem = roleMap.Role;
            mappingComboBox.SelectedItem = roleMap.Mapping;
            // This raises TextChanged when the text differs from the empty box, which enables OK
            // for an existing map. A null or empty search string leaves OK disabled.
            searchStringTextBox.Text = roleMap.SearchString;
        }

        public UnifyRoleMap RoleMap
        {
            get
            {
                // Trimming here means the returned map never carries outer spaces, matching the
                // check that enables OK.
                return new UnifyRoleMap
                {
                    Id = _id,
                    Role = (UnifyRole)roleComboBox.SelectedItem,
                    Mapping = (MappingType)mappingComboBox.SelectedItem,
                    SearchString = searchStringTextBox.Text.Trim()
                };
            }
        }

        private void searchStringTextBox_TextChanged(object sender, EventArgs e)
        {
            okButton.Enabled = searchStringTextBox.Text.Trim().Length > 0;
        }

        private void InitializeComponent()
        {
            this.roleComboBox = new ComboBox();
            this.mappingComboBox = new ComboBox();
            this.searchStringTextBox = new TextBox();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // labels
            // 
            this.Controls.Add(new Label { Text = "Role:", Location = new Point(12, 15), AutoSize = true });
            this.Controls.Add(new Label { Text = "Mapping type:", Location = new Point(12, 45), AutoSize = true });
            this.Controls.Add(new Label { Text = "Search string:", Location = new Point(12, 75), AutoSize = true });
            // 
            // roleComboBox
            // 
            this.roleComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.roleComboBox.Location = new Point(110, 12);
            this.roleComboBox.Name = "roleComboBox";
            this.roleComboBox.Size = new Size(220, 21);
            this.roleComboBox.TabIndex = 0;
            // 
            // mappingComboBox
            // 
            this.mappingComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.mappingComboBox.Location = new Point(110, 42);
            this.mappingComboBox.Name = "mappingComboBox";
            this.mappingComboBox.Size = new Size(220, 21);
            this.mappingComboBox.TabIndex = 1;
            // 
            // searchStringTextBox
            // 
            this.searchStringTextBox.Location = new Point(110, 72);
            this.searchStringTextBox.Name = "searchStringTextBox";
            this.searchStringTextBox.Size = new Size(220, 20);
            this.searchStringTextBox.TabIndex = 2;
            this.searchStringTextBox.TextChanged += new EventHandler(this.searchStringTextBox_TextChanged);
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Enabled = false;
            this.okButton.Location = new Point(174, 108);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(255, 108);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            // 
            // RoleMapDialog
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(344, 143);
            this.Controls.Add(this.roleComboBox);
            this.Controls.Add(this.mappingComboBox);
            this.Controls.Add(this.searchStringTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RoleMapDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Role map";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
