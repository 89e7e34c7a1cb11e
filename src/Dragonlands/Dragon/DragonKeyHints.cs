/*
 * Builds a riding key-hint panel by cloning the game's combat hint panel and emptying its keyboard
 * and gamepad lists. It then fills each list with one row per entry of a fixed table and shows the
 * rows that match whether the mount is flying. EnsureBuilt must succeed before SetVisible has any
 * effect. A different KeyHints instance triggers a rebuild, and one failed build stops retries for
 * that instance. Labels and key names are written as $ tokens and resolved by a single Localize
 * call over the whole clone.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Dragonlands.Dragon;

internal static class DragonKeyHints
{
    private struct Row
    {
        internal string Label;
        internal string[] Keyboard;
        internal string[] Gamepad;
        internal Show When;

        internal Row(string label, string[] keyboard, string[] gamepad, Show when)
        {
            Label = label;
            Keyboard = keyboard;
            Gamepad = gamepad;
            When = when;
        }
    }

    /// <summary>
    /// Rows are matched to s_keyboardRows and s_gamepadRows by index; a two-key keyboard row uses
    /// the Dodge template and the others use the Block template.
    /// </summary>
    private static readonly Row[] s_rows =
    [
        new Row("$m2dragon_hint_takeoff", ["Jump"], ["Jump"], Show.Ground),
        new Row("$m2dragon_hint_climb", ["Jump"], ["Jump"], Show.Air),
        new Row("$m2dragon_hint_sprint", ["Run"], ["Run"], Show.Air),
        new Row("$m2dragon_hint_brake", ["Backward"], ["LStickDown"], Show.Air),
        new Row("$m2dragon_hint_hover", ["Backward", "Jump"], ["LStickDown", "Jump"], Show.Air),
        new Row("$m2dragon_hint_land", ["Crouch"], ["Crouch"], Show.Air),
        new Row("$m2dragon_hint_fire", ["Attack"], ["Attack"], Show.Air),
        new Row("$m2dragon_hint_fire_burst", ["Attack"], ["Attack"], Show.Ground),
        new Row("$m2dragon_hint_fire", ["Block", "Attack"], ["Block", "Attack"], Show.Ground),
        new Row("$m2dragon_hint_bite", ["SecondaryAttack"], ["SecondaryAttack"], Show.Ground),
        new Row("$m2dragon_hint_dismount", ["Use"], ["Use"], Show.Always),
    ];

    /// <summary>
    /// Instance the panel was built for; a different instance discards the old state.
    /// </summary>
    private static KeyHints s_builtFor;
    private static GameObject s_root;
    private static GameObject[] s_keyboardRows;
    private static GameObject[] s_gamepadRows;
    /// <summary>
    /// Last bank applied, 1 for flying and 0 for ground; -1 makes the first visible call set the
    /// rows.
    /// </summary>
    private static int s_shownFlying = -1;
    /// <summary>
    /// Remembers a failed build so it is not retried on every call for the same KeyHints.
    /// </summary>
    private static bool s_failed;
    private enum Show
    {
        Always,
        Ground,
        Air
    }

    internal static bool EnsureBuilt(KeyHints keyHints)
    {
        if (keyHints != s_builtFor)
        {
            s_builtFor = keyHints;
            s_root = null;
            s_failed = false;
            s_shownFlying = -1;
        }

        if (s_root != null)
            return true;
        if (s_failed)
            return false;

        s_failed = !Build(keyHints);
        return !s_failed;
    }

    internal static void SetVisible(bool visible, bool flying)
    {
        if (s_root == null)
            return;

        if (s_root.activeSelf != visible)
            s_root.SetActive(visible);

        // Rows change only when the panel is visible and the flying state differs from the last
        // one applied; while hidden, the switch waits for the next visible call.
        int bank = flying ? 1 : 0;
        if (!visible || bank == s_shownFlying)
            return;
        s_shownFlying = bank;

        for (int i = 0; i < s_rows.Length; i++)
        {
            // Ground rows show when not flying and Air rows when flying.
            bool show = s_rows[i].When is Show.Always || (s_rows[i].When is Show.Air) == flying;
            s_keyboardRows[i].SetActive(show);
            s_gamepadRows[i].SetActive(show);
        }

        // Forces the layout to account for rows switched on or off in this same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(s_root.transform as RectTransform);
    }

    private static bool Build(KeyHints keyHints)
    {
        GameObject source = keyHints.m_combatHints;
        Transform keyboard = source != null ? source.transform.Find("Keyboard") : null;
        Transform gamepad = source != null ? source.transform.Find("Gamepad") : null;
        Transform block = keyboard != null ? keyboard.Find("Block") : null;
        Transform dodge = keyboard != null ? keyboard.Find("Dodge") : null;
        Transform gamepadBlock = gamepad != null ? gamepad.Find("Text - Block") : null;
        // All three templates must exist before anything is cloned, so a failure leaves no partial
        // panel.
        if (block == null || dodge == null || gamepadBlock == null)
        {
            Plugin.Log.LogWarning("DragonKeyHints: Valheims Kampf-Hinweise haben einen anderen Aufbau, Reit-Hinweise aus.");
            return false;
        }

        // Eine vollständige Kopie teilt die Anordnung und Übersetzung; die Zeilen werden einzeln angeordnet.
        s_root = Object.Instantiate(source, source.transform.parent, false);
        s_root.name = "M2Dragon_RideHints";
        // Starts hidden until SetVisible turns it on.
        s_root.SetActive(false);

        Transform keys = s_root.transform.Find("Keyboard");
        Transform pad = s_root.transform.Find("Gamepad");
        // Runs backwards with DestroyImmediate so the remaining indices stay valid as children
        // disappear.
        for (int i = keys.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(keys.GetChild(i).gameObject);
        for (int i = pad.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(pad.GetChild(i).gameObject);

        s_keyboardRows = new GameObject[s_rows.Length];
        s_gamepadRows = new GameObject[s_rows.Length];
        for (int i = 0; i < s_rows.Length; i++)
        {
            Row row = s_rows[i];

            Transform template = row.Keyboard.Length > 1 ? dodge : block;
            s_keyboardRows[i] = BuildKeyboardRow(row, template, keys);
            s_gamepadRows[i] = Object.Instantiate(gamepadBlock.gameObject, pad, false);
            s_gamepadRows[i].name = row.Label;
            // The mspace tag gives the key text fixed-width glyphs.
            s_gamepadRows[i].GetComponent<TMP_Text>().text = $"{row.Label} <mspace=0.6em> {Keys(row.Gamepad)}</mspace>";
        }

        // Resolves the label and $KEY_ tokens of every row in one pass.
        Localization.instance.Localize(s_root.transform);
        return true;
    }

    /// <summary>
    /// Fills the cloned template's direct children in order. Each key_bkg child takes the next
    /// keyboard key as a $KEY_ token, and a child named Text gets the label. Keys beyond the
    /// template's key slots are dropped, and unused slots keep the template's text.
    /// </summary>
    private static GameObject BuildKeyboardRow(Row row, Transform template, Transform parent)
    {
        GameObject go = Object.Instantiate(template.gameObject, parent, false);
        go.name = row.Label;

        int key = 0;
        for (int i = 0; i < go.transform.childCount; i++)
        {
            Transform child = go.transform.GetChild(i);
            if (child.name.StartsWith("key_bkg"))
            {
                TMP_Text text = child.GetComponentInChildren<TMP_Text>(true);
                if (text != null && key < row.Keyboard.Length)
                    text.text = $"$KEY_{row.Keyboard[key++]}";
            }
            else if (child.name == "Text")
            {
                TMP_Text text = child.GetComponent<TMP_Text>();
                if (text != null) text.text = row.Label;
            }
        }

        return go;
    }

    /// <summary>
    /// Only the first two keys are joined; any further key is left out.
    /// </summary>
    private static string Keys(string[] keys)
    {
        return keys.Length > 1 ? $"$KEY_{keys[0]} + $KEY_{keys[1]}" : $"$KEY_{keys[0]}";
    }
}
