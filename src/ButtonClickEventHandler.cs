namespace TalviLor
{
    /// <summary>
    /// A button of a download row was clicked.
    /// </summary>
    public delegate void ButtonClickEventHandler(DownloadItemControl sender);
}
