// Does the host's part: loads the plug-in as the loader and its engine do, then plays the game's
// part on the stand-ins in stubs/. Settings come from BepInEx/config/com.local.crossbowcomfort.cfg.
using System;
using System.Reflection;
using CrossbowComfort;

var plugin = new CrossbowComfortPlugin();
typeof(CrossbowComfortPlugin).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(plugin, null);

var crossbow = new ItemDrop.ItemData();
crossbow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
crossbow.m_shared.m_skillType = Skills.SkillType.Crossbows;
crossbow.m_shared.m_attack = new Attack { m_requiresReload = true, m_reloadTime = 2f };

var player = new Player();
player.EquipItem(crossbow, true);
player.QueueReloadAction();
const float step = 1f / 64;
float elapsed = 0f;
while (!player.IsWeaponLoaded())
{
    player.UpdateAttackBowDraw(crossbow, step);
    elapsed += step;
}
Console.WriteLine($"Reload took {elapsed:0.00} s (the crossbow's reload time is 2.00 s).");

player.UnequipItem(crossbow, true);
player.EquipItem(crossbow, true);
Console.WriteLine(player.IsWeaponLoaded() ? "After unequip and re-equip: still loaded." : "After unequip and re-equip: no longer loaded.");

typeof(CrossbowComfortPlugin).GetMethod("OnDestroy", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(plugin, null);
