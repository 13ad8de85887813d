/*
 * Loads an XML file into a DOM and shows a tree of element names beside a two-column list of the
 * child elements of one element, held in nodAimInstance, which inline edits write back to. The
 * view mode decides which elements become tree nodes, and a selected node's text path plus its Tag
 * is turned back into an XPath query. Reference values appear as underlined links; activating one
 * follows it, possibly into another file, and pushes a history entry that Back replays. A
 * right-click opens an instance picker that replaces the reference element. LoadData must succeed
 * first, since every query uses xmlDoc and the "x" prefix bound in nsmgrSTEP.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.Collections;
using System.Text;
using System.Drawing;
using System.ComponentModel;

namespace STXMLEditor
{
    public class CtrlSTXMLEditor : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Arm recurses only into children whose names have no lowercase letters; Mapping shows
        /// every element outside aim-instances; Aim shows lowercase-named elements and stops below
        /// each direct child of aim-instances.
        /// </summary>
        public enum STXMLViewMode { Arm, Mapping, Aim };

        #region private

        private const int OFFSET_X = 3;
        private const int OFFSET_Y = 3;

        private System.Windows.Forms.Panel pnlTop;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Label lblEntity;
        private System.Windows.Forms.Panel pnlBottom;
        private System.Windows.Forms.Splitter splitter;
        private System.Windows.Forms.TreeView treeEnt;
        private System.Windows.Forms.ImageList imglIcons;
        private System.Windows.Forms.Label lblWhat;
        private System.Windows.Forms.ListView listAtt;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnValue;
        private System.Windows.Forms.RichTextBox txtEdit;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Replaced on every load, so a node held in nodAimInstance belongs to the old document
        /// until it is reassigned.
        /// </summary>
        private XmlDocument xmlDoc;
        /// <summary>
        /// Save target and base directory for relative links; it stays null until the first
        /// successful load, which the ViewMode setter checks.
        /// </summary>
        private string strCurrentAddress;
        /// <summary>
        /// Back stack of "address|first attribute value|tree Tag" strings, pushed by FollowLink and
        /// popped by btnBack_Click.
        /// </summary>
        private ArrayList alHistory = new ArrayList();
        private STXMLViewMode nViewMode;
        //Current instance we are looking at
        private XmlNode nodAimInstance = null;
        //XML namespace 
        private XmlNamespaceManager nsmgrSTEP;
        //Edit info
        private bool bEditing = false;
        /// <summary>
        /// Client coordinates of the last press in listAtt, used to place the caret when an inline
        /// edit starts.
        /// </summary>
        private int xMouse, yMouse;
        private MouseButtons nButtonDown;
        /// <summary>
        /// SaveItemChanges reads this row's name to find the XML child to update and refreshes its
        /// value cell.
        /// </summary>
        private ListViewItem liEdited;

        /// <summary>
        /// Raised after each load and save with the path involved; SaveDataAs raises it twice,
        /// first with the old path, then with the new one.
        /// </summary>
        public event DataUpdatedEventHandler DataUpdated;

        protected virtual void OnDataUpdated(DataUpdatedEventArgs e)
        {
            if (DataUpdated != null)
                DataUpdated(this, e);
        }

        #endregion

        public CtrlSTXMLEditor()
        {
            InitializeComponent();
            nViewMode = STXMLViewMode.Arm;
        }

        #region initalization

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                if (components != null)
                    components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The top panel holds Back and the entity label; the bottom panel docks the tree left with
        /// a splitter, fills the rest with the list over the hint label, and floats the hidden
        /// txtEdit above them. The tree's PathSeparator "/x:" lets FullPath double as a chain of
        /// XPath steps, and the control's own Leave also commits an edit.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(CtrlSTXMLEditor));
            this.pnlTop = new System.Windows.Forms.Panel();
            this.lblEntity = new System.Windows.Forms.Label();
            this.btnBack = new System.Windows.Forms.Button();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.txtEdit = new System.Windows.Forms.RichTextBox();
            this.listAtt = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnValue = new System.Windows.Forms.ColumnHeader();
            this.imglIcons = new System.Windows.Forms.ImageList(this.components);
            this.lblWhat = new System.Windows.Forms.Label();
            this.splitter = new System.Windows.Forms.Splitter();
            this.treeEnt = new System.Windows.Forms.TreeView();
            this.pnlTop.SuspendLayout();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                 this.lblEntity,
                                                                                 this.btnBack});
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.DockPadding.All = 5;
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(720, 40);
            this.pnlTop.TabIndex = 3;
            // 
            // lblEntity
            // 
            this.lblEntity.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEntity.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblEntity.Location = new System.Drawing.Point(69, 5);
            this.lblEntity.Name = "lblEntity";
            this.lblEntity.Size = new System.Drawing.Size(646, 30);
            this.lblEntity.TabIndex = 9;
            this.lblEntity.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnBack
            // 
            this.btnBack.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnBack.Enabled = false;
            this.btnBack.Location = new System.Drawing.Point(5, 5);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(64, 30);
            this.btnBack.TabIndex = 7;
            this.btnBack.Text = "<<Back";
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // pnlBottom
            // 
            this.pnlBottom.BackColor = System.Drawing.SystemColors.Control;
            this.pnlBottom.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.txtEdit,
                                                                                    this.listAtt,
                                                                                    this.lblWhat,
                                                                                    this.splitter,
                                                                                    this.treeEnt});
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBottom.Location = new System.Drawing.Point(0, 40);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(720, 416);
            this.pnlBottom.TabIndex = 4;
            // 
            // txtEdit
            // 
            this.txtEdit.BackColor = System.Drawing.SystemColors.Window;
            this.txtEdit.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtEdit.Location = new System.Drawing.Point(368, 40);
            this.txtEdit.Multiline = false;
            this.txtEdit.Name = "txtEdit";
            this.txtEdit.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.txtEdit.Size = new System.Drawing.Size(128, 32);
            this.txtEdit.TabIndex = 18;
            this.txtEdit.Text = "";
            this.txtEdit.Visible = false;
            this.txtEdit.WordWrap = false;
            this.txtEdit.Leave += new System.EventHandler(this.txtEdit_Leave);
            this.txtEdit.ChangeUICues += new UICuesEventHandler(this.txtEdit_ChangeUICues);
            this.txtEdit.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtEdit_KeyPress);
            // 
            // listAtt
            // 
            this.listAtt.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.listAtt.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                      this.columnName,
                                                                                      this.columnValue});
            this.listAtt.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listAtt.FullRowSelect = true;
            this.listAtt.GridLines = true;
            this.listAtt.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listAtt.LabelWrap = false;
            this.listAtt.Location = new System.Drawing.Point(230, 0);
            this.listAtt.MultiSelect = false;
            this.listAtt.Name = "listAtt";
            this.listAtt.Size = new System.Drawing.Size(490, 416);
            this.listAtt.SmallImageList = this.imglIcons;
            this.listAtt.TabIndex = 17;
            this.listAtt.View = System.Windows.Forms.View.Details;
            this.listAtt.Visible = false;
            this.listAtt.Resize += new System.EventHandler(this.listAtt_Resize);
            this.listAtt.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listAtt_MouseDown);
            this.listAtt.ItemActivate += new System.EventHandler(this.listAtt_ItemActivate);
            this.listAtt.MouseUp += new System.Windows.Forms.MouseEventHandler(this.listAtt_MouseUp);
            // 
            // columnName
            // 
            this.columnName.Text = "";
            // 
            // columnValue
            // 
            this.columnValue.Text = "";
            this.columnValue.Width = 120;
            // 
            // imglIcons
            // 
            this.imglIcons.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.imglIcons.ImageSize = new System.Drawing.Size(16, 16);
            this.imglIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imglIcons.ImageStream")));
            this.imglIcons.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // lblWhat
            // 
            this.lblWhat.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblWhat.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblWhat.ForeColor = System.Drawing.Color.Blue;
            this.lblWhat.Location = new System.Drawing.Point(230, 0);
            this.lblWhat.Name = "lblWhat";
            this.lblWhat.Size = new System.Drawing.Size(490, 416);
            this.lblWhat.TabIndex = 16;
            this.lblWhat.Text = "Select a terminal node to edit.";
            this.lblWhat.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // splitter
            // 
            this.splitter.BackColor = System.Drawing.SystemColors.Control;
            this.splitter.Location = new System.Drawing.Point(224, 0);
            this.splitter.Name = "splitter";
            this.splitter.Size = new System.Drawing.Size(6, 416);
            this.splitter.TabIndex = 13;
            this.splitter.TabStop = false;
            // 
            // treeEnt
            // 
            this.treeEnt.Dock = System.Windows.Forms.DockStyle.Left;
            this.treeEnt.HideSelection = false;
            this.treeEnt.ImageIndex = -1;
            this.treeEnt.Name = "treeEnt";
            this.treeEnt.PathSeparator = "/x:";
            this.treeEnt.SelectedImageIndex = -1;
            this.treeEnt.Size = new System.Drawing.Size(224, 416);
            this.treeEnt.TabIndex = 12;
            this.treeEnt.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeEnt_AfterSelect);
            // 
            // CtrlSTXMLEditor
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.pnlBottom,
                                                                          this.pnlTop});
            this.Name = "CtrlSTXMLEditor";
            this.Size = new System.Drawing.Size(720, 456);
            this.Leave += new System.EventHandler(txtEdit_Leave);
            this.pnlTop.ResumeLayout(false);
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #region File Operation

        /// <summary>
        /// Load runs first, so if it throws, strCurrentAddress still names the previous file, which
        /// LoadData uses for its relative-path retry. The "x" prefix is bound to the root element's
        /// namespace, so every XPath step here is written "x:name".
        /// </summary>
        private void LoadInternal(string strURL)
        {
            xmlDoc = new XmlDocument();

            // Load the document and set the root element.
            xmlDoc.Load(strURL);
            strCurrentAddress = strURL;
            OnDataUpdated(new DataUpdatedEventArgs(strCurrentAddress));
            nsmgrSTEP = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgrSTEP.AddNamespace("x", xmlDoc.DocumentElement.NamespaceURI);
            BuildTree();
        }

        /// <summary>
        /// Returns true once a file parses. A missing file is retried relative to the previously
        /// loaded file's directory: with "C:\data\a.xml" loaded, "b.xml" becomes "C:\data\b.xml";
        /// before any load there is no directory and it returns false. XML errors and retry I/O
        /// errors are shown; other failures return false silently.
        /// </summary>
        public bool LoadData(string strURL)
        {
            string strDir, strFullURL;

            // Load the xml file into the DOM.
            try
            {
                LoadInternal(strURL);
                return true;
            }
            catch (System.IO.FileNotFoundException)
            {
                //try relative path
                strDir = GetFilePath(strCurrentAddress);
                if (strDir.Length > 0)
                {
                    strFullURL = strDir + strURL;
                    try
                    {
                        LoadInternal(strFullURL);
                        return true;
                    }
                    catch (System.IO.IOException e)
                    {
                        ReportMessage(e.Message, MsgSev.Error);
                    }
                    catch (XmlException e)
                    {
                        ReportMessage(e.Message, MsgSev.Error);
                        return false;
                    }
                }
                return false;
            }
            catch (XmlException e)
            {
                ReportMessage(e.Message, MsgSev.Error);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Edits made in the list live only in xmlDoc until this writes it over the current file;
        /// FollowLink and the ViewMode setter call it before reloading.
        /// </summary>
        public void SaveData()
        {
            try
            {
                xmlDoc.Save(strCurrentAddress);
                OnDataUpdated(new DataUpdatedEventArgs(strCurrentAddress));
            }
            catch (System.IO.IOException e)
            {
                ReportMessage(e.Message, MsgSev.Error);
            }
            catch (Exception e)
            {
                ReportMessage(e.Message, MsgSev.Error);
            }
        }

        /// <summary>
        /// strCurrentAddress moves to the new path only after the write succeeds, so a failed save
        /// leaves later saves going to the old file.
        /// </summary>
        public void SaveDataAs(string strNewAddress)
        {
            try
            {
                xmlDoc.Save(strNewAddress);
                OnDataUpdated(new DataUpdatedEventArgs(strCurrentAddress));
                strCurrentAddress = strNewAddress;
                OnDataUpdated(new DataUpdatedEventArgs(strCurrentAddress));
            }
            catch (System.IO.IOException e)
            {
                ReportMessage(e.Message, MsgSev.Error);
            }
        }

        /// <summary>
        /// Rebuilds the whole tree from the root's children under the current view mode, losing the
        /// old selection; callers that need it back find it again by Tag with SelectTreeNode.
        /// </summary>
        private void BuildTree()
        {
            // Load the XML document
            try
            {
                if (xmlDoc.HasChildNodes)
                {
                    treeEnt.BeginUpdate();
                    treeEnt.SelectedNode = null;  //Mono selects the next node of the old tree while clearing
                    treeEnt.Nodes.Clear();

                    foreach (XmlNode nod in xmlDoc.DocumentElement.ChildNodes)
                    {
                        PopulateTree(nod, null);
                    }
                    treeEnt.ExpandAll();
                    treeEnt.Nodes[0].EnsureVisible();
                    treeEnt.EndUpdate();
                }
            }
            catch (Exception e)
            {
                ReportMessage(e.Message, e.TargetSite.Name, MsgSev.Error);
            }
        }

        private void PopulateTree(XmlNode nodParent, TreeNode tnodParent)
        {
            int k;
            TreeNode nodChild;

            if (tnodParent == null)	//New node will be Root node level
            {
                k = treeEnt.Nodes.Add(new TreeNode(Underscore2Space(nodParent.Name)));
                nodChild = treeEnt.Nodes[k];
            }
            else  //Add a new child
            {
                k = tnodParent.Nodes.Add(new TreeNode(Underscore2Space(nodParent.Name)));
                nodChild = tnodParent.Nodes[k];

                if (nodParent.Attributes.Count > 0)
                    nodChild.Tag = "[@" + nodParent.Attributes[0].Name
                        + "='" + nodParent.Attributes[0].Value + "']";
            }
            if (!nodParent.HasChildNodes && nodParent.Name == nodParent.Name.ToUpper())
                nodChild.ForeColor = Color.Gray;


            // nodTemp.ParentNode is nodParent, so recursion stops beneath each direct child of
            // aim-instances: instances appear as leaves and their properties go to the list.
            if (nViewMode == STXMLViewMode.Aim)
            {
                foreach (XmlNode nodTemp in nodParent.ChildNodes)
                {
                    if (nodTemp.NodeType == XmlNodeType.Element && nodTemp.Name != nodTemp.Name.ToUpper()
                        && nodTemp.ParentNode.ParentNode.Name != "aim-instances")
                        PopulateTree(nodTemp, nodChild);
                }
            }
            else if (nViewMode == STXMLViewMode.Mapping)
            {
                foreach (XmlNode nodTemp in nodParent.ChildNodes)
                {
                    if (nodTemp.NodeType == XmlNodeType.Element 
						&& nodTemp.Name != "aim-instances")
                        PopulateTree(nodTemp, nodChild);
                }
            }
            else
            {
                // Lowercase-named children are not added as nodes; they replace this node's Tag
                // with a trailing step that names nodParent's last child: "/x:last" when an
                // attribute-less child is empty, or "/x:last[@a='v']" when the attributed child is
                // the last one.
                foreach (XmlNode nodTemp in nodParent.ChildNodes)
                {
                    if (nodTemp.NodeType == XmlNodeType.Element)
                    {
                        if (nodTemp.Name != nodTemp.Name.ToUpper() && nodTemp.Name != "aim-instances")
                        {
                            if (nodTemp.Attributes.Count == 0)
                            {
                                if (nodTemp.InnerText.Length == 0)
                                    nodChild.Tag = "/x:" + nodParent.LastChild.Name;
                            }
                            else if (nodTemp == nodParent.LastChild)
                            {
                                nodChild.Tag = "/x:" + nodParent.LastChild.Name
                                    + "[@" + nodParent.LastChild.Attributes[0].Name + "='"
                                    + nodParent.LastChild.Attributes[0].Value + "']";
                            }
                        }
                        else if (nodTemp.Name != "aim-instances")    //Skip i_m
                            PopulateTree(nodTemp, nodChild);
                    }
                }
                // A node whose only child is text holds a value: an empty Tag makes the XPath
                // select the element itself, and dark red marks it.
                if (nodParent.ChildNodes.Count == 1 && nodParent.FirstChild.NodeType == XmlNodeType.Text)
                {
                    nodChild.Tag = string.Empty;
                    nodChild.ForeColor = Color.DarkRed;
                }
            }
        }

        /// <summary>
        /// Populate listView visually show us the instance's components
        /// </summary>
        private void PopulateInstance()
        {
            //Clear any preset values
            listAtt.Visible = true;
            listAtt.Items.Clear();
            lblEntity.Text = "";
            try
            {
                ListViewItem liNew;
                // A child whose first node is an element holds a reference: the row shows that
                // element's first attribute value as an underlined link with ImageIndex 0, which
                // listAtt_ItemActivate uses to choose between following and editing. Text children
                // show their text; empty children get no value cell.
                foreach (XmlNode nodChild in nodAimInstance.ChildNodes)
                {
                    if (nodChild.NodeType == XmlNodeType.Element)
                    {
                        liNew = listAtt.Items.Add(Underscore2Space(nodChild.Name));

                        if (nodChild.ChildNodes.Count != 0)
                        {
                            if (nodChild.ChildNodes[0].NodeType == XmlNodeType.Element)
                            {
                                liNew.SubItems.Add(nodChild.FirstChild.Attributes[0].Value);
                                liNew.ImageIndex = 0;

                                ListViewItem.ListViewSubItem liSubItem = liNew.SubItems[1];
                                liSubItem.Font = new Font(liSubItem.Font, FontStyle.Underline);
                                liSubItem.ForeColor = Color.DarkBlue;

                                // Without this, the sub-item's own font and colour would be
                                // ignored.
                                liNew.UseItemStyleForSubItems = false;
                            }
                            else
                            {
                                liNew.SubItems.Add(nodChild.InnerText);
                            }
                        }
                    }
                }
                AdjustColumns(listAtt);
                lblEntity.Text = nodAimInstance.Name + " " + nodAimInstance.Attributes[0].Value;
            }
            catch (Exception e)
            {
                ReportMessage(e.Message, e.TargetSite.Name, MsgSev.Error);
            }
        }

        #endregion

        #region ToolBox

        /// <summary>
        /// Display form of an XML name; Space2Underscore reverses it when tree text or row names
        /// become XPath steps, and since XML names hold no spaces the round trip is exact.
        /// </summary>
        private string Underscore2Space(string strToConvert)
        {
            StringBuilder sbTemp = new StringBuilder();
            for (int i = 0; i < strToConvert.Length; i++)
            {
                if (strToConvert[i] == '_')
                    sbTemp.Append(' ');
                else
                    sbTemp.Append(strToConvert[i]);
            }
            return (sbTemp.ToString());
        }
		
        private string Space2Underscore(string strToConvert)
        {
            StringBuilder sbTemp = new StringBuilder();
            for (int i = 0; i < strToConvert.Length; i++)
            {
                if (strToConvert[i] == ' ')
                    sbTemp.Append('_');
                else
                    sbTemp.Append(strToConvert[i]);
            }
            return (sbTemp.ToString());
        }

        #endregion

        #region Error Reporting

        internal enum MsgSev { Info, Warning, Error };

        internal static void ReportMessage(string strMessage)
        {
            ReportMessage(strMessage, "", MsgSev.Warning);
        }
		
        internal static void ReportMessage(string strMessage, MsgSev nSeverity)
        {
            ReportMessage(strMessage, "", nSeverity);
        }

        /// <summary>
        /// Errors are shown here as a modal box; severity picks the icon, and the caption is
        /// "ST-XML" plus strCaption, which callers fill with the name of the method that threw.
        /// </summary>
        internal static void ReportMessage(string strMessage, string strCaption, MsgSev nSeverity)
        {
            MessageBoxIcon nResult;
            switch (nSeverity)
            {
                case MsgSev.Info: nResult = MessageBoxIcon.Information;
                    break;
                case MsgSev.Warning: nResult = MessageBoxIcon.Exclamation;
                    break;
                case MsgSev.Error: nResult = MessageBoxIcon.Hand;
                    break;
                default: nResult = MessageBoxIcon.Error;
                    break;
            }
            MessageBox.Show(strMessage, "ST-XML " + strCaption, MessageBoxButtons.OK, nResult);
        }

        #endregion

        #region TreeView

        private void treeEnt_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            //Selecting from the TreeView creates the context of the nodes below
            // Have to be aware of the mode to set the correct context
            try
            {
                XmlNode nodChild = xmlDoc.SelectSingleNode("//x:" + Space2Underscore(e.Node.FullPath) + e.Node.Tag, nsmgrSTEP);

                if (nodChild != null)
                {
                    if (e.Node.Nodes.Count > 0)
                    {
                        listAtt.Visible = false;
                        lblEntity.Text = "";
                    }
                    else if (nViewMode == STXMLViewMode.Arm)
                    {
                        listAtt.Visible = true;
                        listAtt.Items.Clear();
                        lblEntity.Text = "";
                        ListViewItem liNew;

                        // Only a single text child is editable; nodAimInstance becomes the parent
                        // so SaveItemChanges can find the element again as "x:NAME".
                        if (nodChild.Name == nodChild.Name.ToUpper())
                        {   // ---> ARM Attribute
                            if (nodChild.ChildNodes.Count == 1 && nodChild.FirstChild.NodeType == XmlNodeType.Text)
                            {
                                liNew = listAtt.Items.Add(Underscore2Space(nodChild.Name));
                                liNew.SubItems.Add(nodChild.InnerText);

                                nodAimInstance = nodChild.ParentNode;
                            }
                            else
                            {
                                listAtt.Visible = false;
                                lblEntity.Text = "";
                                ReportMessage("ARM attribute is empty", MsgSev.Warning);
                                return;
                            }
                        }
                        else
                        {
                            liNew = listAtt.Items.Add(Underscore2Space(nodChild.Name));

                            // ---> ARM ENTITY
                            if (nodChild.Attributes.Count == 0)
                            {
                                // The previous sibling's first attribute value is taken as an
                                // instance id, and that instance's same-named child is looked up.
                                // If it has text, that is the value; otherwise its first child's
                                // first attribute names another instance, which fills the list.
                                nodAimInstance = xmlDoc.SelectSingleNode("//x:aim-instances/*[@id='"
                                    + nodChild.PreviousSibling.Attributes[0].Value + "']/x:" + nodChild.Name, nsmgrSTEP);

                                if (nodAimInstance.InnerText.Length > 0)
                                {
                                    liNew.SubItems.Add(nodAimInstance.InnerText);
                                    nodAimInstance = nodAimInstance.ParentNode;  //aim instance
                                }
                                else
                                {
                                    nodAimInstance = GetInstance(nodAimInstance.FirstChild.Attributes[0].Value);

                                    // PopulateInstance clears the list, so the row added above is
                                    // replaced by that instance's properties.
                                    PopulateInstance();
                                }
                            }
                            else //ARM Attribute
                            {
                                // The element itself is the reference; making it nodAimInstance
                                // lets listAtt_MouseUp replace it directly in Arm mode.
                                liNew.SubItems.Add(nodChild.Attributes[0].Value);
                                liNew.ImageIndex = 0;

                                ListViewItem.ListViewSubItem liSubItem = liNew.SubItems[1];
                                liSubItem.Font = new Font(liSubItem.Font, FontStyle.Underline);
                                liSubItem.ForeColor = Color.DarkBlue;

                                liNew.UseItemStyleForSubItems = false;
                                nodAimInstance = nodChild;
                            }
                        }
                        AdjustColumns(listAtt);
                    }
                    else //Mapping or Aim mode
                    {
                        listAtt.Visible = true;
                        //find nodAimInstance
                        // Select the node and get the href attribute
                        XmlAttribute atrRef = nodChild.Attributes["ref"];
                        // A ref names an instance in this file; an href "file#id" is followed
                        // first, which may load that file, and the id after '#' is looked up in
                        // the document now current.
                        if (atrRef != null)
                            nodAimInstance = GetInstance(atrRef.Value);
                        else
                        {
                            atrRef = nodChild.Attributes["href"];

                            if (atrRef != null)
                            {
                                FollowLink(atrRef.Value);
                                nodAimInstance = GetInstance(atrRef.Value.Split('#')[1]);
                            }
                            else
                            {
                                // In Aim mode the selected element is itself an instance; in
                                // Mapping mode without a reference nodAimInstance keeps its
                                // earlier value.
                                if (nViewMode == STXMLViewMode.Aim)
                                {
                                    nodAimInstance = nodChild;
                                    PopulateInstance();
                                }
                                else
                                {
                                    ReportMessage("Empty reference", MsgSev.Warning);
                                }
                            }
                        }
                        if (nodAimInstance == null)
                        {
                            ReportMessage("Instance not found.", MsgSev.Warning);
                            return;
                        }

                        PopulateInstance();
                        AdjustColumns(listAtt);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportMessage(ex.Message, ex.TargetSite.Name, MsgSev.Error);
            }
        }

        /// <summary>
        /// Matches any element directly under an aim-instances element whose id equals strID, or
        /// returns null; the '*' step matches only elements, so the cast holds.
        /// </summary>
        private XmlElement GetInstance(string strID)
        {
            try
            {
                string strQuery = "//x:aim-instances/*[@id='" + strID + "']";
                return (XmlElement)xmlDoc.SelectSingleNode(strQuery, nsmgrSTEP);
            }
            catch (XmlException e)
            {
                ReportMessage(e.Message, e.TargetSite.Name, MsgSev.Error);
                return null;
            }
        }

        #endregion

        #region Edit Internal

        /// <summary>
        /// Width -1 sizes the name column to its longest entry; it then gets 16 more pixels, or 116
        /// if under 100, and the value column takes the rest minus 4. A 490-pixel list with names
        /// measuring 80 gives 116 and 370.
        /// </summary>
        internal static void AdjustColumns(ListView list)
        {
            list.BeginUpdate();
            list.Columns[0].Width = -1;  //Determine shortest  width
            if (list.Columns[0].Width < 100)
                list.Columns[0].Width = 116;
            else
                list.Columns[0].Width += 16;
            list.Columns[1].Width = list.Width - list.Columns[0].Width - 4;
            list.EndUpdate();
        }

        /// <summary>
        /// Rows activate on one click; link rows follow their reference, other rows start an inline
        /// edit unless one is already under way.
        /// </summary>
        private void listAtt_ItemActivate(object sender, System.EventArgs e)
        {
            //Track ListItem edited prior to txtEdit taking focus
            ListViewItem liTemp = listAtt.SelectedItems[0];
            if (nButtonDown == MouseButtons.Right)
                return;  //Mono activates on a right-click too: that one opens the AIM explorer
            if (!bEditing)
            {
                //Aim instance - references another instance
                if (liTemp.ImageIndex == 0)
                {
                    string strRef = liTemp.SubItems[1].Text;
                    FollowLink(strRef);
                    PopulateInstance();  //Display new properties
                }
                //Arm mode or aim instance selected for editting
                else
                {
                    //Turn on text field for edit
                    //Put text into control and move text into same location
                    //Position Edit control at selected item
                    Rectangle rctPositionEdit = listAtt.RectangleToScreen(liTemp.Bounds);
                    // txtEdit lives in pnlBottom, so the row bounds go from list to screen to
                    // panel coordinates before the box is laid over the value column.
                    rctPositionEdit = pnlBottom.RectangleToClient(rctPositionEdit);
                    rctPositionEdit.Width = listAtt.Columns[1].Width - 6;
                    rctPositionEdit.Height -= 3;	//border
                    rctPositionEdit.X = listAtt.Left + listAtt.Columns[0].Width + 8;  //padding
                    rctPositionEdit.Y += 2;  //padding

                    txtEdit.Bounds = rctPositionEdit;
                    txtEdit.Text = liTemp.SubItems[1].Text;
                    txtEdit.Visible = true;
                    txtEdit.BringToFront();

                    //Try to position mouse location in edit zone
                    Point ptEdit = listAtt.PointToScreen(new Point(xMouse, yMouse));
                    // The press point saved by listAtt_MouseDown is mapped into txtEdit so the
                    // caret lands near the click.
                    ptEdit = txtEdit.PointToClient(ptEdit);
                    int nCharIndex = txtEdit.GetCharIndexFromPosition(ptEdit);
                    txtEdit.SelectionStart = Max(0, (nCharIndex - 1));  // (-1) good for selecting entire string
                    txtEdit.SelectionLength = 0;
                    txtEdit.Focus();

                    liEdited = liTemp; //Save our selection in case we lose selection
                    // Set last: the commit handlers only act while this is true.
                    bEditing = true;
                }
            }
        }

        private int Max(int a, int b)
        {
            if (a > b) return a;
            return (b);
        }

        private void listAtt_MouseDown(object sender, MouseEventArgs e)
        {
            xMouse = e.X;  //Needed to estimate edit cursor position on list selection
            yMouse = e.Y;
            nButtonDown = e.Button;
        }
        #endregion

        #region Link Chasing

        private void FollowLink(string strRef)
        {   // The ref attribute may be of the form:
            // [file-url(optional) #] instanceID
            // Examples: /CompPart#12 or #12  or 12
            try
            {
                string strCurrentAddressB = strCurrentAddress;
                XmlNode nodAimInstanceB = nodAimInstance;
                // Recorded so Back can reselect this tree node.
                string strTagB = treeEnt.SelectedNode.Tag.ToString();

                if (strRef.IndexOf('#') == -1)  //Must be current file ref
                {
                    nodAimInstance = GetInstance(strRef);
                    if (nViewMode != STXMLViewMode.Arm)
                    {
                        string strSelect = "";
                        if (nViewMode == STXMLViewMode.Mapping)
                            strSelect = "[@ref='" + strRef + "']";
                        else if (nViewMode == STXMLViewMode.Aim)
                            strSelect = "[@id='" + strRef + "']";

                        foreach (TreeNode treeTemp in treeEnt.Nodes)
                            SelectTreeNode(strSelect, treeTemp);
                    }
                }
                else
                {
                    SaveData();
                    string[] strATokens = strRef.Split('#');

                    string strInstanceID = strATokens[1];
                    if (!LoadData(strATokens[0]))	//Load and check to make sure loading worked!
                    {
                        LoadData(strCurrentAddressB);
                        return;
                    }

                    nodAimInstance = GetInstance(strInstanceID);
                    if (nViewMode != STXMLViewMode.Arm)
                    {
                        string strSelect = "";
                        if (nViewMode == STXMLViewMode.Mapping)
                            strSelect = "[@ref='" + strInstanceID + "']";
                        else if (nViewMode == STXMLViewMode.Aim)
                            strSelect = "[@id='" + strInstanceID + "']";

                        foreach (TreeNode treeTemp in treeEnt.Nodes)
                            SelectTreeNode(strSelect, treeTemp);
                    }
                }
                btnBack.Enabled = true;	//Have to be able to go back
                // Example entry: "C:\d\a.xml|12|[@ref='12']", split on '|' by btnBack_Click.
                alHistory.Add(strCurrentAddressB + "|" + nodAimInstanceB.Attributes[0].Value + "|" + strTagB);
                // A missing target leaves the previous instance displayed.
                if (nodAimInstance == null)
                {
                    ReportMessage("Instance not found.", MsgSev.Error);
                    nodAimInstance = nodAimInstanceB;
                }
                PopulateInstance();  //Display new properties
            }
            catch (Exception e)
            {
                ReportMessage(e.Message, e.TargetSite.Name, MsgSev.Error);
            }
        }
        #endregion

        #region Cell Editting

        /// <summary>
        /// With bSave, the row and the element named by the row under nodAimInstance both get the
        /// new text, still only in memory. bEditing is cleared first because hiding txtEdit and
        /// focusing the list can raise Leave again, which must not re-enter.
        /// </summary>
        private void SaveItemChanges(bool bSave)
        {
            //Update DOM - Save changes
            try
            {
                bEditing = false;
                if (bSave)
                {
                    //Check for any underscore changes
                    liEdited.SubItems[1].Text = txtEdit.Text;
                    XmlNode nodTemp = nodAimInstance.SelectSingleNode(
                            "x:" + Space2Underscore(liEdited.Text), nsmgrSTEP);
                    nodTemp.InnerText = (txtEdit.Text);
                }
                txtEdit.Text = string.Empty;
                txtEdit.Visible = false;
                liEdited = null;
                listAtt.Focus();
            }
            catch (Exception e)
            {
                ReportMessage(e.Message, e.TargetSite.Name, MsgSev.Error);
            }
        }

        private void txtEdit_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            //Main handling of key strokes goes here
            if (e.KeyChar == '\r')
            {
                // Handled keeps the RichTextBox from also processing Enter or Escape.
                e.Handled = true;
                SaveItemChanges(true);
            }
            else if (e.KeyChar == (char)Keys.Escape)
            {   //Escape
                e.Handled = true;
                SaveItemChanges(false);
            }
        }

        private void txtEdit_Leave(object sender, System.EventArgs e)
        {   // Leave is bubble up since it is a contained control
            //Keyboard focus left controlled area
            if (bEditing)
                SaveItemChanges(true);
        }

        private void txtEdit_ChangeUICues(object sender, UICuesEventArgs e)
        {
            //Mouse movement out of editable zone - just save it
            if (bEditing)
                SaveItemChanges(true);
        }

        /// <summary>
        /// The edit box was placed from the old column widths, so the edit is committed before the
        /// columns are recomputed.
        /// </summary>
        private void listAtt_Resize(object sender, System.EventArgs e)
        {
            if (bEditing)
                SaveItemChanges(true);  //Just save on any resizing!
            AdjustColumns(listAtt);
        }
        #endregion

        #region Navigation

        /// <summary>
        /// Reloads the entry's file if it differs, falling back to the current file and keeping the
        /// entry if that fails, then restores nodAimInstance from the recorded id and reselects the
        /// node whose Tag contains the recorded Tag.
        /// </summary>
        private void btnBack_Click(object sender, System.EventArgs e)
        {
            try
            {
                string strParamsB = alHistory[alHistory.Count - 1].ToString();
                string[] strATokens = strParamsB.Split('|');
                if (strATokens[0] != strCurrentAddress)
                {
                    if (!LoadData(strATokens[0]))
                    {
                        ReportMessage("Can't load data from " + strATokens[0], MsgSev.Error);
                        LoadData(strCurrentAddress);
                        return;
                    }
                }

                nodAimInstance = GetInstance(strATokens[1]);
                if (nViewMode != STXMLViewMode.Arm)
                    PopulateInstance();
                else
                    treeEnt.SelectedNode = null;  //Arm view is rebuilt by selecting its tree node again

                foreach (TreeNode treeTemp in treeEnt.Nodes)
                    SelectTreeNode(strATokens[2], treeTemp);

                // Popped only after every step succeeds; an exception above leaves the entry on
                // the stack.
                alHistory.RemoveAt(alHistory.Count - 1);

                if (alHistory.Count == 0)
                    btnBack.Enabled = false;
            }
            catch (Exception ex)
            {
                ReportMessage(ex.Message, ex.TargetSite.Name, MsgSev.Error);
            }
        }

        /// <summary>
        /// Depth-first search for the first node whose Tag contains strTag as a substring;
        /// selecting it fires treeEnt_AfterSelect. Null-Tag nodes are skipped but their children
        /// searched; an empty strTag matches any Tag. Callers search every top-level node, so a
        /// match under a later one takes the selection.
        /// </summary>
        private bool SelectTreeNode(string strTag, TreeNode nodParent)
        {
            try
            {
                if (nodParent.Tag != null && nodParent.Tag.ToString().IndexOf(strTag) != -1)
                {
                    treeEnt.SelectedNode = nodParent;
                    treeEnt.SelectedNode.EnsureVisible();
                    return true;
                }
                else
                {
                    foreach (TreeNode nodSibling in nodParent.Nodes)
                    {
                        if (SelectTreeNode(strTag, nodSibling))
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                ReportMessage(e.Message, e.TargetSite.Name, MsgSev.Error);
            }
            return false;
        }
        #endregion

        #region Object References
        /// <summary>
        /// Right-click opens the explorer on the file the row's link names, made absolute against
        /// the current directory when it has none, or on the current file. On OK, a new element
        /// carrying a ref, for the same file, or an href replaces the row's reference element, and
        /// the tree is rebuilt.
        /// </summary>
        private void listAtt_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                //Aim instance may change it's object reference.
                //Open the AIM explorer to help
                if (e.Button == MouseButtons.Right)
                {
                    FrmInstance frmExplorer = new FrmInstance();

                    ListViewItem liTemp = listAtt.SelectedItems[0];
                    string strLink = liTemp.SubItems[1].Text;

                    int nIndexOfPath = strLink.IndexOf('#');
                    if (nIndexOfPath != -1)
                    {
                        string strTarget = strLink.Substring(0, nIndexOfPath);
                        if (GetFilePath(strTarget).Length == 0)
                            strTarget = GetFilePath(strCurrentAddress) + strTarget;
                        frmExplorer.Address = strTarget;
                    }
                    else
                    {
                        frmExplorer.Address = strCurrentAddress;
                    }
                    if (frmExplorer.ShowDialog(this) == DialogResult.OK)
                    {
                        // "C:\d\b.xml#part#12" gives file "C:\d\b.xml", element name "part" and id
                        // "12".
                        string[] strATokens = frmExplorer.Reference.Split('#');
                        string strInstanceID = strATokens[2];

                        //Replace old instance with new instance
                        XmlNode nodInstance = nodAimInstance.SelectSingleNode(
                            "x:" + Space2Underscore(liTemp.Text), nsmgrSTEP);

                        if (nodInstance == null)
                        {
                            if (nViewMode == STXMLViewMode.Arm)
                                nodInstance = nodAimInstance;
                            else
                                ReportMessage("Unexpected NULL element", MsgSev.Error);
                        }

                        XmlNode nodNewInstance = xmlDoc.CreateNode(XmlNodeType.Element, strATokens[1],
                                                     xmlDoc.DocumentElement.NamespaceURI);
                        XmlAttribute atrRef;

                        if (strATokens[0] == strCurrentAddress)
                        {
                            atrRef = xmlDoc.CreateAttribute("ref");
                            atrRef.Value = strInstanceID;
                            liTemp.SubItems[1].Text = strInstanceID;
                        }
                        else
                        {
                            atrRef = xmlDoc.CreateAttribute("href");
                            // Same directory: only the file name is kept, e.g. "b.xml#12", which
                            // LoadData later resolves against the current directory.
                            if (GetFilePath(strCurrentAddress) == GetFilePath(strATokens[0]))
                            {   //They are in the same directory so don't show pathing
                                atrRef.Value = strATokens[0].Substring(GetFilePath(strATokens[0]).Length)
                                    + "#" + strInstanceID;
                            }
                            else
                            {
                                atrRef.Value = strATokens[0] + "#" + strInstanceID;
                            }
                            liTemp.Text = strATokens[1];
                            liTemp.SubItems[1].Text = atrRef.Value;
                        }

                        nodNewInstance.Attributes.SetNamedItem(atrRef);

                        //Swap nodes
                        if (nodInstance == nodAimInstance)
                        {   //<arm-entity>
                            //  <instance ref="62"></instance>
                            nodInstance.ParentNode.ReplaceChild(nodNewInstance, nodInstance);
                        }
                        else
                        {   //<ROOT>
                            //   <arm-entity ref="80047925970"></arm-entity>
                            nodInstance.ReplaceChild(nodNewInstance, nodInstance.FirstChild);
                        }

                        //Have to refresh adjacent panel to reflect changes
                        //Save position in tree
                        string strSelectB = treeEnt.SelectedNode.Tag.ToString();
                        // Rebuilding discards tree nodes, so the Tag captured above finds the same
                        // node again.
                        BuildTree();

                        foreach (TreeNode treeTemp in treeEnt.Nodes)
                            SelectTreeNode(strSelectB, treeTemp);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportMessage(ex.Message, ex.TargetSite.Name, MsgSev.Error);
            }
        }

        /// <summary>
        /// Keeps up to and including the last backslash, or the last slash when there is none:
        /// "C:\d\a.xml" gives "C:\d\", "docs/a.xml" gives "docs/", and "a.xml" or null give empty.
        /// </summary>
        private string GetFilePath(string strFullPath)
        {
            if (strFullPath == null)
                return string.Empty;

            int nIndex = strFullPath.LastIndexOf('\\');
            if (nIndex == -1)
                nIndex = strFullPath.LastIndexOf('/');

            if (nIndex != -1)
                return strFullPath.Substring(0, nIndex + 1);
            else
                return string.Empty;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Saves, then reloads so PopulateTree applies the new mode, and empties the list; before
        /// any load only the field changes.
        /// </summary>
        public STXMLViewMode ViewMode
        {
            get { return nViewMode; }
            set
            {
                nViewMode = value;

                //Try to reload the form
                if (strCurrentAddress != null)
                {
                    SaveData();
                    LoadData(strCurrentAddress);
                    listAtt.Items.Clear();
                    listAtt.Hide();
                }
            }
        }
        #endregion
    }
}
