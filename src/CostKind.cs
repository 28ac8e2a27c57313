namespace ChestDecor
{
    /// <summary>Kind of a cost entry.</summary>
    public enum CostKind
    {
        /// <summary>
        /// Members have implicit values in declaration order; reordering them changes stored or
        /// compared numbers.
        /// </summary>
        Recipe,
        Piece,
        Coins,
        Item,
        Material,
    }
}
