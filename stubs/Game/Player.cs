// Stands in for the game's Player: the humanoid a person plays, with foods, skills, building and custom data.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, PrivateZone }

    public enum RequirementMode { CanBuild }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public class MinorActionData
    {
        public float m_duration;
        public string m_progressText = "";
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_eitrRegen = 2f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public float m_maxPlaceDistance = 5f;
    public float m_swimStaminaDrainMinSkill;
    public float m_swimStaminaDrainMaxSkill;
    public float m_foodRegenTimer;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public int m_placeRotation;
    public bool m_noPlacementCost;
    public float m_queuedAttackTimer;
    public GameObject m_hovering;
    public PieceTable m_buildPieces;
    public IDoodadController m_doodadController;
    public bool m_underRoof;
    public float[] m_equipmentModifierValues = new float[1];
    public EffectList m_skillLevelupEffects = new EffectList();

    private Skills m_skills;
    private readonly List<Food> m_foods = new List<Food>();
    private CraftingStation m_currentStation;
    private string m_playerName = "";
    private long m_playerID;
    private float m_stamina;
    private float m_maxStamina;
    private float m_eitr;
    private float m_maxEitr;
    private bool m_teleporting;
    private ItemDrop.ItemData m_weaponLoaded;
    private float m_adrenaline;
    private int m_comfortLevel;
    private bool m_inDodge;
    private bool m_intro;
    private bool m_inMinorAction;
    private Ship m_standingOnShip;
    private bool m_attached;
    private Transform m_attachPoint;
    private bool m_attack;
    private Piece m_ghostOf;
    private static int s_placeRayMask;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        s_players.Add(this);
        m_maxStamina = m_baseStamina;
        m_stamina = m_baseStamina;
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateFood(Time.fixedDeltaTime, false);
        UpdateEitr(Time.fixedDeltaTime);
        UpdateEnvStatusEffects(Time.fixedDeltaTime);
        AutoPickup(Time.fixedDeltaTime);
    }

    public virtual void Update()
    {
        if (m_localPlayer != this) return;
        UpdateHover();
        UpdatePlacement(TakeInput(), Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best) { best = distance; closest = player; }
        }
        return closest;
    }

    public static Player GetPlayer(long playerID) => s_players.Find(player => player.m_playerID == playerID);

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) player.Message(type, msg, 0, icon);
    }

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool urgent = false)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void OnSpawned()
    {
        m_localPlayer = this;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return;
        m_playerName = profile.GetName();
        m_playerID = profile.GetPlayerID();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
    }

    /// <summary>
    /// True for the local player whatever else is open; the game's Player also refuses input while
    /// menus, chat or the console take it.
    /// </summary>
    public bool TakeInput() => m_localPlayer == this;

    public override bool IsTeleporting() => m_teleporting;

    public override bool IsAttached() => m_attached;

    public bool IsRiding() => m_doodadController is Sadle;

    public Ship GetControlledShip() => m_doodadController is Component controls ? controls.GetComponentInParent<Ship>() : null;

    public Ship GetStandingOnShip() => m_standingOnShip;

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    public bool InShelter() => m_underRoof;

    public bool InIntro() => m_intro;

    public bool InDodge() => m_inDodge;

    public bool InMinorAction() => m_inMinorAction;

    public bool CanMove() => !IsDead() && !IsStaggering() && !IsAttached();

    public int GetComfortLevel() => m_comfortLevel;

    public override void AddAdrenaline(float amount)
    {
        m_adrenaline += amount;
    }

    public void ForceJump(Vector3 vel, bool effects)
    {
        if (m_body != null) m_body.linearVelocity = vel;
    }

    public void FaceLookDirection()
    {
        transform.rotation = Quaternion.LookRotation(GetLookDir());
    }

    /// <summary>
    /// Moves at once and never sets m_teleporting, whereas the game's Player starts a teleport that
    /// waits for the distant area to load.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public void AttachStart(Transform attachPoint)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
    }

    /// <summary>
    /// Only the move direction and the attack flag are kept; the stub ignores the other controls.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_attack = attack;
    }

    // Foods

    public List<Food> GetFoods() => m_foods;

    /// <summary>
    /// Refuses any food already eaten, whereas the game lets a food be eaten again once it is
    /// running low.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
            if (food.m_item.m_shared.m_name == item.m_shared.m_name) return false;
        return m_foods.Count < 3;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (m_foods.Count >= 3 && m_foods.Find(food => food.m_item.m_shared.m_name == item.m_shared.m_name) == null) return false;
        Food eaten = m_foods.Find(food => food.m_item.m_shared.m_name == item.m_shared.m_name);
        if (eaten == null) { eaten = new Food { m_item = item }; m_foods.Add(eaten); }
        eaten.m_time = item.m_shared.m_foodBurnTime;
        eaten.m_health = item.m_shared.m_food;
        eaten.m_stamina = item.m_shared.m_foodStamina;
        eaten.m_eitr = item.m_shared.m_foodEitr;
        return true;
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodRegenTimer += dt;
        float regen = 0f;
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f) { m_foods.Remove(food); continue; }
            float left = food.m_item.m_shared.m_foodBurnTime > 0f ? Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime) : 1f;
            float strength = Mathf.Pow(left, 1f);
            food.m_health = food.m_item.m_shared.m_food * strength;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * strength;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * strength;
            regen += food.m_item.m_shared.m_foodRegen;
        }
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            if (regen > 0f) Heal(regen, true);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp, true);
        m_maxStamina = stamina;
        SetMaxEitr(eitr, true);
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public void SetMaxHealth(float health, bool flashBar)
    {
        base.SetMaxHealth(health);
    }

    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) { m_stamina = Mathf.Min(m_stamina + v, m_maxStamina); }

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
    }

    public bool HaveStamina(float amount) => m_stamina >= amount;

    public bool HaveEitr(float amount) => m_eitr >= amount;
    public void UseEitr(float v) { m_eitr = Mathf.Max(0f, m_eitr - v); }
    public float GetMaxEitr() => m_maxEitr;
    public void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; }

    // Eitr comes back by itself up to the max, faster with the worn gear's and the effects' regen.
    private void UpdateEitr(float dt)
    {
        float multiplier = 1f + GetEquipmentEitrRegenModifier();
        GetSEMan().ModifyEitrRegen(ref multiplier);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * multiplier * dt);
    }

    /// <summary>
    /// Empty in this stub; the game's Player applies the weather and shelter effects here, such as
    /// wet, cold and resting.
    /// </summary>
    public void UpdateEnvStatusEffects(float dt)
    {
    }

    /// <summary>
    /// Empty in this stub; the game's Player pulls in and picks up items lying within
    /// m_autoPickupRange.
    /// </summary>
    public void AutoPickup(float dt)
    {
    }

    public void UpdateModifiers()
    {
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems())
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    public float GetEquipmentEitrRegenModifier()
    {
        float modifier = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems())
            if (item != null) modifier += item.m_shared.m_eitrRegenModifier;
        return modifier;
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    /// <summary>
    /// A fixed value here; the game's Player works this out from light, crouching and equipment.
    /// </summary>
    public float GetStealthFactor() => 1f;

    public override float GetJogSpeedFactor() => base.GetJogSpeedFactor();
    public override float GetRunSpeedFactor() => base.GetRunSpeedFactor();

    // Skills

    public Skills GetSkills() => m_skills != null ? m_skills : m_skills = GetComponent<Skills>();

    public float GetSkillLevel(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillLevel(skill) : 0f;

    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() != null ? GetSkills().GetSkillFactor(skill) : 0f;

    /// <summary>
    /// Not random in this stub; the game's Player scatters the factor randomly around the skill
    /// level.
    /// </summary>
    public float GetRandomSkillFactor(Skills.SkillType skill) => GetSkillFactor(skill);

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (GetSkills() != null) GetSkills().RaiseSkill(skill, value);
    }

    // Saving

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    protected override void OnDeath()
    {
        CreateTombStone();
        base.OnDeath();
    }

    // Under the world's DeathDeleteUnequipped the items not equipped are lost with the death.
    public void CreateTombStone()
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped)) m_inventory.RemoveUnequipped();
    }

    // Hotbar, interaction, hover

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(item);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public void UpdateHover()
    {
    }

    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = m_hovering;
        hoverCreature = m_hovering != null ? m_hovering.GetComponentInParent<Character>() : null;
    }

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>
    /// Always reports no action in progress, unlike the game's Player, which reports the progress
    /// of a running minor action.
    /// </summary>
    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        name = "";
        progress = 0f;
        data = null;
    }

    public void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
    }

    public bool IsWeaponLoaded() => m_weaponLoaded != null;

    public void ResetLoadedWeapon()
    {
        m_weaponLoaded = null;
    }

    // Crafting and building

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    /// <summary>
    /// Only the currently set station's name is compared and checkLevel is ignored; the game's
    /// Player looks for a station in range and checks its level.
    /// </summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        return recipe.m_craftingStation == null || (m_currentStation != null && m_currentStation.m_name == recipe.m_craftingStation.m_name);
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return RequiredCraftingStation(recipe, qualityLevel, true) && HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool HaveRequirementItems(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true) < requirement.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true) < requirement.m_amount) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    public bool InPlaceMode() => m_buildPieces != null;

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public Piece GetHoveringPiece() => m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;

    // The building tool in the right hand gives the pieces to place, and putting it away ends placing; an attack places the
    // selected piece where its ghost stands.
    public void UpdatePlacement(bool takeInput, float dt)
    {
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table != m_buildPieces)
        {
            m_buildPieces = table;
            if (table != null) table.UpdateAvailable(this, m_noPlacementCost);
        }
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        UpdatePlacementGhost(false);
        Piece selected = GetSelectedPiece();
        if (takeInput && m_attack && selected != null && m_placementGhost != null && m_placementGhost.activeSelf) TryPlacePiece(selected);
    }

    // The ghost is a copy of the selected piece without a network object, on the ghost layer, made again when another piece is
    // selected; it stands where the player aims, and is hidden while the aim finds nothing.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (m_placementGhost != null && m_ghostOf != selected)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (selected == null) return;
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Object.Instantiate(selected.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_ghostOf = selected;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = ghostLayer;
        }
        bool aimed = PieceRayTest(out Vector3 point, out _, out _, out _, out _);
        m_placementGhost.SetActive(aimed);
        // Only the position follows the aim; the ghost keeps the prefab's rotation and
        // m_placeRotation is not applied, unlike the game.
        if (aimed) m_placementGhost.transform.position = point;
    }

    public void SetPlacementGhostValid(bool valid)
    {
        m_placementStatus = valid ? PlacementStatus.Valid : PlacementStatus.PrivateZone;
    }

    // The aim: the first hit along the game camera's view over the layers of pieces, ground and water, within the player's reach
    // of the eye; the piece, heightmap or water surface hit with it.
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (GameCamera.instance == null) return false;
        if (s_placeRayMask == 0)
            s_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "water");
        Transform camera = GameCamera.instance.transform;
        float reach = Vector3.Distance(camera.position, GetEyePoint()) + m_maxPlaceDistance;
        if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, reach, s_placeRayMask)
            || Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        if (hit.collider.gameObject.layer == LayerMask.NameToLayer("water")) waterSurface = hit.collider;
        return true;
    }

    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        Vector3 position = m_placementGhost != null ? m_placementGhost.transform.position : transform.position;
        Quaternion rotation = m_placementGhost != null ? m_placementGhost.transform.rotation : Quaternion.identity;
        PlacePiece(piece, position, rotation, true, true);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool placeEffects)
    {
        // Only spawns the prefab; doAttack and placeEffects are ignored, and no creator is set and
        // no effects are played as the game's Player does.
        Object.Instantiate(piece.gameObject, pos, rot);
    }

    public bool CheckCanRemovePiece(Piece piece) => piece != null;

    public void Repair()
    {
        WearNTear wear = GetHoveringPiece() != null ? GetHoveringPiece().GetComponent<WearNTear>() : null;
        if (wear != null) wear.Repair();
    }
}
