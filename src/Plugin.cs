/*
 * Speeds up crossbow reloads and keeps a crossbow's loaded state across unequip and re-equip by
 * patching game methods with Harmony at startup. Awake binds three config entries, optionally
 * registers two of them with a ConfigSync type looked up by name, then patches Player and Humanoid
 * methods found by name, logging and skipping any that are absent. ReloadPatches scales an
 * Attack's reload time from a cached first-seen value. HolsterPatches records that a loaded
 * crossbow was unequipped, blocks the loaded-state reset while that record stands, and restores
 * the loaded state when a crossbow is equipped again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CrossbowComfort;

/// <summary>
/// PluginGuid also names the Harmony instance and the ConfigSync registration, so UnpatchSelf in
/// OnDestroy removes only the patches made here.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class CrossbowComfortPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.local.crossbowcomfort";
    public const string PluginName = "CrossbowComfort";
    public const string PluginVersion = "0.1.0";

    private Harmony? _harmony;
    /// <summary>
    /// Keyed by Player reference and shared with HolsterPatches through CrossbowWasLoaded: set to
    /// true when a loaded crossbow is unequipped, removed when a crossbow is equipped again, and
    /// cleared entirely in OnDestroy.
    /// </summary>
    private static readonly Dictionary<Player, bool> _crossbowWasLoaded = new();

    /// <summary>
    /// These statics are assigned in Awake before any patch is applied, so the patch methods that
    /// read them never see the null! placeholders.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; } = null!;

    internal static ConfigEntry<float> ReloadTimeMultiplier { get; private set; } = null!;
    internal static ConfigEntry<bool> KeepLoadedWhenHolstered { get; private set; } = null!;
    internal static ConfigEntry<bool> DebugLogging { get; private set; } = null!;

    internal static Dictionary<Player, bool> CrossbowWasLoaded => _crossbowWasLoaded;

    private void Awake()
    {
        Log = Logger;

        ReloadTimeMultiplier = Config.Bind("1. Reload", "ReloadTimeMultiplier", 0.5f,
            "Множитель времени перезарядки арбалета (0.5 = в 2 раза быстрее).");
        // Only this entry and ReloadTimeMultiplier are passed to ConfigSync; DebugLogging is never
        // synced.
        KeepLoadedWhenHolstered = Config.Bind("2. Holster", "KeepLoadedWhenHolstered", true,
            "Сохранять заряд арбалета при убирании в ножны или переключении слота.");
        DebugLogging = Config.Bind("3. Debug", "DebugLogging", false,
            "Включить подробные логи для отладки патчей.");

        // Config must be bound before SetupConfigSync passes the entries on, and _harmony must
        // exist before ApplyPatches dereferences it.
        SetupConfigSync();
        _harmony = new Harmony(PluginGuid);
        ApplyPatches();

        Log.LogInfo($"{PluginName} v{PluginVersion} загружен.");
    }

    private void SetupConfigSync()
    {
        // ConfigSync is an optional dependency resolved at runtime; when it is absent, the only
        // effect is a log line in debug mode.
        Type? configSyncType = AccessTools.TypeByName("ConfigSync.ConfigSync");
        if (configSyncType == null) {
            if (DebugLogging.Value) Log.LogInfo("ConfigSync not found - config will not be synced automatically.");
            return;
        }

        try {
            // Integration needs a constructor that takes one string; without it, setup returns
            // silently and config stays local.
            var ctor = configSyncType.GetConstructor(new[] { typeof(string) });
            if (ctor == null) return;

            var instance = ctor.Invoke(new object[] { PluginGuid });

            PropertyInfo? enabledProp = configSyncType.GetProperty("Enabled");
            // The Enabled property is set only if it exists, so a type without it still gets its
            // entries registered.
            enabledProp?.SetValue(instance, true);
            var addMethod = configSyncType.GetMethod("AddConfigEntry");
            if (addMethod != null) {
                addMethod.Invoke(instance, new object[] { ReloadTimeMultiplier });
                addMethod.Invoke(instance, new object[] { KeepLoadedWhenHolstered });
                if (DebugLogging.Value) Log.LogInfo("ConfigSync integration enabled - config will sync from server to clients.");
            }
        } catch (Exception ex) {
            // Any reflection failure is caught so plugin loading continues without sync; the
            // message appears only when debugging.
            if (DebugLogging.Value) Log.LogWarning($"ConfigSync integration failed: {ex.Message}");
        }
    }

    private void ApplyPatches()
    {
        try
        {
            // An exception in PatchReloadLogic also skips PatchHolsterLogic, because both run
            // inside one try; the error is logged and Awake continues.
            PatchReloadLogic();
            PatchHolsterLogic();
        }
        catch (Exception ex)
        {
            Log.LogError($"Ошибка при применении Harmony-патчей: {ex}");
        }
    }

    private void PatchReloadLogic()
    {
        Type? playerType = AccessTools.TypeByName("Player");
        if (playerType == null)
        {
            Log.LogWarning("Класс Player не найден");
            return;
        }

        // Each target is looked up and patched separately, so one missing method does not stop the
        // others from being patched.
        MethodInfo? queueReload = AccessTools.Method(playerType, "QueueReloadAction");
        if (queueReload != null)
            _harmony!.Patch(
                queueReload,
                prefix: new HarmonyMethod(typeof(ReloadPatches), nameof(ReloadPatches.QueueReloadActionPrefix)));
        else
            Log.LogWarning("QueueReloadAction не найден");

        MethodInfo? updateDraw = AccessTools.Method(playerType, "UpdateAttackBowDraw");
        if (updateDraw != null)
            _harmony!.Patch(
                updateDraw,
                prefix: new HarmonyMethod(typeof(ReloadPatches), nameof(ReloadPatches.UpdateAttackBowDrawPrefix)));
        else
            Log.LogWarning("UpdateAttackBowDraw не найден");
    }

    private void PatchHolsterLogic()
    {
        Type? humanoidType = AccessTools.TypeByName("Humanoid");
        Type? playerType = AccessTools.TypeByName("Player");

        if (humanoidType == null || playerType == null)
        {
            Log.LogWarning("Humanoid/Player не найдены");
            return;
        }

        // UnequipItem is looked up on Humanoid, so the prefix also fires for non-player humanoids
        // and filters them out itself.
        MethodInfo? unequip = AccessTools.Method(humanoidType, "UnequipItem");
        if (unequip != null)
            _harmony!.Patch(
                unequip,
                prefix: new HarmonyMethod(typeof(HolsterPatches), nameof(HolsterPatches.UnequipItemPrefix)));
        else
            Log.LogWarning("UnequipItem не найден");

        MethodInfo? equip = AccessTools.Method(playerType, "EquipItem");
        if (equip != null)
            _harmony!.Patch(
                equip,
                postfix: new HarmonyMethod(typeof(HolsterPatches), nameof(HolsterPatches.EquipItemPostfix)));
        else
            Log.LogWarning("EquipItem не найден");

        // This prefix returns bool, so returning false makes Harmony skip the original
        // ResetLoadedWeapon.
        MethodInfo? resetLoadedWeapon = AccessTools.Method(playerType, "ResetLoadedWeapon");
        if (resetLoadedWeapon != null)
            _harmony!.Patch(
                resetLoadedWeapon,
                prefix: new HarmonyMethod(typeof(HolsterPatches), nameof(HolsterPatches.ResetLoadedWeaponPrefix)));
        else
            Log.LogWarning("ResetLoadedWeapon не найден");
    }

    /// <summary>
    /// A crossbow is a Bow-type item with the Crossbows skill; a null item or null m_shared yields
    /// false.
    /// </summary>
    internal static bool IsCrossbow(ItemDrop.ItemData item)
    {
        return item?.m_shared != null &&
               item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
               item.m_shared.m_skillType == Skills.SkillType.Crossbows;
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
        _crossbowWasLoaded.Clear();
    }
}

internal static class ReloadPatches
{
    /// <summary>
    /// Keeps each Attack's reload time as first seen, so scaling always starts from it and never
    /// compounds: with a cached 2.0 and multiplier 0.5, every call sets 1.0 rather than 1.0, then
    /// 0.5, then 0.25.
    /// </summary>
    private static readonly Dictionary<Attack, float> _originalReloadTimes = new();

    internal static void QueueReloadActionPrefix(Player __instance)
    {
        // Exact float comparison: only a multiplier of exactly 1 returns early, before any caching
        // or scaling, after giving every reload time scaled before its original back.
        if (CrossbowComfortPlugin.ReloadTimeMultiplier.Value.Equals(1f))
        {
            foreach (KeyValuePair<Attack, float> original in _originalReloadTimes)
                original.Key.m_reloadTime = original.Value;
            return;
        }

        ItemDrop.ItemData? weapon = __instance.GetCurrentWeapon();
        if (weapon == null || !CrossbowComfortPlugin.IsCrossbow(weapon)) return;

        Attack? attack = weapon.m_shared.m_attack;
        if (attack == null || !attack.m_requiresReload) return;

        // Multipliers at or below zero are clamped, so a value of 0 turns a 2.0 reload into 0.02
        // instead of an instant one.
        float mult = Math.Max(0.01f, CrossbowComfortPlugin.ReloadTimeMultiplier.Value);

        if (!_originalReloadTimes.ContainsKey(attack))
        {
            _originalReloadTimes[attack] = attack.m_reloadTime;
        }

        // Changing the multiplier at runtime takes effect on the next reload queue, because it is
        // applied to the cached original.
        attack.m_reloadTime = _originalReloadTimes[attack] * mult;

        if (CrossbowComfortPlugin.DebugLogging.Value)
            CrossbowComfortPlugin.Log.LogInfo($"CrossbowComfort: QueueReloadAction - m_reloadTime {_originalReloadTimes[attack]} -> {attack.m_reloadTime} (x{mult})");
    }

    /// <summary>
    /// Copies the current reload time into Harmony's per-call __state only for a crossbow that
    /// requires reload; otherwise __state is left as is, and game state is never changed here.
    /// </summary>
    internal static void UpdateAttackBowDrawPrefix(Player __instance, ref float __state)
    {
        ItemDrop.ItemData? weapon = __instance.GetCurrentWeapon();
        if (weapon != null && CrossbowComfortPlugin.IsCrossbow(weapon))
        {
            Attack? attack = weapon.m_shared.m_attack;
            if (attack != null && attack.m_requiresReload)
            {
                __state = attack.m_reloadTime;
            }
        }
    }
}

internal static class HolsterPatches
{
    /// <summary>
    /// Players whose loaded crossbow is being unequipped; membership is what lets
    /// ResetLoadedWeaponPrefix veto the reset.
    /// </summary>
    private static readonly HashSet<Player> _unequippingCrossbow = new();

    /// <summary>
    /// Always returns true, so UnequipItem runs normally; this prefix only records state before the
    /// item is removed.
    /// </summary>
    internal static bool UnequipItemPrefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (!CrossbowComfortPlugin.KeepLoadedWhenHolstered.Value) return true;
        if (item == null || !CrossbowComfortPlugin.IsCrossbow(item)) return true;

        Player? player = __instance as Player;
        if (player == null) return true;

        bool isLoaded = false;
        Type playerType = player.GetType();

        // The loaded flag is read through a public method, then a non-public method, then a
        // property; if none is found, isLoaded stays false and nothing is recorded.
        MethodInfo? isLoadedMethod = playerType.GetMethod("IsWeaponLoaded", BindingFlags.Public | BindingFlags.Instance);
        if (isLoadedMethod == null)
        {
            isLoadedMethod = playerType.GetMethod("IsWeaponLoaded", BindingFlags.NonPublic | BindingFlags.Instance);
        }
        if (isLoadedMethod == null)
        {
            PropertyInfo? prop = playerType.GetProperty("IsWeaponLoaded", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop != null && prop.CanRead)
            {
                isLoaded = (bool)prop.GetValue(player)!;
            }
        }
        else
        {
            isLoaded = (bool)isLoadedMethod.Invoke(player, null)!;
        }

        if (CrossbowComfortPlugin.DebugLogging.Value)
            CrossbowComfortPlugin.Log.LogInfo($"CrossbowComfort: UnequipItem - арбалет {(isLoaded ? "ЗАРЯЖЕН" : "НЕ заряжен")}");

        // An unloaded crossbow records nothing, and any earlier true entry for this player is left
        // in place.
        if (isLoaded)
        {
            CrossbowComfortPlugin.CrossbowWasLoaded[player] = true;
            _unequippingCrossbow.Add(player);
        }

        return true;
    }

    internal static bool ResetLoadedWeaponPrefix(Player __instance)
    {
        if (!CrossbowComfortPlugin.KeepLoadedWhenHolstered.Value) return true;
        // Players without a pending unequip mark always get the normal reset.
        if (!_unequippingCrossbow.Contains(__instance)) return true;

        ItemDrop.ItemData? weapon = __instance.GetCurrentWeapon();
        // The reset is blocked only while the current weapon is still a crossbow; once it is not,
        // the mark is dropped and this reset and later ones run normally.
        if (weapon != null && CrossbowComfortPlugin.IsCrossbow(weapon))
        {
            if (CrossbowComfortPlugin.DebugLogging.Value)
                CrossbowComfortPlugin.Log.LogInfo("CrossbowComfort: ResetLoadedWeapon - БЛОКИРУЕМ сброс заряда для арбалета");
            return false;
        }

        _unequippingCrossbow.Remove(__instance);
        return true;
    }

    internal static void EquipItemPostfix(Player __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (!CrossbowComfortPlugin.KeepLoadedWhenHolstered.Value) return;
        if (item == null || !CrossbowComfortPlugin.IsCrossbow(item)) return;

        // Re-equipping any crossbow ends the pending unequip, whether or not a loaded state was
        // recorded.
        _unequippingCrossbow.Remove(__instance);

        if (CrossbowComfortPlugin.CrossbowWasLoaded.TryGetValue(__instance, out bool wasLoaded) && wasLoaded)
        {
            if (CrossbowComfortPlugin.DebugLogging.Value)
                CrossbowComfortPlugin.Log.LogInfo("CrossbowComfort: EquipItem - восстанавливаем заряд арбалета");

            // The loaded state is restored through the non-public SetWeaponLoaded with the newly
            // equipped item; the record is then removed even when that method is not found.
            MethodInfo? setWeaponLoaded = __instance.GetType().GetMethod("SetWeaponLoaded", BindingFlags.NonPublic | BindingFlags.Instance);
            if (setWeaponLoaded != null)
                setWeaponLoaded.Invoke(__instance, new object[] { item });
            else if (CrossbowComfortPlugin.DebugLogging.Value)
                CrossbowComfortPlugin.Log.LogWarning("CrossbowComfort: SetWeaponLoaded не найден через рефлексию");

            CrossbowComfortPlugin.CrossbowWasLoaded.Remove(__instance);
        }
    }
}
