/*
 * The control reaches each page class through a static field set before the pages are built.
 * UpdateData(true) then loads every page, and the list's index picks which page the container
 * shows. Cancel has no handler here, so no page is written back when it is clicked.
 */
using System;
using System.Windows.Forms;
using ComponentPro.Net.Terminal;
using SshShellTelnetSamples.Pages;

namespace SshShellTelnetSamples
{
    /// <summary>
    /// The Settings dialog: the pages edit the terminal control given, one page at a time, chosen
    /// from the list. OK copies every page to the control; Reset puts the pages' defaults in them.
    /// </summary>
    public class Config : System.Windows.Forms.Form
    {
        private readonly BasePage[] _pages;
        private ListBox lstPages;
        private ControlsPageContainer pageContainer;
        private Button btnOK;
        private Button btnCancel;
        private Button btnReset;

        public Config(SshTerminalControl terminal)
        {
            // The pages read the control in their constructors.
            TerminalPage._ctrl = terminal;
            AppearancePage._ctrl = terminal;
            InitializeComponent();
            // Same order as the list's items, Terminal then Appearance, because the selected index
            // is used directly as the array index.
            _pages = new BasePage[] { new TerminalPage(), new AppearancePage() };
            foreach (BasePage page in _pages)
                page.UpdateData(true);
            // Must come after the array is built: setting the index raises SelectedIndexChanged,
            // which reads _pages.
            lstPages.SelectedIndex = 0;
        }

        private void lstPages_SelectedIndexChanged(object sender, EventArgs e)
        {
            pageContainer.ControlsPage = _pages[lstPages.SelectedIndex];
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            foreach (BasePage page in _pages)
                page.UpdateData(false);
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            foreach (BasePage page in _pages)
                page.Reset();
        }

        private void InitializeComponent()
        {
            this.lstPages = new System.Windows.Forms.ListBox();
            this.pageContainer = new SshShellTelnetSamples.Pages.ControlsPageContainer();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnReset = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.lstPages.Items.AddRange(new object[] { "Terminal", "Appearance" });
            this.lstPages.Location = new System.Drawing.Point(8, 8);
            this.lstPages.Size = new System.Drawing.Size(110, 290);
            this.lstPages.SelectedIndexChanged += new System.EventHandler(this.lstPages_SelectedIndexChanged);
            this.pageContainer.Location = new System.Drawing.Point(126, 8);
            this.pageContainer.Size = new System.Drawing.Size(460, 290);
            this.btnReset.Location = new System.Drawing.Point(8, 308);
            this.btnReset.Size = new System.Drawing.Size(75, 23);
            this.btnReset.Text = "Reset";
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(430, 308);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(511, 308);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(594, 339);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.lstPages, this.pageContainer, this.btnReset, this.btnOK, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Settings";
            this.ResumeLayout(false);
        }
    }
}
