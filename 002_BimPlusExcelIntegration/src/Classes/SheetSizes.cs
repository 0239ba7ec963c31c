namespace BimPlusExcelIntegration.Classes
{
    /// <summary>
    /// The rectangle that the exported Bimplus data takes on a sheet, Right and Bottom included.
    /// </summary>
    public struct SheetSizes
    {
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Width => Right - Left + 1;
    }
}
