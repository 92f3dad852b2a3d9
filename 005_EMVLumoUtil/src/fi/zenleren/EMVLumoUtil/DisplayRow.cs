namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// One row of a DoDisplay. Alignment is 0x80 left, 0x40 center or 0x20 right.
    /// </summary>
    public class DisplayRow
    {
        public byte RowNumber = 0;
        public bool Inverse = false;
        public byte Alignment = 0x80;
        public string Text = "";
    }
}
