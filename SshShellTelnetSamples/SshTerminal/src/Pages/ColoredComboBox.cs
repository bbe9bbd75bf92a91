/*
 * Draws each list item itself from the parallel Colors list. Setting Colors fills Items with the
 * names, and OnDrawItem paints a swatch in the matching colour with a black border, then the name
 * beside it. Items and Colors share indexes, so change them together through the Colors setter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SshShellTelnetSamples.Pages
{
    /// <summary>
    /// A combo box that draws each entry of Colors as a colour swatch and its name.
    /// </summary>
    public class ColoredComboBox : ComboBox
    {
        private List<KeyValuePair<String, Color>> _colors = new List<KeyValuePair<String, Color>>();

        /// <summary>The entries, in order; setting it replaces the items.</summary>
        public List<KeyValuePair<String, Color>> Colors
        {
            get { return _colors; }
            set
            {
                _colors = value;
                Items.Clear();
                foreach (KeyValuePair<String, Color> color in value)
                    Items.Add(color.Key);
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index is -1 when there is no item to draw, and then only the background and focus
            // are drawn.
            if (e.Index >= 0)
            {
                // The swatch is inset 2 pixels and is 30 wide; in a 20-pixel row it is 20 - 5 = 15
                // high.
                Rectangle swatch = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, 30, e.Bounds.Height - 5);
                using (SolidBrush brush = new SolidBrush(_colors[e.Index].Value))
                    e.Graphics.FillRectangle(brush, swatch);
                e.Graphics.DrawRectangle(Pens.Black, swatch);
                // The name starts 4 pixels right of the swatch and uses the item's own font and
                // text colour.
                TextRenderer.DrawText(e.Graphics, _colors[e.Index].Key, e.Font, new Point(swatch.Right + 4, e.Bounds.Y + 1), e.ForeColor);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
