/*
 * Hosts one editor control that fills the form and wires the host's side of it: a File menu for
 * save and save-as, a View menu with one item per view mode, and a title bar that follows the
 * DataUpdated event. If a path is given on the command line, it is loaded after all handlers are
 * attached. View items carry the exact enum name as their text, because the click handler parses
 * that text back into the mode.
 */
using System;
using System.Windows.Forms;

namespace STXMLEditor.Example
{
    /// <summary>
    /// Example host: one CtrlSTXMLEditor in a form, with the calls that a host makes
    /// </summary>
    public class FrmMain : System.Windows.Forms.Form
    {
        private STXMLEditor.CtrlSTXMLEditor ctrlEditor;

        public FrmMain(string strURL)
        {
            ctrlEditor = new STXMLEditor.CtrlSTXMLEditor();
            ctrlEditor.Dock = DockStyle.Fill;
            ctrlEditor.DataUpdated += new DataUpdatedEventHandler(ctrlEditor_DataUpdated);
            // The form is sized to the control's own default size before docking takes over, so
            // the window opens at the editor's natural size.
            ClientSize = ctrlEditor.Size;
            Controls.Add(ctrlEditor);

            MainMenu mnuMain = new MainMenu();
            MenuItem mnuFile = mnuMain.MenuItems.Add("&File");
            mnuFile.MenuItems.Add("&Save", new EventHandler(mnuSave_Click));
            mnuFile.MenuItems.Add("Save &As...", new EventHandler(mnuSaveAs_Click));
            MenuItem mnuView = mnuMain.MenuItems.Add("&View");
            // Item text must stay the bare enum name; an added accelerator "&" or renamed item
            // would make Enum.Parse in mnuView_Click throw.
            foreach (string strMode in Enum.GetNames(typeof(CtrlSTXMLEditor.STXMLViewMode)))
                mnuView.MenuItems.Add(strMode, new EventHandler(mnuView_Click));
            Menu = mnuMain;

            Text = "STXMLEditor";
            // Loading comes last so the DataUpdated handler is already attached and the first load
            // sets the title.
            if (strURL != null)
                ctrlEditor.LoadData(strURL);
        }

        private void ctrlEditor_DataUpdated(object sender, DataUpdatedEventArgs e)
        {
            Text = "STXMLEditor - " + e.FileName;
        }

        private void mnuSave_Click(object sender, EventArgs e)
        {
            ctrlEditor.SaveData();
        }

        private void mnuSaveAs_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlgSave = new SaveFileDialog();
            dlgSave.Filter = "ST-XML files (*.xml)|*.xml|All files (*.*)|*.*";
            // On Cancel nothing is saved and the current file name stays as it was.
            if (dlgSave.ShowDialog(this) == DialogResult.OK)
                ctrlEditor.SaveDataAs(dlgSave.FileName);
        }

        private void mnuView_Click(object sender, EventArgs e)
        {
            // The sender's text is the enum name set up in the constructor, for example "Aim"
            // parses to STXMLViewMode.Aim.
            ctrlEditor.ViewMode = (CtrlSTXMLEditor.STXMLViewMode)Enum.Parse(
                typeof(CtrlSTXMLEditor.STXMLViewMode), ((MenuItem)sender).Text);
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is used; with none, the editor starts empty.
            Application.Run(new FrmMain(args.Length > 0 ? args[0] : null));
        }
    }
}
