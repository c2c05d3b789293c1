using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Harmony's patches and the plug-in's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrossbowComfort.Tests;

/// <summary>
/// Each test loads the plug-in as the loader does, plays the game on the stand-ins and unloads the
/// plug-in; the config file and the console output are its own.
/// </summary>
public sealed class PluginTests : IDisposable
{
    private const string ConfigDirectory = "BepInEx";
    /// <summary>
    /// Kept so that Dispose can restore the real console after the constructor redirects it.
    /// </summary>
    private readonly TextWriter _stdout = Console.Out;
    private readonly StringWriter _console = new();
    /// <summary>
    /// Set to null by a test that has already called OnDestroy itself, so that Dispose does not
    /// unload the plug-in a second time.
    /// </summary>
    private CrossbowComfortPlugin? _plugin;

    public PluginTests()
    {
        // Otherwise a config written by an earlier test would be read by Bind and change this
        // test's starting values.
        if (Directory.Exists(ConfigDirectory)) Directory.Delete(ConfigDirectory, true);
        Console.SetOut(_console);
    }

    public void Dispose()
    {
        // Unloading here removes the patches, so the next test starts on the unpatched game, as
        // the first test shows OnDestroy does.
        if (_plugin != null) Call(_plugin, "OnDestroy");
        Console.SetOut(_stdout);
        if (Directory.Exists(ConfigDirectory)) Directory.Delete(ConfigDirectory, true);
    }

    private void Load(string? config = null)
    {
        // With no text, no file is written and every setting keeps its default. The path is the
        // one BaseUnityPlugin builds from the plug-in's GUID.
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(ConfigDirectory, "config"));
            File.WriteAllText(Path.Combine(ConfigDirectory, "config", CrossbowComfortPlugin.PluginGuid + ".cfg"), config);
        }
        _plugin = new CrossbowComfortPlugin();
        Call(_plugin, "Awake");
    }

    /// <summary>
    /// Awake and OnDestroy are non-public instance methods, so reflection is the only way in, just
    /// as the loader uses it.
    /// </summary>
    private static void Call(CrossbowComfortPlugin plugin, string method) =>
        typeof(CrossbowComfortPlugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(plugin, null);

    private static ItemDrop.ItemData Weapon(Skills.SkillType skill = Skills.SkillType.Crossbows, bool requiresReload = true)
    {
        var weapon = new ItemDrop.ItemData();
        weapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        weapon.m_shared.m_skillType = skill;
        // With a 2 s reload time, the default setting's expected result is 1 s.
        weapon.m_shared.m_attack = new Attack { m_requiresReload = requiresReload, m_reloadTime = 2f };
        return weapon;
    }

    private static Player Equipped(ItemDrop.ItemData weapon)
    {
        var player = new Player();
        player.EquipItem(weapon, true);
        return player;
    }

    /// <summary>Queues a reload of the weapon on a new player; returns the reload time the game then uses.</summary>
    private static float QueuedReloadTime(ItemDrop.ItemData weapon)
    {
        Equipped(weapon).QueueReloadAction();
        // Read after the queue, because the tests expect the plug-in to change m_reloadTime on the
        // shared attack itself.
        return weapon.m_shared.m_attack!.m_reloadTime;
    }

    /// <summary>Unequips the player's weapon and equips it again; returns whether it is then loaded.</summary>
    private static bool LoadedAfterReequip(Player player, ItemDrop.ItemData weapon)
    {
        player.UnequipItem(weapon, true);
        player.EquipItem(weapon, true);
        return player.IsWeaponLoaded();
    }

    private static Player ReloadedPlayer(ItemDrop.ItemData crossbow)
    {
        Player player = Equipped(crossbow);
        player.QueueReloadAction();
        // With the default 1 s reload time, one 1 s step brings the timer to 1, which is not below
        // 1, so the crossbow becomes loaded.
        player.UpdateAttackBowDraw(crossbow, 1f);
        return player;
    }

    [Fact]
    public void Awake_speeds_up_the_reload_and_OnDestroy_removes_the_patches()
    {
        Load();
        Assert.Equal(1f, QueuedReloadTime(Weapon()));
        // DebugLogging is off by default, so the patch writes no debug line.
        Assert.DoesNotContain("QueueReloadAction", _console.ToString());

        Call(_plugin!, "OnDestroy");
        _plugin = null;
        Assert.Equal(2f, QueuedReloadTime(Weapon()));
    }

    [Fact]
    public void A_crossbow_reloads_in_half_its_time_and_queueing_again_does_not_halve_it_again()
    {
        Load();
        ItemDrop.ItemData crossbow = Weapon();
        Player player = Equipped(crossbow);
        player.QueueReloadAction();
        // After 0.75 s the timer is below 1. Another 0.25 s brings it to exactly 1, which loads
        // the crossbow.
        player.UpdateAttackBowDraw(crossbow, 0.75f);
        Assert.False(player.IsWeaponLoaded());
        player.UpdateAttackBowDraw(crossbow, 0.25f);
        Assert.True(player.IsWeaponLoaded());

        player.QueueReloadAction();
        // Queueing a loaded crossbow leaves the time at 1 rather than halving it to 0.5.
        Assert.Equal(1f, crossbow.m_shared.m_attack!.m_reloadTime);
    }

    [Fact]
    public void The_multiplier_applies_to_crossbows_that_require_reload_from_their_first_seen_time()
    {
        Load();
        CrossbowComfortPlugin.ReloadTimeMultiplier.Value = 1f;
        Assert.Equal(2f, QueuedReloadTime(Weapon()));

        ItemDrop.ItemData crossbow = Weapon();
        CrossbowComfortPlugin.ReloadTimeMultiplier.Value = 0f;
        // The test expects 0.02 rather than 0. Then 0.75 on the same crossbow gives 1.5, which is
        // 2 × 0.75, so the multiplier works from the first time seen, not from 0.02.
        Assert.Equal(0.02f, QueuedReloadTime(crossbow));
        CrossbowComfortPlugin.ReloadTimeMultiplier.Value = 0.75f;
        Assert.Equal(1.5f, QueuedReloadTime(crossbow));

        // Bows and crossbows that need no reload keep their 2 s.
        Assert.Equal(2f, QueuedReloadTime(Weapon(Skills.SkillType.Bows)));
        Assert.Equal(2f, QueuedReloadTime(Weapon(requiresReload: false)));
    }

    [Fact]
    public void A_loaded_crossbow_stays_loaded_when_unequipped_and_equipped_again()
    {
        Load();
        ItemDrop.ItemData crossbow = Weapon();
        Assert.True(LoadedAfterReequip(ReloadedPlayer(crossbow), crossbow));
    }

    [Fact]
    public void Only_a_players_loaded_crossbow_is_kept_and_only_while_the_setting_is_on()
    {
        Load();
        ItemDrop.ItemData unloaded = Weapon();
        Assert.False(LoadedAfterReequip(Equipped(unloaded), unloaded));

        var humanoid = new Humanoid { m_rightItem = Weapon() };
        humanoid.UnequipItem(humanoid.m_rightItem, true);
        Assert.Null(humanoid.GetCurrentWeapon());
        // A plain Humanoid is not a Player, so unequipping it records nothing.
        Assert.Empty(CrossbowComfortPlugin.CrossbowWasLoaded);

        CrossbowComfortPlugin.KeepLoadedWhenHolstered.Value = false;
        ItemDrop.ItemData crossbow = Weapon();
        Assert.False(LoadedAfterReequip(ReloadedPlayer(crossbow), crossbow));
    }

    [Fact]
    public void The_config_file_sets_the_multiplier_and_turns_on_the_patches_debug_lines()
    {
        Load("[1. Reload]\nReloadTimeMultiplier = 0.25\n\n[3. Debug]\nDebugLogging = true\n");
        // 2 × 0.25 = 0.5, and DebugLogging = true adds the Info line checked below.
        Assert.Equal(0.5f, QueuedReloadTime(Weapon()));
        Assert.Contains("[Info:CrossbowComfort] CrossbowComfort: QueueReloadAction - m_reloadTime 2 -> 0.5 (x0.25)", _console.ToString());
    }

    [Fact]
    public void ConfigSync_is_enabled_and_given_the_reload_and_holster_settings()
    {
        Load();
        // Split on Environment.NewLine because Console.WriteLine ends each line with it.
        string[] synced = _console.ToString().Split(Environment.NewLine).Where(line => line.StartsWith("ConfigSync ")).ToArray();
        Assert.Equal(new[]
        {
            "ConfigSync com.local.crossbowcomfort: [1. Reload] ReloadTimeMultiplier, enabled: True",
            "ConfigSync com.local.crossbowcomfort: [2. Holster] KeepLoadedWhenHolstered, enabled: True",
        }, synced);
    }
}
