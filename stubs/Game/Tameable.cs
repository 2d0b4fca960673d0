// Stands in for the game's Tameable (taming, commands and the saddle of a creature).
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_tamingSpeedMultiplierRange = 60f;
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public Sadle m_saddle;

    public string m_text = "";
    public float m_remainingTime;
    public bool m_hungry;

    public string GetText() => m_text;

    public void SetText(string text) => m_text = text;

    public string GetHoverText() => GetHoverName();

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_text)) return m_text;
        Character character = GetComponent<Character>();
        return character != null ? character.GetHoverName() : "";
    }

    public bool IsTamed()
    {
        Character character = GetComponent<Character>();
        return character != null && character.IsTamed();
    }

    public void Tame()
    {
        Character character = GetComponent<Character>();
        if (character != null) character.SetTamed(true);
    }

    public bool IsHungry() => m_hungry;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_commandable) return false;
        Command(user);
        return true;
    }

    /// <summary>
    /// This always refuses, unlike the game's Tameable, which takes a saddle or food.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void Command(Humanoid user, bool message = true)
    {
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai != null && user != null) ai.SetFollowTarget(ai.GetFollowTarget() == user.gameObject ? null : user.gameObject);
    }

    /// <summary>
    /// This only forgets the saddle reference. The game's Tameable drops the saddle item and clears
    /// the saddled state.
    /// </summary>
    public void DropSaddle(Vector3 userPoint) => m_saddle = null;

    public void DecreaseRemainingTime(float time) => m_remainingTime -= time;

    public void OnConsumedItem(ItemDrop item) => m_hungry = false;

    public void RPC_UnSummon(long sender) => UnSummon();

    public void UnSummon() => Destroy(gameObject);

    public void UnsummonMaxInstances(int maxInstances) { }
}
