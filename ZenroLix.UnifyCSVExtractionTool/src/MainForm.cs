/*
 * Edits role maps through UnifyRoleMapManager, gathers the extraction settings and runs the
 * extraction off the UI thread. Every role change writes through the manager and then reloads the
 * whole list, whose items carry the role Id in Tag for edit and remove to pass back. Extract
 * copies the form's values into a new ADUserExtract and starts extractWorker. DoWork hands the
 * worker to IdentifyADUsers, progress events drive the bar and status line, and RunWorkerCompleted
 * reads the same extract object for its summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ZenroLix.UnifyCSVExtractionTool.Common;
using ZenroLix.UnifyCSVExtractionTool.Properties;

namespace ZenroLix.UnifyCSVExtractionTool
{
    /// <summary>
    /// The tool's window: role maps, AD search path, password policy, CSV folder and CC4 choice,
    /// and the extraction, which runs on a BackgroundWorker.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Replaced on each Extract click and read by the completion handler. Extract stays
        /// disabled while the worker runs, so this is not swapped mid-run.
        /// </summary>
        private ADUserExtract extract;
        private BackgroundWorker extractWorker;
        private ListView roleListView;
        private Button addRoleButton;
        private Button editRoleButton;
        private Button removeRoleButton;
        private Button predefinedRolesButton;
        private TextBox adSearchPathTextBox;
        private Button browseADButton;
        private RadioButton randomPasswordRadioButton;
        private RadioButton defaultPasswordRadioButton;
        private TextBox defaultPasswordTextBox;
        private TextBox csvFolderTextBox;
        private Button browseFolderButton;
        private CheckBox cc4CheckBox;
        private ProgressBar progressBar;
        private Label statusLabel;
        private Button extractButton;
        private Button cancelButton;

        public MainForm()
        {
            InitializeComponent();
        }

        private void LoadRoleMaps()
        {
            string errorMessage;
            List<UnifyRoleMap> roles = UnifyRoleMapManager.GetUnifyRoleMap(out errorMessage);
            // The list is cleared even when the read failed, which leaves it empty when roles is
            // null.
            ShowError(errorMessage);

            roleListView.Items.Clear();
            if (roles != null)
            {
                foreach (UnifyRoleMap role in roles)
                {
                    ListViewItem item = new ListViewItem(new string[] { role.Role.ToString(), role.Mapping.ToString(), role.SearchString });
                    // Edit and remove look rows up by this Id, not by the shown text.
                    item.Tag = role.Id;
                    roleListView.Items.Add(item);
                }
            }
        }

        private void ShowError(string errorMessage)
        {
            // Null or empty means no error, so callers pass every out message through.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                MessageBox.Show(this, errorMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SetRunning(bool running)
        {
            // Extract is disabled while running, since RunWorkerAsync throws on a worker that is
            // already busy.
            extractButton.Enabled = !running;
            cancelButton.Enabled = running;
        }

        #region Event Handlers

        private void MainForm_Load(object sender, EventArgs e)
        {
            Icon = Resources.Sync_Tool_Icons_import;
            LoadRoleMaps();
            csvFolderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            try
            {
                string path = ADHelper.RootDirectoryEntry.Path;
                adSearchPathTextBox.Text = path.StartsWith("LDAP://") ? path.Substring("LDAP://".Length) : path;
            }
            catch (Exception ex)
            {
                // An unreachable directory leaves the box empty and shows the reason in the status
                // line, rather than failing the load.
                LogUtility.Logger.Error("Unable to read the domain's root.", ex);
                statusLabel.Text = "Unable to read the domain's root: " + ex.Message;
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            LogUtility.DisposeLog();
        }

        private void addRoleButton_Click(object sender, EventArgs e)
        {
            UnifyRoleMap role = new UnifyRoleMap { Id = UnifyRoleMapManager.UnifyRoleGetHighestId() };
            using (RoleMapDialog dialog = new RoleMapDialog(role))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    string errorMessage;
                    UnifyRoleMapManager.AddUnifyRole(dialog.RoleMap, out errorMessage);
                    ShowError(errorMessage);
                    // Reloads even after an error, so the list shows what the manager actually
                    // holds.
                    LoadRoleMaps();
                }
            }
        }

        private void editRoleButton_Click(object sender, EventArgs e)
        {
            // This is also the list's DoubleClick handler; it returns when no row is selected.
            if (roleListView.SelectedItems.Count == 0)
            {
                return;
            }

            string errorMessage;
            UnifyRoleMap role = UnifyRoleMapManager.GetSelectedUnifyRole((int)roleListView.SelectedItems[0].Tag, out errorMessage);
            ShowError(errorMessage);
            // Null when the Id was not found or the read failed; any message has already been
            // shown.
            if (role == null)
            {
                return;
            }

            using (RoleMapDialog dialog = new RoleMapDialog(role))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    UnifyRoleMapManager.UpdateUnifyRole(dialog.RoleMap, out errorMessage);
                    ShowError(errorMessage);
                    LoadRoleMaps();
                }
            }
        }

        private void removeRoleButton_Click(object sender, EventArgs e)
        {
            if (roleListView.SelectedItems.Count == 0)
            {
                return;
            }

            string errorMessage;
            UnifyRoleMapManager.RemoveUnifyRole((int)roleListView.SelectedItems[0].Tag, out errorMessage);
            ShowError(errorMessage);
            LoadRoleMaps();
        }

        private void predefinedRolesButton_Click(object sender, EventArgs e)
        {
            string errorMessage;
            UnifyRoleMapManager.PopulatePredefinedCC4Roles(out errorMessage);
            ShowError(errorMessage);
            LoadRoleMaps();
        }

        private void browseADButton_Click(object sender, EventArgs e)
        {
            using (ADBrowseDialog dialog = new ADBrowseDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    adSearchPathTextBox.Text = dialog.SelectedDN;
                }
            }
        }

        private void browseFolderButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = csvFolderTextBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    csvFolderTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void passwordRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio buttons share this handler, which reads the Default button's state
            // whichever one fired.
            defaultPasswordTextBox.Enabled = defaultPasswordRadioButton.Checked;
        }

        private void extractButton_Click(object sender, EventArgs e)
        {
            string errorMessage;
            // A count of zero stops the run. When the manager gave a message, it is shown in place
            // of the plain notice.
            if (UnifyRoleMapManager.GetUnifyRoleCount(out errorMessage) == 0)
            {
                MessageBox.Show(this, string.IsNullOrEmpty(errorMessage) ? "There are no role maps. Add a role map before extracting." : errorMessage,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            extract = new ADUserExtract();
            // Roles are read fresh from the manager rather than from the list view.
            extract.Roles = UnifyRoleMapManager.GetUnifyRoleMap(out errorMessage);
            extract.AdSearchPath = adSearchPathTextBox.Text;
            extract.Policy = randomPasswordRadioButton.Checked ? Password.Random : Password.Default;
            extract.DefaultPassword = defaultPasswordTextBox.Text;
            extract.CSVSavePath = csvFolderTextBox.Text;
            extract.IsCC4Installed = cc4CheckBox.Checked;

            progressBar.Value = 0;
            statusLabel.Text = string.Empty;
            SetRunning(true);
            // DoWork runs on a thread-pool thread; the UI reads extract again only in
            // RunWorkerCompleted.
            extractWorker.RunWorkerAsync();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // This only sets CancellationPending. The run ends as cancelled only if the extract
            // checks it and sets e.Cancel.
            extractWorker.CancelAsync();
        }

        private void extractWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker and args let the extract report progress, see cancellation and set
            // e.Result.
            extract.IdentifyADUsers((BackgroundWorker)sender, e);
        }

        private void extractWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Clamped because ProgressBar.Value throws outside its default 0 to 100 range; 104
            // becomes 100 and -3 becomes 0.
            progressBar.Value = Math.Min(Math.Max(e.ProgressPercentage, 0), 100);
            // A UserState that is not a string clears the label.
            statusLabel.Text = e.UserState as string;
        }

        private void extractWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetRunning(false);
            // Error is checked before Cancelled and Result, because reading e.Result throws when
            // the run failed or was cancelled.
            if (e.Error != null)
            {
                LogUtility.Logger.Error("The extraction failed.", e.Error);
                statusLabel.Text = "The extraction failed.";
                ShowError(e.Error.Message);
                return;
            }
            if (e.Cancelled)
            {
                statusLabel.Text = "The extraction was cancelled.";
                return;
            }

            // A null Result falls back to ADResultFlags.Completed, so a run that sets none still
            // reports Completed.
            string result = "Result: " + (e.Result ?? ADResultFlags.Completed);
            StringBuilder outcome = new StringBuilder();
            outcome.AppendLine(result);
            if (!string.IsNullOrEmpty(extract.CurrentFile))
            {
                outcome.AppendLine("File: " + extract.CurrentFile);
            }
            foreach (KeyValuePair<UnifyRole, int> count in extract.NumberOfUsers)
            {
                outcome.AppendLine(string.Format("{0}: {1} users", count.Key, count.Value));
            }
            if (extract.FileOverSizeWarning)
            {
                outcome.AppendLine("Warning: the file is larger than 2 MB.");
            }
            if (extract.RecordOverSizeWarning)
            {
                outcome.AppendLine("Warning: the file holds more than 5000 users.");
            }
            // The status line keeps only the result; the full summary goes to the message box.
            statusLabel.Text = result;
            MessageBox.Show(this, outcome.ToString(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        #endregion

        /// <summary>
        /// Labels are added first and unnamed. Cancel and the default password box start disabled,
        /// matching SetRunning(false) and the Random choice that is checked by default.
        /// </summary>
        private void InitializeComponent()
        {
            this.extractWorker = new BackgroundWorker();
            this.roleListView = new ListView();
            this.addRoleButton = new Button();
            this.editRoleButton = new Button();
            this.removeRoleButton = new Button();
            this.predefinedRolesButton = new Button();
            this.adSearchPathTextBox = new TextBox();
            this.browseADButton = new Button();
            this.randomPasswordRadioButton = new RadioButton();
            this.defaultPasswordRadioButton = new RadioButton();
            this.defaultPasswordTextBox = new TextBox();
            this.csvFolderTextBox = new TextBox();
            this.browseFolderButton = new Button();
            this.cc4CheckBox = new CheckBox();
            this.progressBar = new ProgressBar();
            this.statusLabel = new Label();
            this.extractButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // extractWorker
            // 
            this.extractWorker.WorkerReportsProgress = true;
            this.extractWorker.WorkerSupportsCancellation = true;
            this.extractWorker.DoWork += new DoWorkEventHandler(this.extractWorker_DoWork);
            this.extractWorker.ProgressChanged += new ProgressChangedEventHandler(this.extractWorker_ProgressChanged);
            this.extractWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.extractWorker_RunWorkerCompleted);
            // 
            // labels
            // 
            this.Controls.Add(new Label { Text = "Role maps (the first that matches gives the role):", Location = new Point(12, 12), AutoSize = true });
            this.Controls.Add(new Label { Text = "AD search path:", Location = new Point(12, 235), AutoSize = true });
            this.Controls.Add(new Label { Text = "Password:", Location = new Point(12, 266), AutoSize = true });
            this.Controls.Add(new Label { Text = "CSV folder:", Location = new Point(12, 297), AutoSize = true });
            // 
            // roleListView
            // 
            this.roleListView.Columns.Add("Role", 150);
            this.roleListView.Columns.Add("Mapping type", 140);
            this.roleListView.Columns.Add("Search string", 200);
            this.roleListView.FullRowSelect = true;
            this.roleListView.HideSelection = false;
            this.roleListView.Location = new Point(12, 32);
            this.roleListView.MultiSelect = false;
            this.roleListView.Name = "roleListView";
            this.roleListView.Size = new Size(510, 190);
            this.roleListView.TabIndex = 0;
            this.roleListView.View = View.Details;
            this.roleListView.DoubleClick += new EventHandler(this.editRoleButton_Click);
            // 
            // addRoleButton
            // 
            this.addRoleButton.Location = new Point(532, 32);
            this.addRoleButton.Name = "addRoleButton";
            this.addRoleButton.Size = new Size(120, 23);
            this.addRoleButton.TabIndex = 1;
            this.addRoleButton.Text = "Add...";
            this.addRoleButton.Click += new EventHandler(this.addRoleButton_Click);
            // 
            // editRoleButton
            // 
            this.editRoleButton.Location = new Point(532, 61);
            this.editRoleButton.Name = "editRoleButton";
            this.editRoleButton.Size = new Size(120, 23);
            this.editRoleButton.TabIndex = 2;
            this.editRoleButton.Text = "Edit...";
            this.editRoleButton.Click += new EventHandler(this.editRoleButton_Click);
            // 
            // removeRoleButton
            // 
            this.removeRoleButton.Location = new Point(532, 90);
            this.removeRoleButton.Name = "removeRoleButton";
            this.removeRoleButton.Size = new Size(120, 23);
            this.removeRoleButton.TabIndex = 3;
            this.removeRoleButton.Text = "Remove";
            this.removeRoleButton.Click += new EventHandler(this.removeRoleButton_Click);
            // 
            // predefinedRolesButton
            // 
            this.predefinedRolesButton.Location = new Point(532, 199);
            this.predefinedRolesButton.Name = "predefinedRolesButton";
            this.predefinedRolesButton.Size = new Size(120, 23);
            this.predefinedRolesButton.TabIndex = 4;
            this.predefinedRolesButton.Text = "Load CC4 roles";
            this.predefinedRolesButton.Click += new EventHandler(this.predefinedRolesButton_Click);
            // 
            // adSearchPathTextBox
            // 
            this.adSearchPathTextBox.Location = new Point(110, 232);
            this.adSearchPathTextBox.Name = "adSearchPathTextBox";
            this.adSearchPathTextBox.Size = new Size(412, 20);
            this.adSearchPathTextBox.TabIndex = 5;
            // 
            // browseADButton
            // 
            this.browseADButton.Location = new Point(532, 230);
            this.browseADButton.Name = "browseADButton";
            this.browseADButton.Size = new Size(120, 23);
            this.browseADButton.TabIndex = 6;
            this.browseADButton.Text = "Browse...";
            this.browseADButton.Click += new EventHandler(this.browseADButton_Click);
            // 
            // randomPasswordRadioButton
            // 
            this.randomPasswordRadioButton.Checked = true;
            this.randomPasswordRadioButton.Location = new Point(110, 264);
            this.randomPasswordRadioButton.Name = "randomPasswordRadioButton";
            this.randomPasswordRadioButton.Size = new Size(80, 20);
            this.randomPasswordRadioButton.TabIndex = 7;
            this.randomPasswordRadioButton.TabStop = true;
            this.randomPasswordRadioButton.Text = "Random";
            this.randomPasswordRadioButton.CheckedChanged += new EventHandler(this.passwordRadioButton_CheckedChanged);
            // 
            // defaultPasswordRadioButton
            // 
            this.defaultPasswordRadioButton.Location = new Point(200, 264);
            this.defaultPasswordRadioButton.Name = "defaultPasswordRadioButton";
            this.defaultPasswordRadioButton.Size = new Size(75, 20);
            this.defaultPasswordRadioButton.TabIndex = 8;
            this.defaultPasswordRadioButton.Text = "Default:";
            this.defaultPasswordRadioButton.CheckedChanged += new EventHandler(this.passwordRadioButton_CheckedChanged);
            // 
            // defaultPasswordTextBox
            // 
            this.defaultPasswordTextBox.Enabled = false;
            this.defaultPasswordTextBox.Location = new Point(280, 263);
            this.defaultPasswordTextBox.Name = "defaultPasswordTextBox";
            this.defaultPasswordTextBox.Size = new Size(242, 20);
            this.defaultPasswordTextBox.TabIndex = 9;
            // 
            // csvFolderTextBox
            // 
            this.csvFolderTextBox.Location = new Point(110, 294);
            this.csvFolderTextBox.Name = "csvFolderTextBox";
            this.csvFolderTextBox.Size = new Size(412, 20);
            this.csvFolderTextBox.TabIndex = 10;
            // 
            // browseFolderButton
            // 
            this.browseFolderButton.Location = new Point(532, 292);
            this.browseFolderButton.Name = "browseFolderButton";
            this.browseFolderButton.Size = new Size(120, 23);
            this.browseFolderButton.TabIndex = 11;
            this.browseFolderButton.Text = "Browse...";
            this.browseFolderButton.Click += new EventHandler(this.browseFolderButton_Click);
            // 
            // cc4CheckBox
            // 
            this.cc4CheckBox.AutoSize = true;
            this.cc4CheckBox.Location = new Point(110, 324);
            this.cc4CheckBox.Name = "cc4CheckBox";
            this.cc4CheckBox.TabIndex = 12;
            this.cc4CheckBox.Text = "Read year of entry and learner numbers from CC4";
            // 
            // progressBar
            // 
            this.progressBar.Location = new Point(12, 358);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(510, 23);
            this.progressBar.TabIndex = 13;
            // 
            // statusLabel
            // 
            this.statusLabel.AutoEllipsis = true;
            this.statusLabel.Location = new Point(12, 388);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new Size(640, 20);
            // 
            // extractButton
            // 
            this.extractButton.Location = new Point(532, 328);
            this.extractButton.Name = "extractButton";
            this.extractButton.Size = new Size(120, 23);
            this.extractButton.TabIndex = 14;
            this.extractButton.Text = "Extract";
            this.extractButton.Click += new EventHandler(this.extractButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Enabled = false;
            this.cancelButton.Location = new Point(532, 358);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(120, 23);
            this.cancelButton.TabIndex = 15;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(664, 418);
            this.Controls.Add(this.roleListView);
            this.Controls.Add(this.addRoleButton);
            this.Controls.Add(this.editRoleButton);
            this.Controls.Add(this.removeRoleButton);
            this.Controls.Add(this.predefinedRolesButton);
            this.Controls.Add(this.adSearchPathTextBox);
            this.Controls.Add(this.browseADButton);
            this.Controls.Add(this.randomPasswordRadioButton);
            this.Controls.Add(this.defaultPasswordRadioButton);
            this.Controls.Add(this.defaultPasswordTextBox);
            this.Controls.Add(this.csvFolderTextBox);
            this.Controls.Add(this.browseFolderButton);
            this.Controls.Add(this.cc4CheckBox);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.extractButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Unify CSV Extraction Tool";
            this.Load += new EventHandler(this.MainForm_Load);
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
