/*
 * Keeps a list of status effects to add to ObjectDB. A newly added effect is applied at once when
 * an ObjectDB instance exists, and ApplyTo adds the whole list to a given database.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeldaTra.Content;

internal static class ObjectDbContent
{
    private static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

    public static void AddStatusEffect(StatusEffect effect)
    {
        if (effect == null) return;

        GameData.EnsurePatched();
        if (!StatusEffects.Contains(effect)) StatusEffects.Add(effect);

        if (ObjectDB.instance != null) ApplyTo(ObjectDB.instance);
    }

    internal static void ApplyTo(ObjectDB db)
    {
        // Destroyed effects compare equal to null in Unity and are dropped before their names are
        // read.
        StatusEffects.RemoveAll(se => se == null);

        NamedList.AddMissing(db.m_StatusEffects, StatusEffects, se => se.name,
            se =>
            {
                if (!db.m_StatusEffects.Contains(se))
                    Debug.LogWarning($"[SeldaTra] Statuseffekt '{se.name}' nicht eingetragen: der Name ist in ObjectDB schon vergeben.");
            });
    }
}
