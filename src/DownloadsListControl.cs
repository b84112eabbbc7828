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
        /// A row's height and margins, as DownloadItemControl lays them out.
        /// </summary>
        public Int32 ItemHeight
        {
            get { return 68; }
        }

        public Int32 ItemMarginTop
        {
            get { return 8; }
        }

        public Int32 ItemMarginBottom
        {
            get { return 0; }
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
