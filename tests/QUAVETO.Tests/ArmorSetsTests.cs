/*
 * Checks the blood mage chest's own recipe against the game's Ashlands mage chest recipe with a 25
 * percent extra, and checks that worn set pieces raise the player's max eitr. The worn pieces are
 * bare items added straight into the player's inventory as equipped, and Dispose takes them out
 * again. Config values are restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QUAVETO.Tests
{
    // The blood mage set: copies of the Ashlands mage pieces whose recipes cost more than the game's, each worn piece adding max eitr.
    [Collection("mod")]
    public class ArmorSetsTests : IDisposable
    {
        private readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();

        public ArmorSetsTests() => Started.Ensure();

        public void Dispose()
        {
            foreach (var item in _worn) Player.m_localPlayer.GetInventory().GetAllItems().Remove(item);
            Host.World.Step();
        }

        private static ConfigEntry<T> Setting<T>(string key) => TestWorld.Setting<T>("BloodMageArmor", key);

        [Fact]
        public void TheOwnRecipesCostTheGamesPlusTheExtraPercentRoundedUpWhileTheSetIsOn()
        {
            var source = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("ArmorMageChest_Ashlands").GetComponent<ItemDrop>().m_itemData);
            var enabled = Setting<bool>("Enabled");
            var extra = Setting<int>("CraftExtraPercent");
            int kept = extra.Value;
            try
            {
                extra.Value = 25;
                enabled.Value = true;
                var own = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "QUAVETO_ArmorBloodMageChest" && r.m_enabled);
                // Upgrade resources keep the game's amounts. The rest are scaled by 1.25 and
                // rounded up, so 10 becomes 13 and 3 becomes 4. Both lists must also match in
                // order.
                Assert.Equal(source.m_resources.Select(r => r.m_upgraderResource
                        ? (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)
                        : (r.m_resItem.name, (int)Math.Ceiling(r.m_amount * 1.25), (int)Math.Ceiling(r.m_amountPerLevel * 1.25))),
                    own.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
                // Switching the set off disables the recipe found above.
                enabled.Value = false;
                Assert.False(own.m_enabled);
            }
            finally
            {
                enabled.Value = false;
                extra.Value = kept;
            }
        }

        [Fact]
        public void EachWornPieceAddsItsEitr()
        {
            var player = Player.m_localPlayer;
            // The step comes before the baseline is read, so the plain max eitr reflects any
            // earlier change.
            Host.World.Step();
            float plain = player.GetMaxEitr();
            foreach (var token in new[] { "$item_quaveto_blood_helm", "$item_quaveto_blood_legs" })
            {
                // Each piece is a bare item with only its name token and the equipped flag set.
                var piece = new ItemDrop.ItemData { m_equipped = true };
                piece.m_shared.m_name = token;
                player.GetInventory().GetAllItems().Add(piece);
                _worn.Add(piece);
            }
            Host.World.Step();
            // Two pieces are worn, so the bonus is twice EitrPerPiece.
            Assert.Equal(plain + 2 * Setting<float>("EitrPerPiece").Value, player.GetMaxEitr(), 3);
        }
    }
}
