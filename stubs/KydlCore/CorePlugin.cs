// Stand-in for the core library (named KydlCore and FensaroCore in ChestDecor): the core's own
// plug-in. It sets up the UI root that windows open on and closes the top window on Escape.
using BepInEx;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Features.Items.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore
{
    [BepInPlugin(Guid, "KydlCore", "1.2.3")]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.kydldev.FensaroCore";

        void Awake()
        {
            KyUi.Root = new Panel().visualTree;
            KyItems.MarkReady();
            Logger.LogInfo("KydlCore 1.2.3 loaded");
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) KyUi.CloseTop();
        }

        void OnDestroy() { KyUi.Root = null; }
    }
}
