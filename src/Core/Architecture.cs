/*
 * Holds a single fixed tag string shared within the assembly.
 */
namespace ChestDecor.Core;

internal static class Architecture
{
    internal static readonly string Tag = "ChestDecor-KYDL-SPEC-V1";
}
