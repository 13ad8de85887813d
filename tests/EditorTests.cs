/*
 * Drives a real editor control through its named child controls and protected event methods. Each
 * test gets a fresh temporary copy of the two example files, and part.xml is already loaded. Modal
 * dialogs block the calling test, so a WinForms timer polls the open forms while a dialog's
 * message loop runs. It hands an instance explorer to the action the test has set, and it records
 * and closes any other modal window as a message. Test parallelism is disabled because
 * Application.OpenForms is process-wide, so concurrent tests would answer each other's dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace STXMLEditor.Tests
{
    /// <summary>
    /// Drives a CtrlSTXMLEditor in a form as a user would, on a copy of example/part.xml and other.xml
    /// </summary>
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// A random subdirectory per test instance, with a trailing "/" so file names can be
        /// appended by plain concatenation.
        /// </summary>
        private readonly string strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
        private readonly Form frmHost = new Form();
        private readonly CtrlSTXMLEditor ctrlEditor = new CtrlSTXMLEditor();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so it still fires while ShowDialog runs
        /// its own message loop inside a test step.
        /// </summary>
        private readonly Timer tmrAnswer = new Timer();
        /// <summary>
        /// Every message box text and every exception raised while answering a dialog lands here,
        /// so Assert.Empty on it proves no error surfaced.
        /// </summary>
        private readonly List<string> alMessages = new List<string>();
        /// <summary>
        /// Receives the file name of each DataUpdated event in order; the constructor's load
        /// already adds the first entry.
        /// </summary>
        private readonly List<string> alUpdates = new List<string>();
        //Answers FrmInstance while it is shown modal
        private Action<FrmInstance> actInstance;

        public EditorTests()
        {
            Directory.CreateDirectory(strDir);
            foreach (string strFile in new[] { "part.xml", "other.xml" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example", strFile), strDir + strFile);
            ctrlEditor.DataUpdated += (s, e) => alUpdates.Add(e.FileName);
            ctrlEditor.Dock = DockStyle.Fill;
            frmHost.Controls.Add(ctrlEditor);
            // The host is shown so child controls report Visible truthfully; the edit box and list
            // visibility assertions depend on it.
            frmHost.Show();
            tmrAnswer.Interval = 50;
            tmrAnswer.Tick += tmrAnswer_Tick;
            // The timer must be running before any step that can open a modal dialog, including
            // the load below.
            tmrAnswer.Start();
            // Every test starts with part.xml loaded; a failed load fails the test in
            // construction.
            Assert.True(ctrlEditor.LoadData(strDir + "part.xml"));
        }

        public void Dispose()
        {
            // The timer is stopped first so no tick runs against a disposed host.
            tmrAnswer.Dispose();
            frmHost.Dispose();
            Directory.Delete(strDir, true);
        }

        private void tmrAnswer_Tick(object sender, EventArgs e)
        {
            // The last open modal form is the one currently blocking the test thread; null means
            // nothing needs answering.
            Form frmModal = Application.OpenForms.Cast<Form>().LastOrDefault(frm => frm.Modal);
            try
            {
                if (frmModal is FrmInstance)
                    actInstance((FrmInstance)frmModal);
                else if (frmModal != null)
                {   //Message box: keep its caption and text, then close it
                    // Reads a non-public field by name; if it is absent, GetField returns null and
                    // the resulting exception is recorded instead of the text.
                    alMessages.Add(frmModal.Text + ": " + frmModal.GetType().GetField("msgbox_text",
                        BindingFlags.NonPublic | BindingFlags.Instance).GetValue(frmModal));
                    frmModal.Close();
                }
            }
            catch (Exception ex)
            {   //A broken dialog must fail the test, not hang it
                alMessages.Add(ex.ToString());
                frmModal.Close();
            }
        }

        #region helpers

        private T Find<T>(Control ctrlParent, string strName) where T : Control
        {
            // Searches all descendants by control name; the [0] index throws if no control has
            // that name, which fails the test directly.
            return (T)ctrlParent.Controls.Find(strName, true)[0];
        }

        private TreeView Tree { get { return Find<TreeView>(ctrlEditor, "treeEnt"); } }
        private ListView List { get { return Find<ListView>(ctrlEditor, "listAtt"); } }
        private string Entity { get { return Find<Label>(ctrlEditor, "lblEntity").Text; } }

        private string[] Rows()
        {
            // Each list row becomes "name=value" from its first two columns, for example "PART
            // NAME=Bracket".
            return List.Items.Cast<ListViewItem>().Select(li => li.Text + "=" + li.SubItems[1].Text).ToArray();
        }

        private TreeNode Node(string strPath)
        {
            // Matches a node's FullPath at any depth, so paths are written as the editor's tree
            // reports them; First throws if no node matches.
            return Tree.Nodes.Cast<TreeNode>().SelectMany(Flatten).First(nod => nod.FullPath == strPath);
        }

        private void Select(string strPath)
        {
            // Setting SelectedNode raises the tree's selection events, so the editor reacts as it
            // would to a user click.
            Tree.SelectedNode = Node(strPath);
        }

        private static IEnumerable<TreeNode> Flatten(TreeNode nod)
        {
            // Pre-order walk: a node comes before its children, which are visited depth-first.
            return new[] { nod }.Concat(nod.Nodes.Cast<TreeNode>().SelectMany(Flatten));
        }

        private void Raise(Control ctrl, string strMethod, EventArgs e)
        {
            // Invokes a protected On* method by name so the control raises its public event
            // exactly as user input would.
            ctrl.GetType().GetMethod(strMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ctrl, new object[] { e });
        }

        private void Click(string strItem, MouseButtons nButton)
        {
            ListViewItem liItem = List.Items.Cast<ListViewItem>().First(li => li.Text == strItem);
            // The row is selected before the mouse events so the editor's handlers see it as the
            // current item.
            liItem.Selected = true;
            // Tests use the left button to follow a reference or start an edit, and the right
            // button to open the instance explorer.
            MouseEventArgs e = new MouseEventArgs(nButton, 1, 10, 10, 0);
            //Mono's order, for either button
            Raise(List, "OnMouseDown", e);
            Raise(List, "OnItemActivate", EventArgs.Empty);
            Raise(List, "OnMouseUp", e);
        }

        private void ChooseInstance(string strId)
        {
            // Must be set before the click that opens the explorer, because that click blocks
            // until the timer runs this action.
            actInstance = frm =>
            {
                ListView listInst = Find<ListView>(frm, "listInst");
                // Picks the row whose Id column equals strId; First throws if the file has no such
                // instance.
                listInst.Items.Cast<ListViewItem>().First(li => li.SubItems[1].Text == strId).Selected = true;
                // PerformClick on OK builds the reference and closes the dialog, which lets the
                // blocked click return.
                Find<Button>(frm, "btnOK").PerformClick();
            };
        }

        private string Saved()
        {
            ctrlEditor.SaveData();
            // Removes the space before "/>" and carriage returns so that substring assertions do
            // not depend on the writer's empty-element style or line endings.
            return File.ReadAllText(strDir + "part.xml").Replace(" />", "/>").Replace("\r", "");
        }

        #endregion

        [Fact]
        public void Load_builds_the_arm_tree()
        {
            Assert.Equal(new[] { "PART", "aim-instances" }, Tree.Nodes.Cast<TreeNode>().Select(nod => nod.Text));
            TreeNode[] nodAttributes = Tree.Nodes[0].Nodes.Cast<TreeNode>().ToArray();
            Assert.Equal(new[] { "PART NAME", "PART DESCRIPTION", "PART NUMBER", "PART OWNER" }, nodAttributes.Select(nod => nod.Text));
            Assert.Equal(System.Drawing.Color.DarkRed, nodAttributes[0].ForeColor);
            Assert.Equal(System.Drawing.Color.Gray, nodAttributes[1].ForeColor);
            // Only the constructor's load has raised DataUpdated at this point.
            Assert.Equal(new[] { strDir + "part.xml" }, alUpdates);
        }

        [Fact]
        public void Load_reports_malformed_xml_and_retries_a_name_relative_to_the_last_file()
        {
            // The PART element is never closed, so parsing fails.
            File.WriteAllText(strDir + "bad.xml", "<iso_10303_28><PART></iso_10303_28>");
            Assert.False(ctrlEditor.LoadData(strDir + "bad.xml"));
            // Exactly one message box, from the failed load.
            Assert.StartsWith("ST-XML", Assert.Single(alMessages));

            Assert.True(ctrlEditor.LoadData(strDir + "part.xml"));
            // A bare file name is resolved against the directory of the last file loaded;
            // other.xml holds only AIM instances.
            Assert.True(ctrlEditor.LoadData("other.xml"));
            Assert.Equal("aim-instances", Assert.Single(Tree.Nodes.Cast<TreeNode>()).Text);
            Assert.False(ctrlEditor.LoadData("missing.xml"));
            // The second message comes from the missing file, after the malformed one.
            Assert.StartsWith("ST-XML : Could not find file", alMessages[1]);
        }

        [Fact]
        public void ViewMode_rebuilds_the_tree_for_each_mode()
        {
            Select("PART");
            ctrlEditor.ViewMode = CtrlSTXMLEditor.STXMLViewMode.Mapping;
            // In Mapping mode an ARM attribute node gets the AIM entity and attribute it maps to
            // as children.
            Assert.Equal(new[] { "product", "id" }, Node("PART/x:PART NUMBER").Nodes.Cast<TreeNode>().Select(nod => nod.Text));
            Assert.Equal(3, Node("aim-instances").Nodes.Count);

            ctrlEditor.ViewMode = CtrlSTXMLEditor.STXMLViewMode.Aim;
            TreeNode[] nodInstances = Node("aim-instances").Nodes.Cast<TreeNode>().ToArray();
            Assert.Equal(new[] { "product", "product context", "organization" }, nodInstances.Select(nod => nod.Text));
            // In Aim mode instance nodes have no children, and their display names have spaces in
            // place of underscores.
            Assert.All(nodInstances, nod => Assert.Empty(nod.Nodes));
            Assert.Empty(alMessages);
        }

        [Fact]
        public void Browse_arm_attributes_mapped_attributes_and_references()
        {
            Select("PART/x:PART NAME");
            Assert.Equal(new[] { "PART NAME=Bracket" }, Rows());
            Select("PART/x:PART NUMBER");
            Assert.Equal(new[] { "id=B-100" }, Rows());
            Select("PART/x:PART OWNER");
            Assert.Equal(new[] { "organization=i3" }, Rows());
            // A reference row carries image index 0, which distinguishes it from a plain value
            // row.
            Assert.Equal(0, List.Items[0].ImageIndex);
            Assert.Empty(alMessages);

            Select("PART/x:PART DESCRIPTION");
            Assert.Equal(new[] { "ST-XML : ARM attribute is empty" }, alMessages);
            // Selecting an ARM attribute with no content reports a message and hides the attribute
            // list.
            Assert.False(List.Visible);
        }

        [Fact]
        public void Browse_in_mapping_and_aim_mode_shows_the_aim_instance()
        {
            ctrlEditor.ViewMode = CtrlSTXMLEditor.STXMLViewMode.Mapping;
            Select("PART/x:PART NUMBER/x:product");
            Assert.Equal("product i1", Entity);
            // The entity label shows the element name with its id, and the rows list every
            // attribute of that AIM instance.
            Assert.Equal(new[] { "id=B-100", "name=Bracket", "frame of reference=i2" }, Rows());

            ctrlEditor.ViewMode = CtrlSTXMLEditor.STXMLViewMode.Aim;
            Select("aim-instances/x:organization");
            Assert.Equal("organization i3", Entity);
            Assert.Empty(alMessages);
        }

        [Fact]
        public void Follow_a_reference_then_a_link_to_another_file_and_go_back()
        {
            Button btnBack = Find<Button>(ctrlEditor, "btnBack");
            Select("PART/x:PART OWNER");
            Click("organization", MouseButtons.Left);
            Assert.Equal("organization i3", Entity);
            // A value of the form "file#id" is a link to an instance in another file.
            Assert.Equal(new[] { "name=ACME", "main product=i1", "supplier=other.xml#o1" }, Rows());

            Click("supplier", MouseButtons.Left);
            Assert.Equal("organization o1", Entity);
            // Following the link loads other.xml, which raises DataUpdated with its full path.
            Assert.Equal(strDir + "other.xml", alUpdates.Last());

            btnBack.PerformClick();
            // Back crosses files again: part.xml is reloaded and the earlier attribute list
            // returns.
            Assert.Equal(strDir + "part.xml", alUpdates.Last());
            Assert.Equal(new[] { "organization=i3" }, Rows());
            // Back stays enabled because history still holds the earlier step.
            Assert.True(btnBack.Enabled);
            Click("organization", MouseButtons.Left);
            Click("main product", MouseButtons.Left);
            Assert.Equal("product i1", Entity);
            btnBack.PerformClick();
            // Back after the second hop shows the same PART OWNER rows as before.
            Assert.Equal(new[] { "organization=i3" }, Rows());
            Assert.Empty(alMessages);
        }

        [Fact]
        public void Back_in_mapping_mode_shows_the_instance_before_the_link()
        {
            ctrlEditor.ViewMode = CtrlSTXMLEditor.STXMLViewMode.Mapping;
            Select("PART/x:PART NUMBER/x:product");
            Click("frame of reference", MouseButtons.Left);
            Assert.Equal("product_context i2", Entity);
            Find<Button>(ctrlEditor, "btnBack").PerformClick();
            Assert.Equal("product i1", Entity);
            // After returning to the first instance, history is empty and Back is disabled.
            Assert.False(Find<Button>(ctrlEditor, "btnBack").Enabled);
        }

        [Fact]
        public void Edit_in_place_writes_on_enter_and_cancels_on_escape()
        {
            RichTextBox txtEdit = Find<RichTextBox>(ctrlEditor, "txtEdit");
            Select("PART/x:PART NAME");
            Click("PART NAME", MouseButtons.Left);
            Assert.True(txtEdit.Visible);
            Assert.Equal("Bracket", txtEdit.Text);
            txtEdit.Text = "Hinge";
            // Enter ('\r') commits the edited text to the row and hides the edit box.
            Raise(txtEdit, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.False(txtEdit.Visible);
            Assert.Equal(new[] { "PART NAME=Hinge" }, Rows());

            Select("PART/x:PART NUMBER");
            Click("id", MouseButtons.Left);
            txtEdit.Text = "B-200";
            // Character 27 is Escape, which hides the edit box and keeps the old value, as the
            // saved file confirms.
            Raise(txtEdit, "OnKeyPress", new KeyPressEventArgs((char)27));
            Assert.False(txtEdit.Visible);
            string strSaved = Saved();
            Assert.Contains("<PART_NAME>Hinge</PART_NAME>", strSaved);
            Assert.Contains("<id>B-100</id>", strSaved);
        }

        [Fact]
        public void Change_a_reference_to_another_file_and_in_the_same_file()
        {
            Select("PART/x:PART OWNER");
            Click("organization", MouseButtons.Left);
            ChooseInstance("o2");
            // Right-clicking a reference opens the explorer on the file it points to; choosing o2
            // there rewrites it as an href link.
            Click("supplier", MouseButtons.Right);
            // A reference into another file is written as an href of the form "file#id", with the
            // element named after the chosen instance.
            Assert.Contains("<supplier>\n        <organization href=\"other.xml#o2\"/>", Saved());

            ChooseInstance("i2");
            Click("organization", MouseButtons.Right);
            Assert.Equal("i2", List.Items[0].SubItems[1].Text);
            // A reference in the same file is written as a ref attribute, and the element is
            // renamed to match the chosen instance's type.
            Assert.Contains("<PART_OWNER>\n      <product_context ref=\"i2\"/>", Saved());
            Assert.Empty(alMessages);
        }

        [Fact]
        public void Instance_explorer_keeps_the_reference_on_cancel_and_on_ok_without_choice()
        {
            string strBefore = File.ReadAllText(strDir + "part.xml");
            bool bOpenAfterOK = false;
            actInstance = frm =>
            {
                Find<Button>(frm, "btnOK").PerformClick();
                // Records whether OK with nothing selected left the dialog open and without an OK
                // result.
                bOpenAfterOK = frm.Visible && frm.DialogResult != DialogResult.OK;
                Find<Button>(frm, "btnCancel").PerformClick();
            };
            Select("PART/x:PART OWNER");
            Click("organization", MouseButtons.Right);
            Assert.True(bOpenAfterOK);
            Assert.Equal(new[] { "organization=i3" }, Rows());
            // Cancel leaves both the displayed row and the file on disk unchanged.
            Assert.Equal(strBefore, File.ReadAllText(strDir + "part.xml"));
        }

        [Fact]
        public void Instance_explorer_reports_a_file_it_cannot_read()
        {
            // Removing other.xml makes the explorer's load fail for the supplier link.
            File.Delete(strDir + "other.xml");
            int nInstances = -1;
            actInstance = frm =>
            {
                nInstances = Find<ListView>(frm, "listInst").Items.Count;
                Find<Button>(frm, "btnCancel").PerformClick();
            };
            ctrlEditor.ViewMode = CtrlSTXMLEditor.STXMLViewMode.Aim;
            Select("aim-instances/x:organization");
            Click("supplier", MouseButtons.Right);
            // The explorer still opens, with an empty list.
            Assert.Equal(0, nInstances);
            // The only message is the explorer's load error.
            Assert.StartsWith("ST-XML : Could not find file", Assert.Single(alMessages));
        }

        [Fact]
        public void Save_and_save_as_write_the_file_and_raise_DataUpdated()
        {
            File.Delete(strDir + "part.xml");
            // Save As writes the new file even though the original was deleted.
            ctrlEditor.SaveDataAs(strDir + "copy.xml");
            Assert.Contains("<PART_NAME>Bracket</PART_NAME>", File.ReadAllText(strDir + "copy.xml"));
            File.Delete(strDir + "copy.xml");
            // After Save As, plain Save targets copy.xml and never recreates part.xml.
            ctrlEditor.SaveData();
            Assert.True(File.Exists(strDir + "copy.xml"));
            Assert.False(File.Exists(strDir + "part.xml"));
            // The exact DataUpdated sequence across the load, Save As and Save is fixed by this
            // assertion.
            Assert.Equal(new[] { strDir + "part.xml", strDir + "part.xml", strDir + "copy.xml", strDir + "copy.xml" }, alUpdates);
        }
    }
}
