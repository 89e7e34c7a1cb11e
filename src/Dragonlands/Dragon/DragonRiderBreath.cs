/*
 * Starts and pays for the rider-triggered breath attack. Attack starts it only when the saddle
 * stamina allows, and it remembers the resulting Attack object. PayHit charges stamina per hit
 * only for that remembered attack and aborts the attack when payment fails. Release aborts
 * whatever attack is current, and OnHit shakes the camera for a local rider.
 */
using UnityEngine;

namespace Dragonlands.Dragon
{
    // Atemwaffe des Reiters
    internal sealed class DragonRiderBreath
    {
        /// <summary>
        /// Shake strength; the positive check in OnHit lets a value of 0 switch shaking off.
        /// </summary>
        private const float BreathHitCameraShake = 0.2f;

        private readonly Transform _transform;
        private readonly Character _character;
        private readonly Sadle _sadle;
        /// <summary>
        /// Attack started by the last successful Attack call; it lets PayHit tell the rider's
        /// breath apart from other attacks.
        /// </summary>
        private Attack _riderAttack;

        internal DragonRiderBreath(Transform transform, Character character, Sadle sadle)
        {
            _transform = transform;
            _character = character;
            _sadle = sadle;
        }

        internal void Attack()
        {
            if (_character is not Humanoid humanoid)
            {
                return;
            }

            // No breath while swimming, unless the character is also on the ground.
            if (_character.IsSwimming() && !_character.IsOnGround())
            {
                return;
            }

            // With no weapon in hand, the first weapon found in the inventory is equipped, so
            // StartAttack runs with a current weapon.
            if (humanoid.GetCurrentWeapon() == null)
            {
                foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
                {
                    if (item.IsWeapon())
                    {
                        humanoid.EquipItem(item, false);
                        break;
                    }
                }
            }

            // Stamina entscheidet den Startimpuls
            if (DragonMountStamina.CanAffordBreathHit(_sadle)
                && _character.StartAttack(null, false))
            {
                _riderAttack = humanoid.m_currentAttack;
                _riderAttack.m_speedFactorRotation = 1f;
            }
        }

        internal void Release()
        {
            if (_character is Humanoid humanoid)
            {
                humanoid.m_currentAttack?.Abort();
            }
        }

        // Treffer des Reiteratems kosten Reitstamina; reicht sie nicht, bricht der Angriff ab.
        internal bool PayHit(Attack attack)
        {
            // Attacks other than the rider's breath are not charged and count as paid.
            if (attack != _riderAttack)
            {
                return true;
            }

            if (DragonMountStamina.PayBreathHit(_sadle))
            {
                return true;
            }

            attack.Abort();
            return false;
        }

        internal void OnHit(bool localRider)
        {
            float shake = BreathHitCameraShake;
            if (shake > 0f && localRider && GameCamera.instance != null)
            {
                GameCamera.instance.AddShake(_transform.position, 50f, shake, false);
            }
        }
    }
}
