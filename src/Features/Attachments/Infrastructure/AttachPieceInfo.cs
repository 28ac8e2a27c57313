/*
 * A plain holder of three flags and a GameObject, with no logic.
 */
using UnityEngine;

namespace ChestDecor.Features.Attachments.Infrastructure
{
    internal sealed class AttachPieceInfo
    {
        internal bool Furniture;
        internal bool Light;
        internal bool Listed;
        internal GameObject Object;
    }
}
