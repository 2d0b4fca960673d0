/*
 * A Unity component on a monster that tracks its primary affix, secondary affix and suffix, and
 * applies their visuals and behaviour when they change. Awake registers each instance in a static
 * list so RefreshAll can make every live instance reapply at once; OnDestroy ends any running
 * series and unregisters. Update ticks an active series every frame. On a half-second poll it has
 * the owner roll an affix while the ZDO int is still 0, reapplies through Show on any change, and
 * drives spell casts and raises. Show owns the glow light, armored scaling, the stagger override
 * and the health recompute.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QUAVETO;

/// <summary>Per-instance affix for one monster; synced through the quaveto_affix ZDO int.</summary>
internal sealed class AffixState : MonoBehaviour
{
	/// <summary>
	/// Holds each instance between Awake and OnDestroy; RefreshAll walks a copy so the list may
	/// change during the loop.
	/// </summary>
	private static readonly List<AffixState> Live = new();
	internal Character Character;
	private ZNetView _view;
	internal Affix Affix;
	internal Affix Second;
	internal float NextCast;
	internal Suffix Suffix;
	internal bool SeriesActive;
	internal int SeriesLeft;
	internal bool SeriesSecondary;
	internal float SeriesWait;
	internal float SeriesDeadline;
	internal float NextSeries;
	internal float NextRaise;
	private float _nextPoll;
	private Light _light;
	private bool _scaled;
	private Vector3 _baseScale;
	private string _nameBase, _name;

	private void Awake()
	{
		Character = GetComponent<Character>();
		_view = GetComponent<ZNetView>();
		Live.Add(this);
	}

	private void OnDestroy()
	{
		AffixSuffixes.EndSeries(this);
		Live.Remove(this);
	}

	/// <summary>Re-polls every instance so config edits take effect without a respawn.</summary>
	internal static void RefreshAll()
	{
		foreach (AffixState state in Live.ToArray())
		{
			if (state != null)
			{
				// Zeroing the poll time makes the next Update poll at once instead of waiting out
				// the half-second interval.
				state._nextPoll = 0;
				state.Show(Affixes.Enabled ? Affixes.AffixOf(state.Character) : Affix.None, force: true);
			}
		}
	}

	/// <summary>Display name with the prefix and suffix decorations; cached per base name.</summary>
	internal string NameFor(string baseName)
	{
		// The cache is rebuilt when Show or a suffix change clears _name, or when a different base
		// name is asked for.
		if (_name == null || _nameBase != baseName)
		{
			_nameBase = baseName;
			_name = AffixSuffixes.Decorate(Character, Suffix, Affixes.Compose(Character, Affix, baseName));
		}

		return _name;
	}

	private void Update()
	{
		if (SeriesActive) AffixSuffixes.TickSeries(this, _view);
		if (Time.time < _nextPoll || Character == null || _view == null || !_view.IsValid()) return;
		_nextPoll = Time.time + 0.5f;

		// Roll once for this instance; the ZDO int is the sync point across clients.
		if (_view.IsOwner() && _view.GetZDO().GetInt("quaveto_affix", 0) == 0)
		{
			Affixes.Roll(Character, false);
		}
		Affix current = Affixes.Enabled ? Affixes.AffixOf(Character) : Affix.None;
		Affix second = Affixes.Enabled ? Affixes.SecondOf(Character) : Affix.None;
		if (current != Affix || second != Second)
		{
			// Forcing is needed only when the secondary alone changed, since a changed primary
			// already passes Show's early-return check.
			Show(current, force: second != Second);
		}

		Suffix suffix = current != Affix.None ? AffixSuffixes.Active(Character) : Suffix.None;
		if (suffix != Suffix)
		{
			// A berserk series in progress ends when the suffix changes.
			if (Suffix == Suffix.Berserk) AffixSuffixes.EndSeries(this);
			Suffix = suffix;
			_name = null;
			// The first raise waits a random 3 to 8 seconds after the suffix appears.
			if (suffix == Suffix.Necromancer) NextRaise = Time.time + Random.Range(3f, 8f);
		}

		if ((Affix == Affix.Magic || Second == Affix.Magic) && _view.IsOwner() &&
		    !Character.IsDead() && !Character.IsTamed())
		{
			AffixEffects.TryCast(this);
		}

		if (Suffix == Suffix.Necromancer && _view.IsOwner() && !Character.IsDead())
		{
			AffixSuffixes.TryRaise(this);
		}
	}

	/// <summary>Applies the given prefix: glow light, timer, and size scaling.</summary>
	private void Show(Affix affix, bool force)
	{
		if (affix == Affix && !force) return;
		// Taken before the fields are overwritten, so losing Armored still triggers the health
		// recompute at the end.
		bool wasArmored = Affix == Affix.Armored || Second == Affix.Armored;
		Affix = affix;
		Second = Affixes.Enabled && Character != null ? Affixes.SecondOf(Character) : Affix.None;
		_name = null;
		if (affix == Affix.Magic || Second == Affix.Magic)
		{
			// The first cast comes after 2 seconds up to the cooldown, default 8; Max keeps the
			// upper bound at least 2, so a cooldown of 1 gives exactly 2.
			NextCast = Time.time +
			           Random.Range(2f, Mathf.Max(2f, Affixes.SpellCooldown?.Value ?? 8f));
		}

		Affixes.Settings settings = Affixes.Of(affix);
		if (settings != null && Affixes.Glow)
		{
			if (_light == null)
			{
				GameObject go = new("QUAVETO_AffixGlow");
				go.transform.SetParent(transform, false);
				go.transform.localPosition = Vector3.up * 1.2f;
				_light = go.AddComponent<Light>();
				_light.type = LightType.Point;
				_light.range = 4;
				_light.intensity = 1.6f;
				_light.shadows = LightShadows.None;
			}
			_light.color = settings.Color;
			_light.enabled = true;
		}
		else if (_light != null)
		{
			_light.enabled = false;
		}

		bool armored = affix == Affix.Armored || Second == Affix.Armored;
		if (armored && !_scaled)
		{
			// The unscaled size is saved once, while _scaled is false, so removal restores it; the
			// default 115 gives 1.15 times, clamped to 50–200 percent.
			_baseScale = transform.localScale;
			transform.localScale = _baseScale * (Mathf.Clamp(Affixes.ArmorScale?.Value ?? 115, 50, 200) / 100f);
			_scaled = true;
		}
		else if (!armored && _scaled)
		{
			transform.localScale = _baseScale;
			_scaled = false;
		}

		if (armored && (Affixes.ArmorNoStagger?.Value ?? true))
		{
			// The original factor is saved only on the first override, so a later Show never
			// stores the 0 it set.
			if (_baseStagger < 0) _baseStagger = Character.m_staggerDamageFactor;
			Character.m_staggerDamageFactor = 0;
		}
		else if (_baseStagger >= 0)
		{
			Character.m_staggerDamageFactor = _baseStagger;
			_baseStagger = -1f;
		}

		// The health multiplier changes; the owner recomputes it without a respawn.
		if ((armored || wasArmored) && _view != null && _view.IsValid() && _view.IsOwner())
		{
			BiomeSettings.SetupHealth(Character);
		}
	}

	/// <summary>
	/// -1 marks that no original stagger factor is saved.
	/// </summary>
	private float _baseStagger = -1f;
}
