namespace ChestDecor
{
    /// <summary>
    /// One ingredient as actually paid, kept so a refund returns exactly this.
    /// </summary>
    public readonly struct PaidMaterial
    {
        public readonly string Prefab;
        public readonly int Amount;

        public PaidMaterial(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }
    }
}
