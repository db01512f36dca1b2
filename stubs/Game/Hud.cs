// Stand-in for the game's mission HUD types that the mod reads (spell slots, health, party,
// artifacts, spell icons), written for this project's callers: plain components holding the
// references the game's prefabs hold.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SpellSlotsDisplay : MonoBehaviour { }

public class SpellFrame : MonoBehaviour
{
    public Image? spellIcon;
    public TMPro.TMP_Text? spellLevel;
    public Image? cooldownFiller;
}

public class SpellFrameVisualizer : MonoBehaviour
{
    public SpellFrame? defaultFrame;
}

public class SpellSlot : MonoBehaviour
{
    public GameObject? affectedByHighlightedStoreCardIndicator;
    public SpellFrameVisualizer? frameVisualizer;
}

public enum SpellType { Orb = 0, Fireball = 1, Lightning = 2, Frost = 3 }

public class SpellIconContainer
{
    public Sprite? DefaultIcon;
}

public class SpellConfiguration : ScriptableObject
{
    public SpellType SpellType;
    public SpellIconContainer? IconContainer;
}

public static class SpellConfigurationRepository
{
    private static readonly Dictionary<SpellType, SpellConfiguration> Configurations = new();

    /// <summary>The game fills the repository as its spell data loads.</summary>
    public static void Add(SpellConfiguration configuration) => Configurations[configuration.SpellType] = configuration;

    public static SpellConfiguration? Get(SpellType type) => Configurations.TryGetValue(type, out var c) ? c : null;
}

public enum ArtifactType { Ember = 0, Ward = 1, Haste = 2, Echo = 3 }

public class ArtifactData : ScriptableObject
{
    public ArtifactType ArtifactType;
    public Sprite? Icon;
}

public class ArtifactsPanel : MonoBehaviour { }

public class ArtifactVisual : MonoBehaviour
{
    public Image? artifactImage;
    public Image? artifactTriggeredImage;
    public Image? cooldownFillImage;
    public TMPro.TMP_Text? stackValueText;
}

public class GameplayPartyOverviewUI : MonoBehaviour
{
    public GameObject? playerOverviewPrefab;
    public RectTransform? content;
}

public class GameplayPlayerOverviewUI : MonoBehaviour
{
    public GameObject? playerName;
    public GameObject? playerDeadOverlay;
    public Slider? healthSlider;
    public Transform? spellSlotHolder;
}

public class GameplaySpellOverviewUI : MonoBehaviour
{
    public Image? iconImage;
}
