/*
 * Decides, for each container passed in, whether it is a placed, networked storage chest and, if
 * so, gives it a single ChestDecorator. A container qualifies only if it has no decorator yet,
 * passes the vehicle, incinerator and cargo-crate exclusions, sits under a valid ZNetView and
 * belongs to a Piece.
 */
using ChestDecor.Core;
using KydlCore.Common;
using System;

namespace ChestDecor.Features.Decoration.Infrastructure
{
    // Adds the decorator to placed chests as their containers wake up.
    internal static class ContainerAttacher
    {
        internal static void Attach(Container container)
        {
            // Checking for an existing ChestDecorator first stops a repeat call from adding a
            // second one.
            bool candidate =
                container != null
                && container.GetComponent<ChestDecorator>() == null
                && IsChest(container);
            ZNetView view = candidate ? container.GetComponentInParent<ZNetView>() : null;
            // Requiring a Piece limits decoration to built objects, and a container without a
            // valid network view has no ZDO to hold decorations.
            if (view == null || !view.IsValid() || container.GetComponentInParent<Piece>() == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("ContainerAttacher." + nameof(Attach) + ":skipped", RuleLog.StatusSeconds,
                        "ContainerAttacher." + nameof(Attach) + ": returns, not a placed chest (container={0}, candidate={1})",
                        new object[] { container, candidate });
                return;
            }
            container.gameObject.AddComponent<ChestDecorator>();
            if (RuleLog.IsOn())
                ModLog.Every("ContainerAttacher." + nameof(Attach), RuleLog.StatusSeconds,
                    "ContainerAttacher." + nameof(Attach) + ": decorator added to " + container.name);
        }

        // Any container counts as a chest except vehicle containers, incinerators
        // and cargo donation crates, which must never be decorated.
        private static bool IsChest(Container container)
        {
            bool incinerator = container.GetComponentInParent<Incinerator>() != null;
            bool ret = !IsVehicle(container) && !incinerator && !IsCargoCrate(container);
            if (RuleLog.IsOn())
                ModLog.Every("ContainerAttacher." + nameof(IsChest), RuleLog.StatusSeconds,
                    "ContainerAttacher." + nameof(IsChest) + ": returns {0} (incinerator {1}) - container={2}", new object[] { ret, incinerator, container });
            return ret;
        }

        // Wagon/ship containers are structural pieces of the vehicle and stay undecorated.
        private static bool IsVehicle(Container container)
        {
            bool cart = container.m_wagon != null || container.GetComponentInParent<Vagon>() != null;
            bool ret = cart || container.GetComponentInParent<Ship>() != null;
            if (RuleLog.IsOn())
                ModLog.Every("ContainerAttacher." + nameof(IsVehicle), RuleLog.StatusSeconds,
                    "ContainerAttacher." + nameof(IsVehicle) + ": returns {0} (cart {1}) - container={2}", new object[] { ret, cart, container });
            return ret;
        }

        private static bool IsCargoCrate(Container container)
        {
            Piece piece = container.GetComponentInParent<Piece>();
            // The piece's object name is used when there is one, so a child container is judged by
            // its parent. The test is a case-insensitive substring match, so "CargoCrate(Clone)"
            // matches.
            string name = piece != null ? piece.gameObject.name : container.gameObject.name;
            bool ret = name.IndexOf("cargocrate", StringComparison.OrdinalIgnoreCase) >= 0;
            if (RuleLog.IsOn())
                ModLog.Every("ContainerAttacher." + nameof(IsCargoCrate), RuleLog.StatusSeconds,
                    "ContainerAttacher." + nameof(IsCargoCrate) + ": returns {0} for '{1}'", new object[] { ret, name });
            return ret;
        }
    }
}
