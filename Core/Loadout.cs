/*
 * Carries the player's workshop state into a race. Arsenal holds the banked state: scrap, weapon
 * and part levels, bought extra weapons, and owned and equipped modifiers. Its buy and upgrade
 * methods spend scrap, and it saves itself to line-based text and restores itself from it.
 * CurrentLoadout folds that state into a Loadout, an immutable value whose With methods each
 * return a copy with one bit field changed. Loadout packs everything into four small integers, and
 * Decode rebuilds one from dotted hex text, falling back to the all-zero Neutral loadout on any
 * malformed input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaltaRel.Core
{
    /// <summary>
    /// What the player carries into a race: one power-up level per weapon (level 0-3),
    /// the modifiers switched on, the extra weapons and the car parts' levels. Built
    /// from the workshop between races, carried by the launch wish into the play scene,
    /// and read by the combat system and the bonus boxes. Deliberately a struct of
    /// plain ints and bits — it is the bridge from the banking layer to the gameplay
    /// layer and must cross scenes unchanged.
    /// </summary>
    public readonly partial struct Loadout : IEquatable<Loadout>
    {
        // 2 bits per weapon, in ItemType order — up to 8 weapons
        private readonly ushort _levels;
        /// <summary>
        /// One bit per modifier, at the position given by the ModKind value; Has and WithMod shift
        /// 1 by that value, so only values 0-7 fit in this byte.
        /// </summary>
        private readonly byte _mods;

        // bit 0 : la fumée est débloquée dans la boutique
        // bit 1 : la mine collante est débloquée dans la boutique
        // bit 2 : l'aimant est débloqué dans la boutique
        private readonly byte _extra;

        // bits 0-1: engine level, bits 2-3: wheels level
        private readonly byte _tune;

        // bit 7: a second item-box slot (car-level, not per item)
        private const int SecondSlotBit = 7;

        /// <summary>
        /// Private, so every value comes from Neutral, Decode or a With method; tune defaults to 0
        /// for callers that leave the car parts alone.
        /// </summary>
        private Loadout(ushort levels, byte mods, byte extra, byte tune = 0)
        {
            _levels = levels;
            _mods = mods;
            _extra = extra;
            _tune = tune;
        }

        /// <summary>
        /// The two low bits; the Decode mask and the With methods keep it within 0-3.
        /// </summary>
        public int EngineLevel => _tune & 0b11;

        public int WheelsLevel => (_tune >> 2) & 0b11;

        /// <summary>
        /// Clears only bits 0-1 and ORs in the clamped level, so the wheels bits survive; for
        /// example _tune 0b1110 with level 5 clamps to 3 and gives 0b1111.
        /// </summary>
        public Loadout WithEngine(int level) =>
            new Loadout(_levels, _mods, _extra, (byte)((_tune & ~0b11) | Math.Clamp(level, 0, Parts.MaxLevel)));

        /// <summary>
        /// Same for bits 2-3: level 2 becomes 0b1000 after the shift, and the engine bits are kept.
        /// </summary>
        public Loadout WithWheels(int level) =>
            new Loadout(_levels, _mods, _extra, (byte)((_tune & ~0b1100) | (Math.Clamp(level, 0, Parts.MaxLevel) << 2)));

        /// <summary>
        /// The zero value: every weapon at level 0, no modifier, no extra weapon, no second slot,
        /// parts at level 0.
        /// </summary>
        public static Loadout Neutral => default;

        public bool IsNeutral => _levels == 0 && _mods == 0 && _extra == 0 && _tune == 0;

        // the weapons that have to be unlocked before use
        private static int ExtraBit(ItemType item) => item switch
        {
            ItemType.Smoke => 0,
            ItemType.StickyBomb => 1,
            ItemType.Magnet => 2,
            // the rest of the weapons are always available
            _ => -1,
        };

        /// <summary>
        /// Items with no unlock bit (ExtraBit gives -1) always report unlocked; the three extras
        /// need their bit set in _extra.
        /// </summary>
        public bool Unlocked(ItemType item)
        {
            int bit = ExtraBit(item);
            return bit < 0 || (_extra & (1 << bit)) != 0;
        }

        /// <summary>
        /// Items without an unlock bit return the loadout unchanged; on = false clears the bit
        /// instead of setting it.
        /// </summary>
        public Loadout WithWeapon(ItemType item, bool on = true)
        {
            int bit = ExtraBit(item);
            if (bit < 0) return this;
            byte extra = on ? (byte)(_extra | (1 << bit)) : (byte)(_extra & ~(1 << bit));
            return new Loadout(_levels, _mods, extra, _tune);
        }

        /// <summary>
        /// Bit 7 shares _extra with the unlock bits 0-2, so WithWeapon and WithSecondSlot each mask
        /// only their own bit.
        /// </summary>
        public bool HasSecondSlot => (_extra & (1 << SecondSlotBit)) != 0;

        public Loadout WithSecondSlot(bool on = true) =>
            new Loadout(_levels, _mods, on ? (byte)(_extra | (1 << SecondSlotBit)) : (byte)(_extra & ~(1 << SecondSlotBit)), _tune);

        public int Level(ItemType item)
        {
            // Item value n reads bits 2(n-1) and 2(n-1)+1, so value 3 reads bits 4-5; values 0 and
            // above 8 have no field and read as 0.
            int shift = (int)item - 1;          // the first item type is not upgradeable
            return shift < 0 || shift >= 8 ? 0 : (_levels >> (shift * 2)) & 0b11;
        }

        public bool Has(ModKind mod) => (_mods & (1 << (byte)mod)) != 0;

        public Loadout WithLevel(ItemType item, int level)
        {
            int shift = (int)item - 1;
            if (shift < 0 || shift >= 8) return this;
            int clamped = Math.Clamp(level, 0, WeaponUpgrades.MaxLevel);
            // Shift binds looser than multiplication, so this is 0b11 << (shift*2); for item value
            // 2 and level 5 the level clamps to 3, bits 2-3 are cleared, then 3<<2 = 0b1100 is
            // ORed in.
            ushort levels = (ushort)((_levels & ~(0b11 << shift * 2)) | (clamped << shift * 2));
            return new Loadout(levels, _mods, _extra, _tune);
        }

        public Loadout WithMod(ModKind mod, bool on = true)
        {
            byte bit = (byte)(1 << (byte)mod);
            return new Loadout(_levels, on ? (byte)(_mods | bit) : (byte)(_mods & ~bit), _extra, _tune);
        }

        /// <summary>
        /// Sets every catalogue weapon to the same level, clamped by WithLevel to 0-3; modifiers,
        /// extras, the second slot and parts stay off.
        /// </summary>
        public static Loadout AllAt(int level)
        {
            Loadout loadout = Neutral;
            foreach (ItemType item in WeaponUpgrades.Weapons)
                loadout = loadout.WithLevel(item, level);
            return loadout;
        }

        public float AverageLevel
        {
            get
            {
                int sum = 0;
                foreach (ItemType item in WeaponUpgrades.Weapons)
                    sum += Level(item);
                // Divides by the catalogue size of eight, so AllAt(3) gives 3.0 and a single
                // weapon at level 2 with the rest at 0 gives 0.25.
                return (float)sum / WeaponUpgrades.Weapons.Length;
            }
        }

        public IEnumerable<ModKind> Equipped
        {
            // Yields in Mods.All order whatever order the bits were set in, since only the bits
            // are stored.
            get { foreach (ModKind mod in Mods.All) if (Has(mod)) yield return mod; }
        }

        // --- string round trip for the launch wish --------------------------------
        // hex fields "levels.mods.extra.tune" : weapon levels, modifier bits, additional
        // weapons, car parts. The last two fields are optional.

        public static Loadout Decode(string? code)
        {
            // Null or empty text means a neutral loadout.
            if (string.IsNullOrEmpty(code)) return Neutral;
            string[] parts = code.Split('.');
            // Needs two to four fields, with levels and mods required; any parse failure drops the
            // whole string for Neutral rather than keeping the good fields.
            if (parts.Length < 2 || parts.Length > 4
                || !ushort.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var levels)
                || !byte.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var mods))
                return Neutral;
            byte extra = 0;
            byte tune = 0;
            // A missing third field leaves extra at 0, so "1b.05" decodes with no extras and parts
            // at level 0.
            if (parts.Length >= 3 && !byte.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out extra))
                return Neutral;
            if (parts.Length == 4 && !byte.TryParse(parts[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tune))
                return Neutral;
            // Only the low four bits of tune are kept, the engine and wheels fields.
            return new Loadout(levels, mods, extra, (byte)(tune & 0b1111));
        }

        public bool Equals(Loadout other) =>
            _levels == other._levels && _mods == other._mods && _extra == other._extra && _tune == other._tune;
        public override bool Equals(object? obj) => obj is Loadout other && Equals(other);
        /// <summary>
        /// Built from all four fields, so loadouts that Equals treats as equal hash alike.
        /// </summary>
        public override int GetHashCode() => _levels | (_mods << 16) | ((_extra << 24) ^ (_tune << 12));
        /// <summary>
        /// The text form is what Encode returns; Decode reads the dotted hex fields described
        /// above.
        /// </summary>
        public override string ToString() => Encode();
    }

    /// <summary>
    /// The player's banked state: scrap currency plus owned weapon upgrades and
    /// modifiers. Plain object, no Unity dependency — the game scene wraps it
    /// in ScrapBank to persist it; tests construct it directly.
    /// </summary>
    public sealed class Arsenal
    {
        /// <summary>
        /// Modifier slots start at 2, and BuySlot raises them one at a time to 3 for 200 scrap
        /// each.
        /// </summary>
        public const int StartSlots = 2;
        public const int MaxSlots = 3;
        public const int SlotPrice = 200;

        public int Scrap { get; private set; }
        /// <summary>
        /// Only Earn raises this; spending lowers Scrap alone.
        /// </summary>
        public int Earned { get; private set; }            // lifetime, for the profile card
        public int Slots { get; private set; } = StartSlots;
        public IReadOnlyList<ModKind> Equipped => _equipped;

        // --- weapons --------------------------------------------------------------
        private readonly int[] _levels = new int[9];

        // --- engine parts ---------------------------------------------------------
        private readonly int[] _parts = new int[Parts.All.Length];
        public int PartLevel(PartKind part) => _parts[(int)part];

        /// <summary>
        /// -1 means the part is maxed; otherwise it is the price of the next level, for example
        /// level 1 gives Cost(2) = 100.
        /// </summary>
        public int NextPartCost(PartKind part) =>
            PartLevel(part) >= Parts.MaxLevel ? -1 : Parts.Cost(PartLevel(part) + 1);

        public bool UpgradePart(PartKind part)
        {
            int cost = NextPartCost(part);
            // A maxed part or too little scrap leaves the state untouched; otherwise the scrap is
            // deducted and the level rises by one.
            if (cost < 0 || Scrap < cost) return false;
            Scrap -= cost;
            _parts[(int)part]++;
            return true;
        }

        // --- weapon upgrades ------------------------------------------------------
        public int Level(ItemType item) => (int)item >= 0 && (int)item < _levels.Length ? _levels[(int)item] : 0;

        /// <summary>
        /// Same -1 convention as parts; a weapon at level 0 costs 30 to raise.
        /// </summary>
        public int NextCost(ItemType item) =>
            Level(item) >= WeaponUpgrades.MaxLevel ? -1 : WeaponUpgrades.Cost(Level(item) + 1);

        public bool Upgrade(ItemType item)
        {
            int cost = NextCost(item);
            if (cost < 0 || Scrap < cost) return false;
            Scrap -= cost;
            _levels[(int)item]++;
            return true;
        }

        // --- additional weapons (bought once, not upgraded) -----------------------
        private readonly HashSet<ItemType> _weapons = new();

        /// <summary>
        /// Anything not in Extras counts as unlocked, so BuyWeapon refuses ordinary weapons
        /// outright.
        /// </summary>
        public bool IsUnlocked(ItemType item) =>
            Array.IndexOf(WeaponUpgrades.Extras, item) < 0 || _weapons.Contains(item);

        public bool BuyWeapon(ItemType item)
        {
            // Refuses items already unlocked and prices above the current scrap.
            if (IsUnlocked(item) || Scrap < WeaponUpgrades.ExtraPrice(item)) return false;
            Scrap -= WeaponUpgrades.ExtraPrice(item);
            _weapons.Add(item);
            return true;
        }

        public bool HasSecondItemSlot { get; private set; }

        public bool BuySecondItemSlot()
        {
            // A one-time purchase; a second call returns false without charging.
            if (HasSecondItemSlot || Scrap < WeaponUpgrades.SecondSlotPrice) return false;
            Scrap -= WeaponUpgrades.SecondSlotPrice;
            HasSecondItemSlot = true;
            return true;
        }

        // --- modifiers ------------------------------------------------------------
        private readonly HashSet<ModKind> _owned = new();
        /// <summary>
        /// Equipped modifiers in the order they were switched on; Buy, Toggle and Parse add only
        /// while the count is below Slots.
        /// </summary>
        private readonly List<ModKind> _equipped = new();

        public bool Owns(ModKind mod) => _owned.Contains(mod);
        public bool IsEquipped(ModKind mod) => _equipped.Contains(mod);

        public bool Buy(ModKind mod)
        {
            if (Owns(mod) || Scrap < Mods.Price(mod)) return false;
            Scrap -= Mods.Price(mod);
            _owned.Add(mod);
            // A bought modifier goes on straight away only when a slot is free; otherwise it stays
            // owned but off until Toggle.
            if (_equipped.Count < Slots) _equipped.Add(mod);   // on at once if a slot is free
            return true;
        }

        /// <summary>
        /// Returns true when the state changed (off to on, or on to off), and false when the
        /// modifier is not owned or every slot is full.
        /// </summary>
        public bool Toggle(ModKind mod)
        {
            if (!Owns(mod)) return false;
            if (_equipped.Remove(mod)) return true;             // already on: switched off
            if (_equipped.Count >= Slots) return false;
            _equipped.Add(mod);
            return true;
        }

        public bool BuySlot()
        {
            if (Slots >= MaxSlots || Scrap < SlotPrice) return false;
            Scrap -= SlotPrice;
            Slots++;
            return true;
        }

        public void Earn(int amount)
        {
            // Zero and negative amounts are ignored, so Earned never falls.
            if (amount <= 0) return;
            Scrap += amount;
            Earned += amount;
        }

        // --- race handoff ---------------------------------------------------------
        public Loadout CurrentLoadout()
        {
            // Copies each part of the banked state into the value; the second-slot flag is passed
            // either way, so the bit is set or cleared explicitly.
            Loadout loadout = Loadout.Neutral;
            foreach (ItemType item in WeaponUpgrades.Weapons)
                loadout = loadout.WithLevel(item, Level(item));
            foreach (ModKind mod in _equipped)
                loadout = loadout.WithMod(mod);
            foreach (ItemType item in _weapons)
                loadout = loadout.WithWeapon(item);
            loadout = loadout.WithSecondSlot(HasSecondItemSlot);
            loadout = loadout.WithEngine(PartLevel(PartKind.Engine));
            return loadout.WithWheels(PartLevel(PartKind.Wheels));
        }

        public int AffordableCount()
        {
            // A cost of -1 marks a maxed item and fails this test, so maxed upgrades are not
            // counted.
            bool Can(int cost) => cost >= 0 && cost <= Scrap;
            // Each purchase is checked alone against the whole of Scrap, so this counts single
            // buys that are possible, not how many fit together; with 100 scrap and every weapon
            // at level 0, all eight weapon upgrades (30 each) count.
            int n = WeaponUpgrades.Weapons.Count(item => Can(NextCost(item)))
                  + Parts.All.Count(part => Can(NextPartCost(part)));
            n += WeaponUpgrades.Extras.Count(item => !IsUnlocked(item) && Can(WeaponUpgrades.ExtraPrice(item)));
            n += Mods.All.Count(mod => !Owns(mod) && Can(Mods.Price(mod)));
            if (!HasSecondItemSlot && Can(WeaponUpgrades.SecondSlotPrice)) n++;
            return n + (Slots < MaxSlots && Can(SlotPrice) ? 1 : 0);
        }

        // débloque tout et ouvre tous les emplacements
        public void UnlockAll()
        {
            // Raises everything to its maximum without spending scrap; the modifiers become owned
            // but are not equipped.
            foreach (ItemType item in WeaponUpgrades.Weapons)
                _levels[(int)item] = WeaponUpgrades.MaxLevel;
            foreach (ModKind mod in Mods.All)
                _owned.Add(mod);
            foreach (ItemType item in WeaponUpgrades.Extras)
                _weapons.Add(item);
            HasSecondItemSlot = true;
            Slots = MaxSlots;
            foreach (PartKind part in Parts.All)
                _parts[(int)part] = Parts.MaxLevel;
        }

        // --- persistence: plain key/value text, no JSON dependency -----------------
        public string Serialize()
        {
            // One record per line, a key then space-separated values; zero levels and unowned
            // items are left out, and Parse reads their absence back as the defaults.
            var sb = new StringBuilder();
            sb.Append("ferraille ").Append(Scrap).Append(' ').Append(Earned).Append('\n');
            // Written before the mod lines so that Parse knows the slot count when it re-equips
            // modifiers.
            sb.Append("emplacements ").Append(Slots).Append('\n');
            foreach (ItemType item in WeaponUpgrades.Weapons)
                if (Level(item) > 0) sb.Append("arme ").Append(item).Append(' ').Append(Level(item)).Append('\n');
            foreach (ModKind mod in Mods.All)
                if (Owns(mod)) sb.Append("mod ").Append(mod).Append(IsEquipped(mod) ? " équipé" : "").Append('\n');
            foreach (ItemType item in WeaponUpgrades.Extras)
                if (_weapons.Contains(item)) sb.Append("nouvelle ").Append(item).Append('\n');
            if (HasSecondItemSlot) sb.Append("reserve oui\n");
            foreach (PartKind part in Parts.All)
                if (PartLevel(part) > 0) sb.Append("piece ").Append(part).Append(' ').Append(PartLevel(part)).Append('\n');
            return sb.ToString();
        }

        public static Arsenal Parse(string? text)
        {
            var arsenal = new Arsenal();
            // Lines with fewer than two tokens are skipped, and unknown keys fall through the
            // switch.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string[] p = raw.Trim().Split(' ');
                if (p.Length < 2) continue;
                switch (p[0])
                {
                    case "ferraille":
                        // Negative values become 0; a missing second number leaves Earned at 0.
                        if (int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
                            arsenal.Scrap = Math.Max(0, amount);
                        if (p.Length > 2 && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int earned))
                            arsenal.Earned = Math.Max(0, earned);
                        break;
                    case "emplacements":
                        if (int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slots))
                            arsenal.Slots = Math.Clamp(slots, StartSlots, MaxSlots);
                        break;
                    case "arme":
                        // The item value must be 1-8 to index _levels here, and the level is
                        // clamped to 0-3.
                        if (p.Length > 2 && Enum.TryParse<ItemType>(p[1], out var item) && (int)item > 0 && (int)item < arsenal._levels.Length
                            && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
                            arsenal._levels[(int)item] = Math.Clamp(level, 0, WeaponUpgrades.MaxLevel);
                        break;
                    case "nouvelle":
                        // Only the catalogue's extra weapons are accepted.
                        if (Enum.TryParse<ItemType>(p[1], out var extra) && Array.IndexOf(WeaponUpgrades.Extras, extra) >= 0)
                            arsenal._weapons.Add(extra);
                        break;
                    case "piece":
                        if (p.Length > 2 && Enum.TryParse<PartKind>(p[1], out var part) && Array.IndexOf(Parts.All, part) >= 0
                            && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int partLevel))
                            arsenal._parts[(int)part] = Math.Clamp(partLevel, 0, Parts.MaxLevel);
                        break;
                    case "reserve":
                        // Any value other than "oui" clears the flag.
                        arsenal.HasSecondItemSlot = p[1] == "oui";
                        break;
                    case "mod":
                        if (Enum.TryParse<ModKind>(p[1], out var mod) && Array.IndexOf(Mods.All, mod) >= 0)
                        {
                            arsenal._owned.Add(mod);
                            // Any third token marks the modifier equipped; equipping stops once
                            // Slots are full, and duplicate lines equip it once.
                            if (p.Length > 2 && arsenal._equipped.Count < arsenal.Slots && !arsenal._equipped.Contains(mod))
                                arsenal._equipped.Add(mod);   // keep what was saved, up to the available slots
                        }
                        break;
                }
            }
            // Fields missing from the text keep their defaults, so null or empty text gives a
            // fresh arsenal.
            return arsenal;
        }
    }
}
