/*
 * Tests the chest editor's colour page and two helpers it builds on. The UI tests pick the trim
 * part and type a hex value. They then compare the material look from DecorationTests.Look and the
 * string saved on the chest's ZDO around Save, Revert and Reset. The last two tests call
 * TwoMeansSplit and MeshIslands directly with hand-made points and triangles.
 */
using System.IO;
using System.Linq;
using ChestDecor.Configuration;
using ChestDecor.Example;
using ChestDecor.Features.Colours.Domain;
using ChestDecor.Features.Decoration.Infrastructure;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ChestDecor.Tests
{
    public class ColoursTests : ChestTest
    {
        /// <summary>
        /// Clicks the nth button with this text, with no enabled or shown check; nth picks among
        /// buttons that share a label, such as Reset.
        /// </summary>
        static void Click(string text, int nth = 0)
        {
            Assert.True(KyUi.Root.Descendants().OfType<Button>().Where(b => b.text == text).ElementAt(nth).Click());
            EngineLoop.Frame();
        }

        static void Hex(string value) { KyUi.Root.Descendants().OfType<TextField>().First(f => f.name == "hex").value = value; EngineLoop.Frame(); }

        string Look() => DecorationTests.Look(_world.Chest);

        string Saved() => _world.Chest.GetComponent<ZNetView>().GetZDO().GetString(ChestDecorator.ZdoKey);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APickedColourShowsLiveOnlyWithLivePreviewAndOtherwiseOnPreview(bool live)
        {
            ModSettings.LivePreview.Value = live;
            Press(KeyCode.K);
            var natural = Look();
            Click("Body mat (trim)");
            Hex("00FF00");
            // With live preview the look changes as soon as the hex is typed; without it the look
            // changes only on Preview, and in neither case is anything saved.
            Assert.Equal(live, Look() != natural);
            Click("Preview");
            Assert.NotEqual(natural, Look());
            Assert.Equal("", Saved());
        }

        [Fact]
        public void SavedColoursStayOnTheChestRevertDropsUnsavedOnesAndResetClearsThem()
        {
            ModSettings.LivePreview.Value = true;
            Press(KeyCode.K);
            var natural = Look();
            Click("Body mat (trim)");
            Hex("00FF00");
            // The invalid text is not taken, since 00FF00 is what Save writes.
            Hex("nothex");
            Click("Save");
            Assert.Contains("00FF00", Saved());
            var saved = Look();
            // The second material entry is unchanged, so only the picked part was recoloured.
            Assert.Equal(natural.Split(',')[1], saved.Split(',')[1]);

            Hex("0000FF");
            Assert.NotEqual(saved, Look());
            Click("Revert");
            Assert.Equal(saved, Look());

            var copy = OtherClientsChest();
            Assert.Equal(saved, DecorationTests.Look(copy));

            // Index 1 picks the second Reset button; after Save the look is natural again and the
            // colour is gone from the saved string.
            Click("Reset", 1);
            Click("Save");
            Assert.Equal(natural, Look());
            Assert.DoesNotContain("00FF00", Saved());
        }

        [Theory]
        [InlineData("Tint", "FFFFFF005A00")]
        [InlineData("Full colour", "FFFFFF00FF00")]
        public void TintMultipliesThePartsTextureAndFullColourRepaintsIt(string mode, string trim)
        {
            Press(KeyCode.K);
            Click("Body mat (trim)");
            Click(mode);
            Hex("00FF00");
            Click("Save");
            // Each look entry is the material colour, then the texture's last pixel. The material
            // stays white in both modes. Tint leaves the pixel at 005A00, while full colour writes
            // 00FF00.
            Assert.Equal(trim, Look().Split(',')[0]);
        }

        [Fact]
        public void TwoColourGroupsSplitClearlyAndOneColourDoesNot()
        {
            float[] x = { 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.8f, 0.8f, 0.8f, 0.8f, 0.5f };
            float[] y = { 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.5f, 0.5f, 0.5f, 0.5f, 0.3f };
            // Six solid points sit at (0.2, 0.1), four at (0.8, 0.5) and an unsolid one between
            // them. The groups come out as 6 and 4, with A at x 0.2, and Membership gives 0 for A
            // and 1 for B.
            var solid = Enumerable.Repeat(true, 10).Append(false).ToArray();
            var split = TwoMeansSplit.Cluster(x, y, solid);
            Assert.True(TwoMeansSplit.IsClear(split));
            Assert.Equal((6, 4, 0.2f), (split.CountA, split.CountB, split.Ax));
            var trim = TwoMeansSplit.Membership(x, y, split);
            Assert.Equal((0f, 1f), (trim[0], trim[6]));

            var flat = Enumerable.Repeat(0.4f, 10).ToArray();
            // Ten equal points give no clear split.
            Assert.False(TwoMeansSplit.IsClear(TwoMeansSplit.Cluster(flat, flat, solid.Take(10).ToArray())));
        }

        [Fact]
        public void OnlyASmallDetachedPartIsAnIslandEvenWhenTheBigPartIsMadeOfSmallTriangles()
        {
            var corners = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i < 20; i++)
            {
                // Twenty side-by-side 0.5 squares of two triangles each make one strip of 40
                // triangles; the tiny triangle far above is the detached part.
                Vector3 a = new Vector3(i * 0.5f, 0f, 0f), b = a + new Vector3(0.5f, 0f, 0f), c = a + new Vector3(0f, 0.5f, 0f), d = b + new Vector3(0f, 0.5f, 0f);
                corners.AddRange(new[] { a, b, d, a, d, c });
            }
            corners.AddRange(new[] { new Vector3(0f, 3f, 0f), new Vector3(0.05f, 3f, 0f), new Vector3(0f, 3.05f, 0f) });
            // Every corner has its own index, so the strip's triangles are joined only through
            // equal positions, and only the last triangle is flagged.
            var flags = MeshIslands.SmallIslandTriangles(corners.Select(v => v.x).ToArray(), corners.Select(v => v.y).ToArray(),
                corners.Select(v => v.z).ToArray(), Enumerable.Range(0, corners.Count).ToArray(), 0.1f);
            Assert.Equal(Enumerable.Repeat(false, 40).Append(true), flags);
        }
    }
}
