namespace ChestDecor
{
    /// <summary>One material paid for an attachment (prefab name and amount).</summary>
    public readonly struct PaidMaterial
    {
        /// <summary>
        /// Readonly fields keep a paid record fixed once created, so later recipe or config changes
        /// never alter it.
        /// </summary>
        public readonly string Prefab;
        public readonly int Amount;

        public PaidMaterial(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }
    }
}
