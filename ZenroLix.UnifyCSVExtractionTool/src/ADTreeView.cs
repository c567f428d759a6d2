/*
 * Shows a directory tree rooted at ADHelper.RootDirectoryEntry inside a user control. Children are
 * loaded only when a node is expanded, clicked once with the left button, or selected when Enter
 * is pressed. Nodes tagged with ADBase are drawn by hand: in-use items are greyed and any extra
 * text is shown in dark red. A left press on an allowed node records a drag candidate, and moving
 * out of the system drag rectangle starts a Move drag, which is cancelled if the pointer leaves
 * the form. A double click sets a flag that cancels the next expand or collapse, and events from
 * the inner tree are re-raised by this control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenroLix.UnifyCSVExtractionTool.Properties;

namespace ZenroLix.UnifyCSVExtractionTool
{
    internal class ADTreeView : UserControl
    {
        /// <summary>
        /// Colour of the ExtraText suffix drawn in treeView_DrawNode.
        /// </summary>
        public static readonly Color ExtraTextColor = Color.DarkRed;
        /// <summary>
        /// Starts empty, so no node can be dragged until callers add object types through
        /// DraggableTypes.
        /// </summary>
        private List<ADObjectType> _draggableTypes = new List<ADObjectType>();
        private System.ComponentModel.IContainer components;
        private TreeView treeView;

        /// <summary>
        /// Raised after a left double click has selected the clicked node.
        /// </summary>
        public event TreeNodeMouseClickEventHandler NodeMouseDoubleClick;
        protected virtual void OnNodeMouseDoubleClick(TreeNodeMouseClickEventArgs e)
        {
            if (this.NodeMouseDoubleClick != null)
                this.NodeMouseDoubleClick(this, e);
        }

        public event TreeViewEventHandler AfterSelect;
        protected virtual void OnAfterSelect(TreeViewEventArgs e)
        {
            if (this.AfterSelect != null)
                this.AfterSelect(this, e);
        }
        /// <summary>
        /// Returns the live list, so callers change the allowed types by adding to it or removing
        /// from it.
        /// </summary>
        public List<ADObjectType> DraggableTypes
        {
            get
            {
                return _draggableTypes;
            }
        }

        public TreeNode SelectedNode
        {
            get
            {
                return treeView.SelectedNode;
            }
            set
            {
                treeView.SelectedNode = value;
            }
        }

        public ADTreeView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Passes through to the inner tree to suspend repainting during bulk changes; pair each
        /// call with EndUpdate.
        /// </summary>
        public void BeginUpdate()
        {
            treeView.BeginUpdate();
        }

        public void EndUpdate()
        {
            treeView.EndUpdate();
        }
        public void Populate(List<string> inUseDNs)
        {
            try
            {
                var root = ADHelper.RootDirectoryEntry;
                string rootDN;
                if (root.Path.StartsWith("LDAP://") == true)
                {
                    rootDN = root.Path.Substring("LDAP://".Length);
                }
                else
                {
                    rootDN = root.Path;
                }

                string cName;
                if (root.Properties.Contains("canonicalName") == true)
                {
                    cName = root.Properties["canonicalName"].Value.ToString();
                }
                else
                {
                    cName = rootDN;
                }

                // The sorter is set before the root is added, so the root and its children are
                // kept in ADTreeNodeComparer order.
                treeView.TreeViewNodeSorter = new ADTreeNodeComparer();

                var containerNode = new ADContainer(rootDN, ADHelper.DefaultDNSDomain, cName, inUseDNs);
                treeView.Nodes.Add(containerNode.CreateTreeNode());
                containerNode.Populate();
            }
            catch (Exception ex)
            {
                // The tree stays empty or half built, so the user is told why.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Loads a node's children through its ADBase tag; a null node or one with another tag is
        /// ignored.
        /// </summary>
        private void ExpandTreeNode(TreeNode node)
        {
            if (node != null && node.Tag is ADBase)
                ((ADBase)node.Tag).Populate();
        }
        #region Event Handlers

        private void ADTreeView_Load(object sender, EventArgs e)
        {
            // Node icons are looked up in this shared small image list.
            treeView.ImageList = ImageLists.SmallList;
        }

        private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            OnAfterSelect(e);
        }

        /// <summary>
        /// Set on every mouse press from the click count. The next BeforeExpand or BeforeCollapse
        /// cancels itself and clears it, so a double click does not toggle the node.
        /// </summary>
        private bool _doubleClick;
        private void treeView_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
        {
            if (_doubleClick == true)
            {
                e.Cancel = true;
                _doubleClick = false;
            }
        }
        /// <summary>
        /// A cancelled expansion skips loading; otherwise children are loaded before the node
        /// opens.
        /// </summary>
        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (_doubleClick == true)
            {
                e.Cancel = true;
                _doubleClick = false;
                return;
            }

            ExpandTreeNode(e.Node);
        }

        /// <summary>
        /// Drag events are forwarded to this control's own DragDrop and DragOver, so its host can
        /// handle drops.
        /// </summary>
        private void treeView_DragDrop(object sender, DragEventArgs e)
        {
            this.OnDragDrop(e);
        }

        private void treeView_DragOver(object sender, DragEventArgs e)
        {
            this.OnDragOver(e);
        }

        /// <summary>
        /// ADBase nodes outside the client area, and all other nodes, fall back to default drawing.
        /// The greyed colour for in-use nodes is replaced by the highlight text colour when the
        /// node is selected.
        /// </summary>
        private void treeView_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            TreeNode node = e.Node;
            TreeView tv = node.TreeView;
            Font font = node.NodeFont;
            if (font == null)
                font = tv.Font;

            Color foreColor = node.ForeColor;
            if (foreColor == Color.Empty)
                foreColor = tv.ForeColor;

            if (node.Tag is ADBase)
            {
                var bounds = e.Bounds;
                if (bounds.IntersectsWith(tv.ClientRectangle) == false)
                {
                    e.DrawDefault = true;
                    return;
                }

                var adBase = (ADBase)node.Tag;

                if (adBase.InUse == true)
                    foreColor = SystemColors.GrayText;
                
                if ((e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected)
                {
                    foreColor = SystemColors.HighlightText;
                    e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
                    ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, foreColor, SystemColors.Highlight);
                }
                else
                {
                    e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
                }

                TextRenderer.DrawText(e.Graphics, adBase.Name, font, e.Bounds, foreColor, TextFormatFlags.Default);

                // The suffix is formatted with an empty first argument and right-aligned to the
                // measured width of node.Text. For example, with a text width of 120 and a suffix
                // width of 40, it starts at Left + 80, over the tail of the node's own text.
                if (string.IsNullOrEmpty(adBase.ExtraText) == false)
                {
                    var text = string.Format(Strings.ExtraTextFormat, "", adBase.ExtraText);
                    var size = TextRenderer.MeasureText(e.Graphics, node.Text, font, e.Bounds.Size, TextFormatFlags.Default);
                    var extraSize = TextRenderer.MeasureText(e.Graphics, text, font, e.Bounds.Size, TextFormatFlags.Default);

                    TextRenderer.DrawText(e.Graphics, text, font, new Point(e.Bounds.Left + size.Width - extraSize.Width, 
                                         e.Bounds.Top), ExtraTextColor, TextFormatFlags.Default);
                }
            }
            else
            {
                e.DrawDefault = true;
            }
        }

        /// <summary>
        /// Enter loads the selected node's children and is marked handled, but every key is still
        /// forwarded to this control's KeyPress.
        /// </summary>
        private void treeView_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                if (treeView.SelectedNode != null)
                {
                    ExpandTreeNode(treeView.SelectedNode);
                    e.Handled = true;
                }
            }

            this.OnKeyPress(e);
        }

        private TreeNode _draggedObject;
        private Rectangle _dragRect;
        private Point _screenOffset;
        /// <summary>
        /// Any button selects the node under the pointer, so a right click also selects. A left
        /// press keeps the node as a drag candidate only if its ADBase tag is not in use and its
        /// type is draggable. The drag rectangle is centred on the press point; a 4×4 drag size at
        /// (100,50) gives (98,48,4,4).
        /// </summary>
        private void treeView_MouseDown(object sender, MouseEventArgs e)
        {
            _doubleClick = (e.Clicks > 1);

            var node = treeView.GetNodeAt(e.Location);
            if (node != null)
                treeView.SelectedNode = node;

            if (e.Button == MouseButtons.Left)
            {
                _draggedObject = node;
                if (_draggedObject == null || 
                    (_draggedObject.Tag is ADBase) == false || 
                    ((ADBase)_draggedObject.Tag).InUse == true ||
                    _draggableTypes.Contains(((ADBase)_draggedObject.Tag).ObjectType) == false)
                {
                    _draggedObject = null;
                    _dragRect = Rectangle.Empty;
                }
                else
                {
                    var dragSize = SystemInformation.DragSize;
                    _dragRect = new Rectangle(new Point(e.X - (dragSize.Width / 2), e.Y - (dragSize.Height / 2)), dragSize);
                }
            }
        }

        private void treeView_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (_draggedObject != null && _dragRect != Rectangle.Empty)
                {
                    // A drag begins only once the pointer leaves the rectangle with the left
                    // button held. The working-area origin is stored for
                    // treeView_QueryContinueDrag.
                    if (_dragRect.Contains(e.Location) == false)
                    {
                        _screenOffset = SystemInformation.WorkingArea.Location;
                        treeView.DoDragDrop(_draggedObject, DragDropEffects.Move);
                    }
                }
            }
        }

        /// <summary>
        /// Emptying the rectangle stops later moves from starting a drag; the stale _draggedObject
        /// is ignored while it is empty.
        /// </summary>
        private void treeView_MouseUp(object sender, MouseEventArgs e)
        {
            _dragRect = Rectangle.Empty;
        }

        /// <summary>
        /// A single left click loads the node's children even when it does not expand.
        /// </summary>
        private void treeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Clicks == 1 && e.Button == MouseButtons.Left)
            {
                ExpandTreeNode(e.Node);
            }
        }

        private void treeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                treeView.SelectedNode = e.Node;

            // Raised for every button, but only a left double click changes the selection first.
            OnNodeMouseDoubleClick(e);
        }

        /// <summary>
        /// The cursor position, shifted by the working-area origin from the drag start, is compared
        /// with the form's desktop bounds, and the drag is cancelled once it is outside them.
        /// </summary>
        private void treeView_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            var form = this.FindForm();

            var mousePos = MousePosition;
            var screenPos = new Point(mousePos.X - _screenOffset.X, MousePosition.Y - _screenOffset.Y);

            if ((screenPos.X < form.DesktopBounds.Left) || (screenPos.X > form.DesktopBounds.Right) || (screenPos.Y < form.DesktopBounds.Top) || (screenPos.Y > form.DesktopBounds.Bottom))
                e.Action = DragAction.Cancel;
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// OwnerDrawText routes text painting to treeView_DrawNode, and AllowDrop enables the
        /// forwarded drag events.
        /// </summary>
        private void InitializeComponent()
        {
            this.treeView = new TreeView();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.AllowDrop = true;
            this.treeView.Dock = DockStyle.Fill;
            this.treeView.DrawMode = TreeViewDrawMode.OwnerDrawText;
            this.treeView.Location = new Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.Size = new Size(150, 150);
            this.treeView.TabIndex = 0;
            this.treeView.BeforeCollapse += new TreeViewCancelEventHandler(this.treeView_BeforeCollapse);
            this.treeView.BeforeExpand += new TreeViewCancelEventHandler(this.treeView_BeforeExpand);
            this.treeView.DrawNode += new DrawTreeNodeEventHandler(this.treeView_DrawNode);
            this.treeView.AfterSelect += new TreeViewEventHandler(this.treeView_AfterSelect);
            this.treeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.treeView_NodeMouseClick);
            this.treeView.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(this.treeView_NodeMouseDoubleClick);
            this.treeView.DragDrop += new DragEventHandler(this.treeView_DragDrop);
            this.treeView.DragOver += new DragEventHandler(this.treeView_DragOver);
            this.treeView.QueryContinueDrag += new QueryContinueDragEventHandler(this.treeView_QueryContinueDrag);
            this.treeView.KeyPress += new KeyPressEventHandler(this.treeView_KeyPress);
            this.treeView.MouseDown += new MouseEventHandler(this.treeView_MouseDown);
            this.treeView.MouseMove += new MouseEventHandler(this.treeView_MouseMove);
            this.treeView.MouseUp += new MouseEventHandler(this.treeView_MouseUp);
            // 
            // ADTreeView
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.treeView);
            this.Name = "ADTreeView";
            this.Load += new EventHandler(this.ADTreeView_Load);
            this.ResumeLayout(false);
        }
    }
}
