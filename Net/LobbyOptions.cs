using Unity.Netcode;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Les options de la partie que l'hôte choisit au salon et que chacun voit : nombre de
    /// tours, objets, bots pour compléter la grille, armes égales. Une structure : la session
    /// part de <c>default</c> (rien de choisi encore) et l'écrit telle quelle.
    /// </summary>
    public struct LobbyOptions
    {
        public int Laps;
        public bool Items;
        public bool FillWithBots;
        public bool EqualWeapons;

        public bool Same(LobbyOptions other)
            => Laps == other.Laps && Items == other.Items && FillWithBots == other.FillWithBots && EqualWeapons == other.EqualWeapons;

        /// <summary>Sur le fil : tours (byte), objets, bots, armes égales (bool).</summary>
        public void Write(FastBufferWriter writer)
        {
            writer.WriteValueSafe((byte)Laps);
            writer.WriteValueSafe(Items);
            writer.WriteValueSafe(FillWithBots);
            writer.WriteValueSafe(EqualWeapons);
        }

        public static LobbyOptions Read(FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte laps);
            reader.ReadValueSafe(out bool items);
            reader.ReadValueSafe(out bool bots);
            reader.ReadValueSafe(out bool equal);
            return new LobbyOptions { Laps = laps, Items = items, FillWithBots = bots, EqualWeapons = equal };
        }
    }
}
