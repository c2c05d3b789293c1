/*
 * Stand-in for the game's own types that the plug-in reads and patches; the game itself is not
 * rebuilt. It plays the game plainly: a humanoid holds one weapon, and a player reloads a crossbow
 * in its attack's m_reloadTime and forgets the loaded state when the weapon is unequipped. The
 * patched methods are kept from inlining so that Harmony's patches always run.
 */
using System.Runtime.CompilerServices;

public class Skills
{
    public enum SkillType { Bows, Crossbows }
}

public class Attack
{
    public bool m_requiresReload;
    public float m_reloadTime;
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType { Bow }

        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack? m_attack;
        }

        public SharedData m_shared = new();
    }
}

public class Humanoid
{
    public ItemDrop.ItemData? m_rightItem;

    public ItemDrop.ItemData? GetCurrentWeapon() => m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item != m_rightItem) return;
        (this as Player)?.ResetLoadedWeapon();
        m_rightItem = null;
    }
}

public class Player : Humanoid
{
    private ItemDrop.ItemData? m_loadedWeapon;
    private ItemDrop.ItemData? m_reloadingWeapon;
    private float m_reloadTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (m_rightItem != null && m_rightItem != item) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        if (m_rightItem?.m_shared.m_attack is not { m_requiresReload: true } || IsWeaponLoaded()) return;
        m_reloadingWeapon = m_rightItem;
        m_reloadTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon != m_reloadingWeapon) return;
        m_reloadTimer += dt;
        if (m_reloadTimer < weapon.m_shared.m_attack!.m_reloadTime) return;
        m_reloadingWeapon = null;
        SetWeaponLoaded(weapon);
    }

    public bool IsWeaponLoaded() => m_loadedWeapon != null && m_loadedWeapon == m_rightItem;

    internal void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_loadedWeapon = weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ResetLoadedWeapon() => m_loadedWeapon = null;
}
