/*
 * Holds the outcome of one lock attempt together with the holder name reported for it; both are
 * set in the constructor and are read-only afterwards.
 */
using ChestDecor.Core;
using KydlCore.Common;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    /// <summary>What a single attempt to take a chest's edit lock resolved to.</summary>
    public sealed class LockAttempt
    {
        public LockAttempt(ChestDecorator.LockResult result, string holder)
        {
            if (RuleLog.IsOn())
                ModLog.Every(nameof(LockAttempt) + "." + nameof(LockAttempt), RuleLog.StatusSeconds,
                    nameof(LockAttempt) + "." + nameof(LockAttempt) + "(result={0}, holder={1})", new object[] { result, holder });
            Result = result;
            Holder = holder;
        }
        public ChestDecorator.LockResult Result { get; }
        /// <summary>
        /// Stored as given, without a check, so it may be null.
        /// </summary>
        public string Holder { get; }
    }
}
