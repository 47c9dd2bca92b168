namespace Signwright
{
    // Text with one set of attributes.
    public sealed class Run
    {
        public string Text = "";
        public string Color;                 // 6 hex digits, no '#'. Null is the vanilla black.
        /// <summary>
        /// Ranges 0 to 255, where 255 is opaque. It is clamped when written.
        /// </summary>
        public int Alpha = 255;
        /// <summary>
        /// Null here and on the other nullable fields means no tag.
        /// </summary>
        public int? Size;
        public bool Italic;
        public bool Underline;
        public bool Strike;
        public bool Mark;
        public bool SmallCaps;
        public string Baseline;              // "sub" or "sup"
        public int? VOffset;
        public int? CSpace;
        public int? Rotate;
    }
}
