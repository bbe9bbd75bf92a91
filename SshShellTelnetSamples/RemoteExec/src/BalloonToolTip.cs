using System.Windows.Forms;

namespace SshShellTelnetSamples
{
    /// <summary>
    /// A tool tip shown as a balloon, with a title and an icon.
    /// </summary>
    public class BalloonToolTip : ToolTip
    {
        /// <summary>The icon beside the title; the values are those of ToolTipIcon.</summary>
        public enum BalloonIcons
        {
            None,
            Info
        }

        public BalloonToolTip()
        {
            IsBalloon = true;
        }

        public string Title
        {
            get { return ToolTipTitle; }
            set { ToolTipTitle = value; }
        }

        public BalloonIcons Icon
        {
            get { return (BalloonIcons)ToolTipIcon; }
            set { ToolTipIcon = (ToolTipIcon)value; }
        }

        /// <summary>Sets the text shown over the control; null shows none.</summary>
        public void SetBalloonText(Control control, string text)
        {
            SetToolTip(control, text);
        }
    }
}
