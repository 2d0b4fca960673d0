using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // Berserk: while the swordsman's amulet is worn, health and stamina come back faster and hits hurt more.
    [Collection("mod")]
    public class BerserkTests : IDisposable
    {
        private readonly ItemDrop.ItemData _amulet = new ItemDrop.ItemData { m_equipped = true, m_quality = 1 };
        private readonly List<Action> _undo = new List<Action>();
        private readonly float _health;

        public BerserkTests()
        {
            Started.Ensure();
            _amulet.m_shared.m_name = Abilities.Classes.First(c => c.Passive is Berserk).NameToken;
            _health = Player.m_localPlayer.GetHealth();
        }

        public void Dispose()
        {
            Player.m_localPlayer.GetInventory().GetAllItems().Remove(_amulet);
            TestWorld.Undo(_undo);
            Player.m_localPlayer.SetHealth(_health);
        }

        private void Set(string section, string key, object value) => _undo.Add(TestWorld.Set(section, key, value));

        // The player's regen multipliers as the game works them out, and the health a hit of 100 takes.
        private static (float Health, float Stamina, float Hit) Numbers()
        {
            var player = Player.m_localPlayer;
            float health = 1f, stamina = 1f;
            player.GetSEMan().ModifyHealthRegen(ref health);
            player.GetSEMan().ModifyStaminaRegen(ref stamina);
            player.SetHealth(1000f);
            var hit = new HitData();
            hit.m_damage.m_blunt = 100f;
            player.Damage(hit);
            return (health, stamina, 1000f - player.GetHealth());
        }

        [Fact]
        public void TheWornAmuletSpeedsRegenAndRaisesDamageTaken()
        {
            // The amulet's own passive, open without levels and with the talent trees off.
            Set("Levels", "Enabled", false);
            Set("Talents", "Enabled", false);
            Set("Abilities.Swordsman", "PassiveRegenPercent", 40f);
            Set("Abilities.Swordsman", "PassiveDamageTakenPercent", 20f);
            var plain = Numbers();
            Player.m_localPlayer.GetInventory().GetAllItems().Add(_amulet);
            var worn = Numbers();
            Assert.Equal(plain.Health * 1.4f, worn.Health, 3);
            Assert.Equal(plain.Stamina * 1.4f, worn.Stamina, 3);
            Assert.Equal(plain.Hit * 1.2f, worn.Hit, 3);
        }
    }
}
