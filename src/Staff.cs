using UnityEngine;

namespace CtrlV;

/// <summary>
/// A staff: a melee item that charges and then casts at a point. Of gives null for anything that
/// is not one, so callers can ask any held item.
/// </summary>
internal class Staff
{
    private readonly ItemStaff item;

    private Staff(ItemStaff item)
    {
        this.item = item;
    }

    internal static bool Is(PhysGrabObject o)
    {
        return Of(o) != null;
    }

    internal static Staff Of(PhysGrabObject o)
    {
        ItemStaff s = o && o.GetComponent<ItemMelee>() ? o.GetComponent<ItemStaff>() : null;
        return s ? new Staff(s) : null;
    }

    /// <summary>
    /// Spent once its battery has run out; a staff without a battery never runs out.
    /// </summary>
    internal bool Empty
    {
        get
        {
            ItemBattery battery = item.GetComponent<ItemBattery>();
            return battery && battery.batteryLife <= 0f;
        }
    }

    internal Transform Tip => item.tip;

    internal void Charge()
    {
        item.Charge();
    }

    internal void Cast(Vector3 at)
    {
        item.Cast(at);
    }
}
