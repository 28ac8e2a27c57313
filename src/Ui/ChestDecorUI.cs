using UnityEngine;

namespace ChestDecor.Ui
{
    /// <summary>The editor's colour face, called by the page's declared controls.</summary>
    internal interface IColorsActions
    {
        void SelectPart(int index);
        void ResetPart(int index);
        /// <summary>
        /// Picking a colour and changing the mode stay separate from Save, which commits, and
        /// Revert, which discards.
        /// </summary>
        void ColorPicked(Color c);
        void ModeClicked(bool full);
        void ModeToAll();
        void Preview();
        void Save();
        void Revert();
    }

    /// <summary>The Attach tab's face: catalogue filter/search/pages and attach.</summary>
    internal interface IAttachActions
    {
        void Filter(string id);
        void Search(string text);
        /// <summary>
        /// Delta is relative paging, for example -1 or +1, not an absolute page number.
        /// </summary>
        void Page(int delta);
        void Attach(int row);
    }

    /// <summary>The Position tab's face: rows, sliders, save/revert.</summary>
    internal interface IPositionActions
    {
        void Select(int index);
        void Remove(int index);
        /// <summary>
        /// Axis selects which slider on the Position tab changed; value is its new setting.
        /// </summary>
        void Slider(int axis, float value);
        void Save();
        void Revert();
        void ResetItem();
    }
}
