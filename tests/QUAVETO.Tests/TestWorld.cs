using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO.Tests
{
    // What many tests do to the mod's settings, the player and the world, each change with the action that puts it back.
    public static class TestWorld
    {
        public static ConfigEntryBase Entry(string section, string key) =>
            Plugin.Instance.Config[new ConfigDefinition(ConfigCategories.Map(section), key)];

        public static ConfigEntry<T> Setting<T>(string section, string key) => (ConfigEntry<T>)Entry(section, key);

        // Sets a setting of the mod; the returned action puts its value back.
        public static Action Set(string section, string key, object value)
        {
            var entry = Entry(section, key);
            object before = entry.BoxedValue;
            entry.BoxedValue = value;
            return () => entry.BoxedValue = before;
        }

        // What a test changed for a using block, put back when disposed.
        public sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) => _undo = undo;
            public void Dispose() => _undo();
        }

        // Sets a setting for a using block; disposing puts its value back.
        public static IDisposable SetUntilDisposed<T>(ConfigEntry<T> entry, T value)
        {
            T before = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = before);
        }

        // A setting of a feature, set for a using block and put back when disposed.
        public static IDisposable SetUntilDisposed<T>(string section, string key, T value) => SetUntilDisposed(Setting<T>(section, key), value);

        // Runs the actions that put things back, the last first.
        public static void Undo(List<Action> undo)
        {
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            undo.Clear();
        }

        // What a test changed put back, the last first; then what it made destroyed and a frame for the world to let go of it.
        public static void UndoAndDestroy(List<Action> undo, IEnumerable<GameObject> made)
        {
            Undo(undo);
            foreach (var go in made) if (go != null) UnityEngine.Object.Destroy(go);
            Host.World.Step();
        }

        // Sets the local player's level in a skill; the returned action sets the level it had back.
        public static Action SetSkill(Skills.SkillType skill, float level)
        {
            // The learned level, without what worn effects add to it.
            var skills = Player.m_localPlayer.GetSkills();
            float Learned() => skills.GetSkillList().Find(s => s.m_info.m_skill == skill)?.m_level ?? 0f;
            float before = Learned();
            skills.RaiseSkill(skill, level - before);
            return () => skills.RaiseSkill(skill, before - Learned());
        }

        // A creature (or boss) of this name at this spot (the world's centre if none), on its own network object, started by a frame:
        // the scene's prefab of that name where there is one.
        public static Humanoid Creature(string name, Vector3 at = default, bool boss = false)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab != null)
            {
                var made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Humanoid>();
                Host.World.Step();
                return made;
            }
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var creature = go.AddComponent<Humanoid>();
            creature.m_boss = boss;
            Host.World.Step();
            return creature;
        }

        // A creature of its own body (no kind the scene holds), its data in its ZDO before it wakes, as a loaded world or the mod's
        // spawners put it; started by a frame.
        public static Humanoid Born(string name, Action<ZDO> data)
        {
            var go = new GameObject(name);
            data(go.AddComponent<ZNetView>().GetZDO());
            var creature = go.AddComponent<Humanoid>();
            Host.World.Step();
            return creature;
        }

        // An enemy of the player at this spot, on its own network object; it starts with the next frame.
        public static Humanoid Enemy(Vector3 at)
        {
            var go = new GameObject("Greydwarf");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var enemy = go.AddComponent<Humanoid>();
            enemy.m_faction = (Character.Faction)5;
            return enemy;
        }

        // The player's max eitr from food and worn bonuses, as the game sums it.
        public static float MaxEitr()
        {
            Player.m_localPlayer.GetTotalFoodValue(out _, out _, out float eitr);
            return eitr;
        }

        // A monster of this name at this spot: a creature with the game's monster brain (the scene's prefab of that name where there is
        // one), started by a frame.
        public static Humanoid Monster(string name, Vector3 at)
        {
            if (ZNetScene.instance.GetPrefab(name) != null) return Creature(name, at);
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<MonsterAI>();
            var monster = go.AddComponent<Humanoid>();
            Host.World.Step();
            return monster;
        }

        // The character is loaded with this saved data, as the game loads it.
        public static void Load(Dictionary<string, string> data)
        {
            var package = new ZPackage();
            package.Write(data.Count);
            foreach (var pair in data)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            package.SetPos(0);
            Player.m_localPlayer.Load(package);
        }

        // The character's levels are read again, as when it is loaded.
        public static void ReloadLevels() => Traverse.Create(typeof(Levels)).Field("_for").SetValue(null);

        // The player's saved data put back as it was kept, and the character's levels read again.
        public static void PutBackData(Dictionary<string, string> kept)
        {
            var data = Player.m_localPlayer.m_customData;
            data.Clear();
            foreach (var pair in kept) data[pair.Key] = pair.Value;
            ReloadLevels();
        }

        // An item of this name and type, put in the player's inventory and worn.
        public static ItemDrop.ItemData Wear(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None, float armor = 0f)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_armor = armor;
            Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
            Player.m_localPlayer.EquipItem(item);
            return item;
        }

        // An item of this name and type with an attack of its own, added to the player's inventory and worn.
        public static ItemDrop.ItemData Wield(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            item.m_shared.m_attack = new Attack();
            Player.m_localPlayer.GetInventory().AddItem(item);
            Player.m_localPlayer.EquipItem(item);
            return item;
        }

        // Frames pass until the attacker's attack has run its course.
        public static void AttackRuns(Humanoid attacker)
        {
            for (int i = 0; i < 100 && attacker.InAttack(); i++) Host.World.Step();
        }

        // The player's swing stopped and the wielded items taken off and out of the inventory.
        public static void StopAndPutAway(IEnumerable<ItemDrop.ItemData> wielded)
        {
            var player = Player.m_localPlayer;
            MeleeRunner.Stop();
            player.m_currentAttack = null;
            foreach (var item in wielded)
            {
                player.UnequipItem(item);
                player.GetInventory().RemoveItem(item);
            }
        }

        // The amulet of this class (as its item names it) at this level, carried and marked worn; the undo takes it out again.
        public static ItemDrop.ItemData WearAmulet(List<Action> undo, string classId, int quality = 1)
        {
            var amulet = new ItemDrop.ItemData { m_quality = quality, m_equipped = true };
            amulet.m_shared.m_name = "$item_quaveto_class_" + classId;
            var inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem(amulet);
            undo.Add(() => inventory.GetAllItems().Remove(amulet));
            return amulet;
        }

        // The creature, given these items to drop, killed by a hit: the names of the items it drops where it falls, which go into
        // made.
        public static List<string> KillForDrops(Character creature, List<GameObject> made, params GameObject[] items)
        {
            var drops = creature.GetComponent<CharacterDrop>() ?? creature.gameObject.AddComponent<CharacterDrop>();
            drops.m_drops = items.Select(item => new CharacterDrop.Drop { m_prefab = item }).ToList();
            Host.World.Step();
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            creature.Damage(new HitData { m_damage = { m_blunt = creature.GetHealth() + 1000f } });
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => !before.Contains(d)).Select(d => d.gameObject).ToList();
            made.AddRange(dropped);
            return dropped.Select(d => d.name.Replace("(Clone)", "")).ToList();
        }

        // The player as this class with these talent ranks (node:rank) on top of the saved data: loaded, the class amulet worn (with
        // this much adrenaline) and the worn class looked at (twice a second).
        public static ItemDrop.ItemData Learn(Dictionary<string, string> data, string className, string ranks, int adrenaline = 0)
        {
            Load(new Dictionary<string, string>(data) { ["quaveto_talents_" + className] = ranks });
            var amulet = Wear("$item_quaveto_class_" + className.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trinket);
            if (adrenaline > 0) amulet.m_customData["quaveto_adrenaline"] = adrenaline.ToString();
            Host.World.Step(30);
            return amulet;
        }

        // The items taken off and out of the inventory, the saved data loaded back, and time for the worn class to be looked at
        // again (twice a second).
        public static void TakeOffAndLoad(IEnumerable<ItemDrop.ItemData> worn, Dictionary<string, string> data)
        {
            var player = Player.m_localPlayer;
            foreach (var item in worn)
            {
                if (item == null) continue;
                player.UnequipItem(item);
                player.GetInventory().GetAllItems().Remove(item);
            }
            Load(data);
            Host.World.Step(30);
        }

        // A rock of four pieces (an ore deposit, frozen remains) of this name at this spot, made whole, each piece dropping one of
        // this item; the item's prefab sleeps under an inactive holder as the game keeps it. Both go into made.
        public static MineRock5 FourPieceRock(string name, Vector3 at, string item, int maxStack, float health, List<GameObject> made, out Collider[] pieces)
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            made.Add(holder);
            var prefab = new GameObject(item);
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = maxStack;
            var go = new GameObject(name);
            go.SetActive(false);
            made.Add(go);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            pieces = new Collider[4];
            for (int i = 0; i < 4; i++)
            {
                var piece = new GameObject("piece" + i);
                piece.transform.SetParent(go.transform, false);
                pieces[i] = piece.AddComponent<BoxCollider>();
            }
            var rock = go.AddComponent<MineRock5>();
            rock.m_health = health;
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = prefab, m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            go.SetActive(true);
            return rock;
        }

        // The local player killed by a hit; the returned action brings him back to life with the health he had, as a respawn does.
        public static Action PlayerDies()
        {
            var player = Player.m_localPlayer;
            float health = player.GetHealth();
            player.Damage(new HitData { m_damage = { m_blunt = health + 1000f } });
            return () =>
            {
                typeof(Character).GetField("m_dead", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(player, false);
                player.SetHealth(health);
            };
        }

        // A key pressed as a player presses it: down for one frame, then let go.
        public static void Press(KeyCode key)
        {
            Input.Press(key);
            Host.World.Step();
            Input.Release(key);
        }

        // The lines the console prints for one typed line.
        public static List<string> Printed(string line)
        {
            var lines = Host.World.Console.m_lines;
            var before = lines.Count;
            Host.World.Run(line);
            return lines.Skip(before).ToList();
        }

        // The game's deposit of this name (four pieces, each dropping its ore) placed this far from the player; it goes into made.
        public static MineRock5 Deposit(string name, Vector3 offset, List<GameObject> made, out Collider[] pieces)
        {
            var rock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name),
                Player.m_localPlayer.transform.position + offset, Quaternion.identity).GetComponent<MineRock5>();
            made.Add(rock.gameObject);
            pieces = rock.GetComponentsInChildren<Collider>();
            return rock;
        }
    }
}
