using System;
using System.Windows.Forms;

namespace TalviLor
{
    /// <summary>
    /// The scrolling list of download rows, one under another, the newest on top.
    /// </summary>
    public class DownloadsListControl : FlowLayoutPanel
    {
        public DownloadsListControl()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
        }

        /// <summary>
        /// A row's height and margins: as the rows are laid out once there are any (the form's font
        /// may have scaled them), else as DownloadItemControl's designer sets them.
        /// </summary>
        public Int32 ItemHeight
        {
            get { return (Count > 0) ? Controls[0].Height : 68; }
        }

        public Int32 ItemMarginTop
        {
            get { return (Count > 0) ? Controls[0].Margin.Top : 8; }
        }

        public Int32 ItemMarginBottom
        {
            get { return (Count > 0) ? Controls[0].Margin.Bottom : 0; }
        }

        public Int32 Count
        {
            get { return Controls.Count; }
        }

        public void Insert(Int32 index, DownloadItemControl control)
        {
            Controls.Add(control);
            Controls.SetChildIndex(control, index);
        }

        public void Clear()
        {
            Controls.Clear();
        }
    }
}
