/*
 * A status effect behind the miasma, which runs for 10 s and fires a pulse every 2 s. Pulses run
 * only on the local player who owns the network view: each one costs the player 1 health, never
 * going below 1, and deals 12 unblockable blunt damage to hostile, living, untamed non-players
 * within 6 m. The effect ends early once the wearer is not a player, is dead or has taken the
 * trinket off. The pulses counter records how many pulses have fired against the elapsed time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rotheart
{
    public sealed class RotheartAura : StatusEffect
    {
        public const float Duration = 10f;
        private const float Interval = 2f;
        internal const float Radius = 6f;
        /// <summary>
        /// Reused for every pulse to avoid allocating a new list each time.
        /// </summary>
        private List<Character> targets;
        private int pulses;
        public override void Setup(Character character)
        {
            targets = new List<Character>(32);
            pulses = 0;
            base.Setup(character);
        }
        public override void ResetTime()
        {
            base.ResetTime();
            // A refreshed effect restarts its timer, so the counter is reset and pulses fire again
            // from the start.
            pulses = 0;
        }
        public override bool IsDone() => !(m_character is Player player) || player.IsDead() || !Plugin.IsEquipped(player) || base.IsDone();
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (!(m_character is Player player) || player != Player.m_localPlayer || player.IsDead() || !Plugin.IsEquipped(player) || player.IsTeleporting() || player.InCutscene()) return;
            ZNetView view = player.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            // Counts the pulses due from elapsed time, capped at 5. For example, m_time 5.3 gives
            // 2. The small epsilon makes exactly 4.0 count as 2, and a long frame fires any missed
            // pulses in one loop.
            int pulsesDue = Mathf.Min(5, Mathf.FloorToInt((m_time + 0.0001f) / Interval));
            while (pulses < pulsesDue) {
                pulses++;
                Pulse(player);
            }
        }
        private void Pulse(Player player)
        {
            float oldHealth = player.GetHealth();
            // Health at or below 1 is left unchanged, and 1.5 drops only to 1.
            if (oldHealth > 1f) player.SetHealth(Mathf.Max(1f, oldHealth - 1f));

            targets.Clear();
            Character.GetCharactersInRange(player.transform.position, Radius, targets);
            foreach (Character target in targets)
            {
                // Skips other players, tamed or dead creatures and anything the game does not
                // treat as the player's enemy.
                if (!target || target.IsPlayer() || target.IsTamed() || target.IsDead() || !BaseAI.IsEnemy(player, target)) continue;
                HitData hit = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_blunt = 12f },
                    m_point = target.GetCenterPoint(),
                    m_dir = (target.transform.position - player.transform.position).normalized,
                    m_pushForce = 0f,
                    m_dodgeable = false,
                    m_blockable = false,
                    m_staggerMultiplier = 0f,
                    m_skill = Skills.SkillType.None
                };
                hit.SetAttacker(player);
                target.Damage(hit);
            }
            targets.Clear();
        }
    }
}
