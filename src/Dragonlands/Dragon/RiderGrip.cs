/*
 * Gives world positions of the rider's left and right hand grips. Each grip pairs a live hand bone
 * of the player's animator with an offset read once from the player prefab. TryGet returns false
 * when either bone is missing, yet writes both grips; each reports IsValid on its own, and
 * Position needs a valid bone.
 */
using UnityEngine;

namespace Dragonlands.Dragon;

internal readonly struct RiderGrip
{
    private static bool s_offsetsRead;
    private static Vector3 s_offsetL, s_offsetR;

    private readonly Transform _bone;
    private readonly Vector3 _offset;

    private RiderGrip(Transform bone, Vector3 offset)
    {
        _bone = bone;
        _offset = offset;
    }

    public bool IsValid => _bone != null;

    public Vector3 Position => _bone.TransformPoint(_offset);

    public static bool TryGet(Player player, out RiderGrip left, out RiderGrip right)
    {
        ReadOffsets();
        Transform handL = Utils.GetBoneTransform(player.m_animator, HumanBodyBones.LeftHand);
        Transform handR = Utils.GetBoneTransform(player.m_animator, HumanBodyBones.RightHand);
        left = new RiderGrip(handL, s_offsetL);
        right = new RiderGrip(handR, s_offsetR);
        return handL != null && handR != null;
    }

    // The grip offsets are the hand attach points of the player prefab, relative to the hand bones.
    private static void ReadOffsets()
    {
        if (s_offsetsRead)
            return;
        GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
        VisEquipment equipment = prefab != null ? prefab.GetComponent<VisEquipment>() : null;
        // Marked read before the check, so a missing component warns once and both offsets stay
        // zero, placing grips at the hand bones' origins.
        s_offsetsRead = true;
        if (equipment == null)
        {
            Plugin.Log.LogWarning("Spieler-Prefab ohne VisEquipment -- Zuegel enden am Handgelenk.");
            return;
        }

        s_offsetL = OffsetFromBone(prefab.transform, HumanBodyBones.LeftHand, equipment.m_leftHand);
        s_offsetR = OffsetFromBone(prefab.transform, HumanBodyBones.RightHand, equipment.m_rightHand);
    }

    private static Vector3 OffsetFromBone(Transform root, HumanBodyBones bone, Transform attach)
    {
        Transform boneTransform = Utils.FindChild(root, bone.ToString(), Utils.IterativeSearchType.DepthFirst);
        // InverseTransformPoint turns the attach point into bone-local space, which Position maps
        // back through the live bone; a missing bone or attach point gives zero.
        return boneTransform != null && attach != null
            ? boneTransform.InverseTransformPoint(attach.position)
            : Vector3.zero;
    }
}
