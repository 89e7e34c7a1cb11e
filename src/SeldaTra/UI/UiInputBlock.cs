using System;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using SeldaTra.Patching;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeldaTra.UI
{
    /// <summary>
    /// Sperrt Valheims eigene Eingabe (Bewegung, Kamera, Inventar, Chat) waehrend eines offenen Mod-Menues.
    /// </summary>
    internal static class UiInputBlock
    {
        /// <summary>
        /// Every copy of this class in the process shares these keys. Changing a key, or the stored
        /// type (HashSet&lt;object&gt;, int[], bool), splits the state: the cast yields null, so a
        /// fresh value replaces the shared one for that copy.
        /// </summary>
        private const string OwnersKey = "SeldaTra.UiInputBlock.Owners/1";
        private const string PatchedKey = "SeldaTra.UiInputBlock.Patched/1";
        private const string ReleasedFrameKey = "SeldaTra.UiInputBlock.ReleasedFrame/1";

        /// <summary>
        /// Die Besitzerliste liegt domaenenweit: mehrere Mods teilen sich die Sperre, und ein neu geladener Mod
        /// bekommt dieselbe Liste statt einer frischen.
        /// </summary>
        private static UiInputBlockOwners _owners;
        private static bool _listening;

        public static bool IsBlocked => Owners.IsBlocked;

        /// <summary>Idempotent: denselben Besitzer mehrfach zu melden ist unschädlich.</summary>
        public static void Push(object owner)
        {
            // Outside the game scene, or without graphics, Push and Pop do nothing.
            if (!Applies) return;
            // The patches are in place before the first owner counts.
            Prepare();
            Owners.Add(owner);
        }

        /// <summary>Idempotent: einen Besitzer freizugeben, der nie gemeldet hat, ist unschädlich.</summary>
        public static void Pop(object owner)
        {
            if (!Applies) return;
            Owners.Remove(owner);
        }

        /// <summary>Valheims Menü sichtbar oder Mod-Sperre aktiv.</summary>
        public static bool MenuVisibleOrBlocked(bool menuVisible)
        {
            // Patched IL calls this right after Menu.IsVisible(). It takes that bool off the stack
            // and pushes the combined value, so it must stay public static with one bool in and
            // bool out.
            return menuVisible || IsBlocked;
        }

        private static bool Applies => UiScene.InGame && !UiScene.IsHeadless;
        private static UiInputBlockOwners Owners => _owners ?? (_owners = Domain());

        private static UiInputBlockOwners Domain()
        {
            var domain = AppDomain.CurrentDomain;
            var owners = domain.GetData(OwnersKey) as System.Collections.Generic.HashSet<object>;
            if (owners == null)
            {
                owners = new System.Collections.Generic.HashSet<object>();
                domain.SetData(OwnersKey, owners);
            }
            var releasedFrame = domain.GetData(ReleasedFrameKey) as int[];
            if (releasedFrame == null)
            {
                // A one-element array is a mutable slot shared by reference. -1 never equals
                // Time.frameCount.
                releasedFrame = new[] { -1 };
                domain.SetData(ReleasedFrameKey, releasedFrame);
            }
            return new UiInputBlockOwners(owners, releasedFrame, () => Time.frameCount);
        }

        private static void Prepare()
        {
            if (!_listening)
            {
                _listening = true;
                // A scene load drops every owner, so menus destroyed with the old scene cannot
                // keep input blocked.
                SceneManager.sceneLoaded += (_, __) => Owners.Clear();
            }

            // Einmal je Domäne: mehrere Kopien dieser Klasse teilen sich denselben Patch.
            var domain = AppDomain.CurrentDomain;
            // The flag is set only after Apply returns, so a failed Apply is tried again on the
            // next Push.
            if (domain.GetData(PatchedKey) as bool? == true) return;

            ManualPatches.Apply(new Harmony($"SeldaTra.{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}.UiInputBlock"), typeof(UiInputBlock));
            domain.SetData(PatchedKey, true);
        }

        [PatchTarget(typeof(Player), "TakeInput", PatchKind.Postfix)]
        [PatchTarget(typeof(PlayerController), "TakeInput", PatchKind.Postfix)]
        private static void FalseWhileBlocked(ref bool __result)
        {
            // While blocked, the game's TakeInput checks report false.
            if (IsBlocked) __result = false;
        }

        [PatchTarget(typeof(TextInput), "IsVisible", PatchKind.Postfix)]
        private static void TrueWhileBlocked(ref bool __result)
        {
            // While blocked, the chat input reports itself as visible.
            if (IsBlocked) __result = true;
        }

        // Die Sperre zählt in InventoryGui.Update und GameCamera.UpdateCamera wie ein sichtbares Menü.
        [PatchTarget(typeof(InventoryGui), "Update", PatchKind.Transpiler)]
        [PatchTarget(typeof(GameCamera), "UpdateCamera", PatchKind.Transpiler)]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> TreatBlockedAsMenu(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            var menuVisible = AccessTools.Method(typeof(Menu), nameof(Menu.IsVisible));
            var combine = AccessTools.Method(typeof(UiInputBlock), nameof(MenuVisibleOrBlocked));

            var result = instructions.ToList();
            var inserted = 0;
            for (var i = 0; i < result.Count; i++)
            {
                if (!result[i].Calls(menuVisible)) continue;
                // ++i steps past the inserted call so the loop does not inspect it again.
                result.Insert(++i, new CodeInstruction(OpCodes.Call, combine));
                inserted++;
            }
            if (inserted == 0)
                Debug.LogWarning($"[SeldaTra] UiInputBlock: kein Menu.IsVisible() in {original.DeclaringType?.Name}.{original.Name} gefunden — Eingabesperre wirkt dort nicht (Valheim-Update?)");
            return result;
        }
    }

    /// <summary>
    /// Besitzer der Eingabesperre. Eigene Klasse, damit Besitzerliste plus Frame-Markierung nicht in
    /// freien Statics verteilt liegen. <paramref name="currentFrame"/> ist injizierbar, damit ein Test
    /// den Frame setzen kann, ohne auf Unity-Lifecycle angewiesen zu sein.
    /// </summary>
    internal sealed class UiInputBlockOwners
    {
        private readonly System.Collections.Generic.HashSet<object> _owners;
        private readonly int[] _releasedFrame;
        private readonly Func<int> _frame;

        public UiInputBlockOwners(System.Collections.Generic.HashSet<object> owners, int[] releasedFrame = null, Func<int> currentFrame = null)
        {
            _owners = owners;
            _releasedFrame = releasedFrame;
            // Without a frame source every call sees frame 0.
            _frame = currentFrame ?? (() => 0);
        }

        /// <summary>
        /// The block also holds for the rest of the frame in which the last owner left. Game code
        /// later in that frame does not act on the input that closed the menu.
        /// </summary>
        public bool IsBlocked => _owners.Count > 0 || (_releasedFrame != null && _releasedFrame[0] == _frame());

        /// <summary>Besitzer können sich überlappen. Liefert <c>true</c>, wenn dieser Besitzer als Erster sperrt.</summary>
        public bool Add(object owner)
        {
            var wasBlocked = IsBlocked;
            _owners.Add(owner);
            // Also false while a release-frame hold is active, since the block already counted as
            // on.
            return !wasBlocked && IsBlocked;
        }

        /// <summary>Liefert <c>true</c>, wenn dieser Besitzer die Sperre gehalten hat UND sie damit fällt.</summary>
        public bool Remove(object owner)
        {
            // False if this owner held nothing or others still hold the block.
            if (!_owners.Remove(owner) || _owners.Count > 0) return false;
            if (_releasedFrame != null) _releasedFrame[0] = _frame();
            return true;
        }

        /// <summary>Liefert <c>true</c>, wenn die Sperre vorher bestand.</summary>
        public bool Clear()
        {
            var wasBlocked = IsBlocked;
            _owners.Clear();
            // -1 ends any release-frame hold immediately.
            if (_releasedFrame != null) _releasedFrame[0] = -1;
            return wasBlocked;
        }
    }
}
