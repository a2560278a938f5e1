/*
 * Lets a held item report the in-game time: while either mouse button is down, it reads the world
 * time, formats it as hours and minutes on a day number, and shows it to the holder as a tooltip.
 * A per-instance timestamp limits tooltips to one every five seconds.
 */
using UnityEngine;
using System;

class ItemClassWatch : ItemClass
{
    /// <summary>
    /// Starts at DateTime's default minimum, so the first press shows at once.
    /// </summary>
    DateTime dteNextToolTipDisplayTime;

    public override void OnHoldingUpdate(ItemInventoryData _data)
    {
        if (Input.GetKey(KeyCode.Mouse0))
        {
            int days = GameUtils.WorldTimeToDays(GameManager.Instance.World.GetWorldTime());
            int hours = GameUtils.WorldTimeToHours(GameManager.Instance.World.GetWorldTime());
            int minutes = GameUtils.WorldTimeToMinutes(GameManager.Instance.World.GetWorldTime());
            // Example: day 3 at 7:05 reads "The current time is: 07:05 on day 3."
            string str = string.Format("The current time is: {1:00}:{2:00} on day {0}.", days, hours, minutes);
            // Null when the holder is not a local player, and that null is passed on to
            // ShowTooltip.
            EntityPlayerLocal player = _data.holdingEntity as EntityPlayerLocal;
            this.DisplayToolTipText(player, str);
        }

        if (Input.GetKey(KeyCode.Mouse1))
        {
            int days = GameUtils.WorldTimeToDays(GameManager.Instance.World.GetWorldTime());
            int hours = GameUtils.WorldTimeToHours(GameManager.Instance.World.GetWorldTime());
            int minutes = GameUtils.WorldTimeToMinutes(GameManager.Instance.World.GetWorldTime());
            string str = string.Format("The current time is: {1:00}:{2:00} on day {0}.", days, hours, minutes);
            EntityPlayerLocal player = _data.holdingEntity as EntityPlayerLocal;
            this.DisplayToolTipText(player, str);
        }

    }

    private void DisplayToolTipText(EntityPlayerLocal player, string str)
    {
        if (System.DateTime.Now > this.dteNextToolTipDisplayTime)
        {
            GameManager.ShowTooltip(player, str);
            this.dteNextToolTipDisplayTime = System.DateTime.Now.AddSeconds(5.0);
        }
    }


}
