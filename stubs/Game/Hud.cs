// Stands in for the game's HUD (Hud): the parts of the screen the mod reads or adds to.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public GameObject m_shipHudRoot;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public GuiBar m_adrenalineBarFast;
    public Image[] m_foodBars = new Image[0];
    public Image[] m_foodIcons = new Image[0];
    public TMP_Text[] m_foodTime = new TMP_Text[0];

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Each frame the local player's food slots and guardian power slot are brought up to date.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateFood(player);
        if (player != null) UpdateGuardianPower(player);
    }

    public void UpdateFood(Player player)
    {
    }

    public void UpdateGuardianPower(Player player)
    {
    }
}
