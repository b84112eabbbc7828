using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalviLor
{
    /// <summary>
    /// A text box that shows a grey hint while it is empty. The hint is only drawn over the box and
    /// never becomes its Text.
    /// </summary>
    public class PlaceholderTextBox : TextBox
    {
        private const Int32 WM_PAINT = 0x000F;

        private String _placeholderText = "";

        public String PlaceholderText
        {
            get { return _placeholderText; }
            set
            {
                _placeholderText = value ?? "";
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if ((m.Msg == WM_PAINT) && (TextLength == 0) && (_placeholderText.Length > 0))
            {
                using (Graphics g = CreateGraphics())
                {
                    TextRenderer.DrawText(g, _placeholderText, Font, ClientRectangle, SystemColors.GrayText, BackColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }
    }
}
