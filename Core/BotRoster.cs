/*
 * Holds the fixed cast of bot characters and draws from it. Find looks a character up by exact
 * name. Pick makes a seeded draw of a field, with a given nemesis first and numbered copies as
 * padding. The two NemesisFor overloads choose a nemesis from a seed or from a cup title. Each
 * choice depends on its seed or title and on the order of All.
 */
using System.Collections.Generic;

namespace ZaltaRel.Core
{
    public sealed class BotCharacter
    {
        public readonly string Name;
        public readonly string CarId;
        public readonly int Livery;
        public readonly BotTrait Trait;
        public readonly string Taunt;

        public BotCharacter(string name, string carId, int livery, BotTrait trait, string taunt)
        {
            Name = name;
            CarId = carId;
            Livery = livery;
            Trait = trait;
            Taunt = taunt;
        }

        public override string ToString() => Name;
    }

    public static class BotRoster
    {
        /// <summary>
        /// Exact, case-sensitive match, first hit wins; numbered copies made by Pick are not in
        /// All, so their names give null, as does a null name.
        /// </summary>
        public static BotCharacter Find(string name)
        {
            foreach (var c in All)
                if (c.Name == name) return c;
            return null;
        }

        // Draws `count` distinct characters (the nemesis first, if given); once the
        // cast runs out, numbered copies fill the rest.
        public static List<BotCharacter> Pick(uint seed, int count, BotCharacter nemesis = null)
        {
            var pool = new List<BotCharacter>(All);
            var chosen = new List<BotCharacter>();
            // Remove matches by reference because BotCharacter does not override Equals, so a
            // nemesis that is not one of the All instances, such as a numbered copy, is left out.
            // It is added before count is checked, so a count of 0 still returns it.
            if (nemesis != null && pool.Remove(nemesis)) chosen.Add(nemesis);

            var rng = Rng.For(seed, "ecurie");
            while (chosen.Count < count && pool.Count > 0)
            {
                // Each drawn character leaves the pool, so none appears twice.
                int i = rng.NextInt(0, pool.Count);
                chosen.Add(pool[i]);
                pool.RemoveAt(i);
            }

            // Padding starts at 2 because the originals count as the first instance. With count 16
            // and 14 characters, the first two entries of All are added with " 2", keeping car,
            // livery, trait and taunt.
            int instance = 2;
            while (chosen.Count < count)
            {
                foreach (var c in All)
                {
                    if (chosen.Count >= count) break;
                    chosen.Add(new BotCharacter($"{c.Name} {instance}", c.CarId, c.Livery, c.Trait, c.Taunt));
                }
                instance++;
            }
            return chosen;
        }

        public static BotCharacter NemesisFor(uint seed)
        {
            return All[Rng.For(seed, "nemesis").NextInt(All.Length)];
        }

        // The same cup title always draws the same nemesis.
        public static BotCharacter NemesisFor(string cupTitle)
        {
            // A fixed seed with the title as label ties the pick to the title alone; a null title
            // is treated as an empty one, and the modulo keeps the index within All.
            return All[(int)(Rng.For(0x4e454d45UL, cupTitle ?? "").NextUInt() % (uint)All.Length)];
        }

        /// <summary>
        /// Order matters: both NemesisFor overloads index into this array, and Pick's padding walks
        /// it front to back.
        /// </summary>
        public static readonly BotCharacter[] All = new[]
        {
            new BotCharacter("Gégé la Fusée", "fusee", 3, BotTrait.Speedster, "Tu vas voir mes feux arrière !"),
            new BotCharacter("Lulu Dérapage", "coupe", 6, BotTrait.Drifter, "Les virages, c'est mon jardin."),
            new BotCharacter("Tonton Missile", "belier", 7, BotTrait.Brawler, "J'ai un missile avec ton nom dessus."),
            new BotCharacter("Mamie Prudence", "citadine", 13, BotTrait.Careful, "Doucement mais sûrement, mon petit."),
            new BotCharacter("Capitaine Klaxon", "pickup", 4, BotTrait.Brawler, "Pouet pouet, poussez-vous !"),
            new BotCharacter("Zézette Zigzag", "equilibree", 1, BotTrait.Drifter, "Attrape-moi si tu peux !"),
            new BotCharacter("Bébert Bouclier", "belier", 2, BotTrait.Careful, "Même pas mal."),
            new BotCharacter("Momo Mécano", "equilibree", 9, BotTrait.Steady, "Elle tourne comme une horloge."),
            new BotCharacter("Fifi Farceuse", "citadine", 5, BotTrait.Prankster, "Attention où tu mets les roues…"),
            new BotCharacter("Rocky Raclette", "pickup", 12, BotTrait.Speedster, "Ça va fondre !"),
            new BotCharacter("Nina Néon", "coupe", 15, BotTrait.Drifter, "Je brille, tu pâlis."),
            new BotCharacter("Paulo Pétard", "fusee", 10, BotTrait.Prankster, "Surprise derrière toi !"),
            new BotCharacter("Dédé Diesel", "pickup", 8, BotTrait.Steady, "Lentement, mais jusqu'au bout."),
            new BotCharacter("Suzie Sprint", "fusee", 11, BotTrait.Speedster, "Déjà arrivée !"),
        };
    }
}
