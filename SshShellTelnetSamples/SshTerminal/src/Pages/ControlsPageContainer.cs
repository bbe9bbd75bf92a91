using System.Windows.Forms;

namespace SshShellTelnetSamples.Pages
{
    /// <summary>
    /// Represents a panel to contains a single page control.
    /// </summary>
    public class ControlsPageContainer : Panel
    {
        /// <summary>
        /// Gets or sets the page to be displayed.
        /// </summary>
        public UserControl ControlsPage
        {
            get { return _ControlsPage; }
            set
            {
                // Reassigning the current page does nothing, so that page is not hidden and
                // reattached.
                if (_ControlsPage == value)
                    return;

                // The old page is hidden and detached so the panel holds at most one page;
                // assigning null just clears it.
                if (_ControlsPage != null)
                {
                    _ControlsPage.Visible = false;
                    _ControlsPage.Parent = null;
                }

                _ControlsPage = value;

                if (_ControlsPage != null)
                {
                    _ControlsPage.Dock = DockStyle.Fill;
                    _ControlsPage.Parent = this;
                    _ControlsPage.Visible = true;
                    _ControlsPage.BringToFront();
                    _ControlsPage.Show();
                }
            }
        }
        UserControl _ControlsPage;
    }
}
