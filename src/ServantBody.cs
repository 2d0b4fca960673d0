using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO;

/// <summary>
/// Marks a body as a blood-mage servant and sets its weapons' attack interval, on a copy of their shared data
/// private to this body. Ends the servant when its time runs out.
/// </summary>
internal sealed class ServantBody : MonoBehaviour
{
    /// <summary>
    /// A shallow copy of the shared item data, made by reflection.
    /// </summary>
    private static readonly MethodInfo CloneShared = AccessTools.Method(typeof(object), "MemberwiseClone");
    private ZNetView _nview;
    /// <summary>
    /// The shared data this body has already copied, so each item is copied only once.
    /// </summary>
    private readonly HashSet<ItemDrop.ItemData.SharedData> _own = new();
    private Character _character;

    /// <summary>0: the sword servant, 1: the archer, -1: not a servant.</summary>
    internal int Role { get; private set; } = -1;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
        string name = Utils.GetPrefabName(gameObject);
        // The prefab name drops the clone suffix, so instances match the prefab constants.
        Role = name == BloodServants.SwordPrefab ? 0 : name == BloodServants.ArcherPrefab ? 1 : -1;

        // A death frees the servant's slot.
        if (_character != null)
        {
            _character.m_onDeath += OnDeath;
        }

        // Tick runs every second, starting one second in.
        InvokeRepeating(nameof(Tick), 1f, 1f);
    }

    private void Start()
    {
        Pace();
    }

    private void Pace()
    {
        Inventory inventory = (_character as Humanoid)?.GetInventory();
        if (inventory == null || Role < 0)
        {
            return;
        }

        float interval = BloodServants.AttackInterval(_character, Role);
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item?.m_shared?.m_attack == null)
            {
                continue;
            }

            // Copying before the write keeps the interval change off the shared data that other
            // items use.
            if (!_own.Contains(item.m_shared))
            {
                item.m_shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(item.m_shared, null);
                _own.Add(item.m_shared);
            }

            // Set on every tick, so a change in Frenzy haste takes effect.
            item.m_shared.m_aiAttackInterval = interval;
        }
    }

    private void Tick()
    {
        // Only the owner ends or paces the body.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _character == null || _character.IsDead()
            || ZNet.instance == null)
        {
            return;
        }

        // Keep the pace current and end the servant when its time is up.
        Pace();
        long until = _nview.GetZDO().GetLong(BloodServants.ZdoUntil, 0L);
        // The deadline is in network time. A deadline of 0 means the body never expires.
        if (until > 0 && ZNet.instance.GetTime().Ticks >= until)
        {
            AbilityFx.Play(_character.GetCenterPoint(), Quaternion.identity, new[] { "vfx_skeleton_death", "sfx_skeleton_death" });
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    private void OnDeath()
    {
        // Only the owner reports the death, so the slot is freed once.
        if (_nview != null && _nview.IsValid() && _nview.IsOwner())
        {
            BloodServants.Died(_character);
        }
    }
}
