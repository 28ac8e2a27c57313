namespace ChestDecor
{
    /// <summary>How a part colour is applied.</summary>
    public enum ColorMode
    {
        /// <summary>
        /// Tint is 0, so a default ColorMode value means Tint.
        /// </summary>
        Tint = 0,
        Full = 1,
    }
}
