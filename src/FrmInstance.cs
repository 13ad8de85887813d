/*
 * Modal picker for an AIM instance: the caller sets Address to a file path or URL before showing
 * it, and on Load the file is parsed and every element with an id attribute directly under an
 * aim-instances element is listed. The document element's namespace is bound to the prefix "x", so
 * the query matches whatever namespace the file declares. OK with a selected row builds Reference
 * and closes with DialogResult.OK. OK with no selection keeps the dialog open. If the file cannot
 * be read, the error is reported through CtrlSTXMLEditor.ReportMessage and the list stays empty.
 * Reference stays null unless a choice was confirmed.
 */
using System;
using System.Xml;
using System.Windows.Forms;

namespace STXMLEditor
{
    /// <summary>
    /// AIM explorer: lists the AIM instances of a file so that a reference can be pointed at one
    /// </summary>
    public class FrmInstance : System.Windows.Forms.Form
    {
        #region private

        private System.Windows.Forms.ListView listInst;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnId;
        private System.Windows.Forms.Panel pnlBottom;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// File path or URL to list; must be set before the form loads.
        /// </summary>
        private string strAddress;
        /// <summary>
        /// Result of a confirmed choice, read by the caller after ShowDialog returns OK.
        /// </summary>
        private string strReference;

        #endregion

        public FrmInstance()
        {
            InitializeComponent();
        }

        #region initalization

        private void InitializeComponent()
        {
            this.listInst = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnId = new System.Windows.Forms.ColumnHeader();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // listInst
            // 
            this.listInst.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                       this.columnName,
                                                                                       this.columnId});
            this.listInst.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listInst.FullRowSelect = true;
            this.listInst.GridLines = true;
            this.listInst.HideSelection = false;
            this.listInst.MultiSelect = false;
            this.listInst.Name = "listInst";
            this.listInst.Size = new System.Drawing.Size(360, 280);
            this.listInst.TabIndex = 0;
            this.listInst.View = System.Windows.Forms.View.Details;
            // 
            // columnName
            // 
            this.columnName.Text = "Instance";
            this.columnName.Width = 240;
            // 
            // columnId
            // 
            this.columnId.Text = "Id";
            this.columnId.Width = 100;
            // 
            // pnlBottom
            // 
            this.pnlBottom.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.btnOK,
                                                                                    this.btnCancel});
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(360, 40);
            this.pnlBottom.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(192, 8);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 24);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(276, 8);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 24);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            // 
            // FrmInstance
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 320);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.listInst,
                                                                          this.pnlBottom});
            this.Name = "FrmInstance";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "AIM Instances";
            this.Load += new System.EventHandler(this.FrmInstance_Load);
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #region Instances

        private void FrmInstance_Load(object sender, System.EventArgs e)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // XmlDocument.Load takes a path or URL and throws on a missing file or malformed
                // XML, which the catch below reports.
                xmlDoc.Load(strAddress);
                XmlNamespaceManager nsmgrSTEP = new XmlNamespaceManager(xmlDoc.NameTable);
                // Binding "x" to the root's namespace lets the XPath below match elements that are
                // in a default namespace.
                nsmgrSTEP.AddNamespace("x", xmlDoc.DocumentElement.NamespaceURI);

                ListViewItem liNew;
                // The leading "//" finds aim-instances at any depth, and [@id] skips children
                // without an id.
                foreach (XmlNode nodInstance in xmlDoc.SelectNodes("//x:aim-instances/*[@id]", nsmgrSTEP))
                {
                    // Underscores become spaces only for display, so product_context is shown as
                    // "product context".
                    liNew = listInst.Items.Add(nodInstance.Name.Replace('_', ' '));
                    liNew.SubItems.Add(nodInstance.Attributes["id"].Value);
                    // The raw element name is kept in Tag because the reference needs it
                    // unchanged.
                    liNew.Tag = nodInstance.Name;
                }
            }
            catch (Exception ex)
            {
                CtrlSTXMLEditor.ReportMessage(ex.Message, CtrlSTXMLEditor.MsgSev.Error);
            }
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            //Nothing chosen - stay open
            if (listInst.SelectedItems.Count == 0)
                return;

            ListViewItem liTemp = listInst.SelectedItems[0];
            // For Address "d/other.xml", Tag "organization" and id "o2", this gives
            // "d/other.xml#organization#o2".
            strReference = strAddress + "#" + liTemp.Tag + "#" + liTemp.SubItems[1].Text;
            // Setting DialogResult on a modal form closes it and returns OK from ShowDialog.
            this.DialogResult = DialogResult.OK;
        }

        #endregion

        #region Properties

        public string Address
        {
            get { return strAddress; }
            set { strAddress = value; }
        }

        public string Reference
        {
            get { return strReference; }
        }

        #endregion
    }
}
