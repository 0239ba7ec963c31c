namespace BimPlusExcelIntegration.Classes
{
    /// <summary>
    /// Event handler for download completed.
    /// </summary>
    public delegate void DownloadUpdateCompletedHandler(object sender, DownloadUpdateCompletedArgs e);
}
