/*
 * Lets the user pick a directory container. Load fills the tree, and each AfterSelect enables OK
 * only when the node's Tag is an ADContainer and stores that node's DN. The caller reads
 * SelectedDN after OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// Shows the directory tree and gives back the chosen container's DN.
    /// </summary>
    internal class ADBrowseDialog : Form
    {
        private ADTreeView adTreeView;
        private Button okButton;
        private Button cancelButton;
        private string _selectedDN;

        public ADBrowseDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Kept at AfterSelect: under Mono the tree has no selected node once the dialog closes.
        /// </summary>
        public string SelectedDN
        {
            get
            {
                return _selectedDN;
            }
        }

        private void ADBrowseDialog_Load(object sender, EventArgs e)
        {
            adTreeView.Populate(new List<string>());
        }

        private void adTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            okButton.Enabled = e.Node != null && e.Node.Tag is ADContainer;
            // This is null for leaves and for an empty selection, so SelectedDN only holds a DN
            // while OK is enabled.
            _selectedDN = okButton.Enabled ? ((ADBase)e.Node.Tag).DN : null;
        }

        private void InitializeComponent()
        {
            this.adTreeView = new ADTreeView();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // adTreeView
            // 
            this.adTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.adTreeView.Location = new Point(12, 12);
            this.adTreeView.Name = "adTreeView";
            this.adTreeView.Size = new Size(360, 300);
            this.adTreeView.TabIndex = 0;
            this.adTreeView.AfterSelect += new TreeViewEventHandler(this.adTreeView_AfterSelect);
            // 
            // okButton
            // 
            this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Enabled = false;
            this.okButton.Location = new Point(216, 322);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(297, 322);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            // 
            // ADBrowseDialog
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(384, 357);
            this.Controls.Add(this.adTreeView);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.MinimizeBox = false;
            this.Name = "ADBrowseDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Choose the AD search path";
            this.Load += new EventHandler(this.ADBrowseDialog_Load);
            this.ResumeLayout(false);
        }
    }
}
