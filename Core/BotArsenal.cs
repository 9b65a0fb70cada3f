using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaRel.Core
{
    // What an opponent fields.
    public static class BotArsenal
    {
        // Item upgrades by cup: one tier per three cups (0..3), every item at
        // that level. From tier 2 body armour and smoke; from tier 3 riposte,
        // sticky bomb, magnet and a second slot.
        public static Loadout ForCup(int cupIndex)
        {
            // Clamped at both ends: negative cups give tier 0, cups 3..5 give tier 1, and cup 9
            // onward stays at tier 3.
            int tier = Math.Max(0, Math.Min(3, cupIndex / 3)); // three cups per step
            var loadout = Loadout.AllAt(tier);
            if (tier >= 2)
                loadout = loadout.WithMod(ModKind.Armor, true).WithWeapon(ItemType.Smoke, true);
            if (tier >= 3)
                loadout = loadout.WithMod(ModKind.Riposte, true).WithWeapon(ItemType.StickyBomb, true).WithWeapon(ItemType.Magnet, true).WithSecondSlot(true);
            return loadout;
        }

        // Builds item upgrades at the mean item level of the participants rounded
        // DOWN (never rounded up). With no participants, the stock neutral build.
        public static Loadout Matching(IEnumerable<Loadout> players)
        {
            float sum = 0;
            int n = 0;
            foreach (var p in players)
            {
                sum += p.AverageLevel;
                n++;
            }
            // The n == 0 branch avoids dividing by zero; a mean of 1.9 builds at level 1.
            return n == 0 ? Loadout.Neutral : Loadout.AllAt((int)Math.Floor(sum / n));
        }
    }
}
