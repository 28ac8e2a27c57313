/*
 * Pairs a material prefab name with an amount and compares two pairs by value. Equals, GetHashCode
 * and both operators all go through the same (Prefab, Amount) tuple, so equal values always hash
 * alike. Every member passes its result to RuleLog.Every, which writes only while logging is on
 * and at most once per key every StatusSeconds.
 */
using System;
using ChestDecor.Core;

namespace ChestDecor.Features.Attachments.Domain;

public readonly struct PaidMaterial : IEquatable<PaidMaterial>
{
    public readonly string Prefab;
    public readonly int Amount;

    public PaidMaterial(string prefab, int amount)
    {
        if (RuleLog.IsOn()) RuleLog.Every("PaidMaterial.PaidMaterial", RuleLog.StatusSeconds, $"PaidMaterial.PaidMaterial(prefab={prefab}, amount={amount})");
        Prefab = prefab;
        Amount = amount;
    }

    public bool Equals(PaidMaterial other)
    {
        // Prefab is compared with default string equality, which is case-sensitive, and two null
        // prefabs count as equal. For example, ("Wood", 5) equals ("Wood", 5) but not ("wood", 5).
        bool returnValue = (Prefab, Amount).Equals((other.Prefab, other.Amount));
        RuleLog.Every("PaidMaterial.Equals", RuleLog.StatusSeconds, $"PaidMaterial.Equals: returns {returnValue}");
        return returnValue;
    }

    public override bool Equals(object obj)
    {
        // Boxed values of other types, and null, are never equal.
        bool returnValue = obj is PaidMaterial paidMaterial && Equals(paidMaterial);
        RuleLog.Every("PaidMaterial.Equals(object)", RuleLog.StatusSeconds, $"PaidMaterial.Equals(object): returns {returnValue}");
        return returnValue;
    }

    public override int GetHashCode()
    {
        int returnValue = (Prefab, Amount).GetHashCode();
        RuleLog.Every("PaidMaterial.GetHashCode", RuleLog.StatusSeconds, $"PaidMaterial.GetHashCode: returns {returnValue}");
        return returnValue;
    }

    public static bool operator ==(PaidMaterial left, PaidMaterial right)
    {
        bool returnValue = left.Equals(right);
        RuleLog.Every("PaidMaterial.operator==", RuleLog.StatusSeconds, $"PaidMaterial.operator==: returns {returnValue}");
        return returnValue;
    }

    public static bool operator !=(PaidMaterial left, PaidMaterial right)
    {
        bool returnValue = !left.Equals(right);
        RuleLog.Every("PaidMaterial.operator!=", RuleLog.StatusSeconds, $"PaidMaterial.operator!=: returns {returnValue}");
        return returnValue;
    }
}
