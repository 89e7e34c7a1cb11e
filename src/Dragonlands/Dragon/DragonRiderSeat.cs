/*
 * Pins a seated rider to the saddle's attach point in every LateUpdate. Order -800 runs this
 * before LateUpdate code with the default order. The ride controller sets Rider every frame, and
 * the setter enables the component only while a rider exists. Create returns null when the saddle,
 * attach point or network view is missing.
 */
using UnityEngine;

namespace Dragonlands.Dragon
{
    // Reiter-Sitzplatz: haelt den Reiter im LateUpdate auf Position und Rotation des Sitzpunkts.
    [DefaultExecutionOrder(-800)]
    internal class DragonRiderSeat : MonoBehaviour
    {
        private Transform _attach;
        private ZNetView _nview;
        private Player _rider;

        internal Player Rider
        {
            set
            {
                if (value == _rider) return;
                _rider = value;
                enabled = value != null; // kein Takt ohne Reiter
            }
        }

        internal static DragonRiderSeat Create(GameObject dragon, Sadle sadle, ZNetView nview)
        {
            if (sadle == null || sadle.m_attachPoint == null || nview == null)
            {
                return null;
            }

            var seat = dragon.AddComponent<DragonRiderSeat>();
            seat._attach = sadle.m_attachPoint;
            seat._nview = nview;
            seat.enabled = false;
            return seat;
        }

        private void LateUpdate()
        {
            // Skips a resolved rider who is not actually attached to this seat.
            if (_rider == null || !IsSeated(_rider))
            {
                return;
            }

            _rider.transform.SetPositionAndRotation(_attach.position, _attach.rotation);
        }

        private bool IsSeated(Player rider)
        {
            // The local player is checked through its own attach point. A remote player is checked
            // through its ZDO: the transform-sync connection must point at this dragon's ZDO, and
            // the stored attach joint name must equal the attach point's name.
            if (rider == Player.m_localPlayer)
            {
                return rider.GetAttachPoint() == _attach;
            }

            ZDO riderZdo = rider.m_nview != null ? rider.m_nview.GetZDO() : null;
            ZDO dragonZdo = _nview.GetZDO();
            return riderZdo != null
                && dragonZdo != null
                && riderZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == dragonZdo.m_uid
                && riderZdo.GetString(ZDOVars.s_attachJointHash, "") == _attach.name;
        }
    }
}
