using System.Collections.Generic;
using Unity.Netcode;
using ZaltaRel.Core;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Le départ que l'hôte diffuse : le circuit (son code), les règles, le réglage du champ
    /// et la grille, numérotée par l'hôte, que chaque poste aligne à l'identique.
    /// </summary>
    /// <remarks>
    /// Sur le fil, dans cet ordre : code du circuit, tours (int), compte à rebours, délai
    /// après la première arrivée (float), taille de grille (int), objets (bool), réglage
    /// (niveau byte, niveau des bots float, coup de pouce bool, puissance float), puis la
    /// grille : un byte de nombre et, pour chacun, id (short), bot (bool), poste (ulong),
    /// place (sbyte), nom, voiture, peinture (int), chargement.
    /// </remarks>
    public sealed class RaceStartInfo
    {
        public string SeedCode;
        public int Laps;
        public float CountdownSeconds;
        public float FinishTimeoutSeconds;
        public int GridSize;
        public bool Items;
        public RaceTuning Tuning = RaceTuning.Default;
        public List<RosterEntry> Grid = new List<RosterEntry>();

        public void Write(FastBufferWriter writer)
        {
            writer.WriteValueSafe(SeedCode ?? "");
            writer.WriteValueSafe(Laps);
            writer.WriteValueSafe(CountdownSeconds);
            writer.WriteValueSafe(FinishTimeoutSeconds);
            writer.WriteValueSafe(GridSize);
            writer.WriteValueSafe(Items);
            writer.WriteValueSafe((byte)Tuning.Level);
            writer.WriteValueSafe(Tuning.BotLevel);
            writer.WriteValueSafe(Tuning.HumanCatchUp);
            writer.WriteValueSafe(Tuning.Power);
            writer.WriteValueSafe((byte)Grid.Count);
            foreach (var entry in Grid)
            {
                writer.WriteValueSafe((short)entry.Id.Value);
                writer.WriteValueSafe(entry.IsBot);
                writer.WriteValueSafe(entry.ClientId);
                writer.WriteValueSafe((sbyte)entry.LocalSlot);
                writer.WriteValueSafe(entry.Name ?? "");
                writer.WriteValueSafe(entry.CarId ?? "");
                writer.WriteValueSafe(entry.Livery);
                writer.WriteValueSafe(entry.Loadout.Encode());
            }
        }

        public static RaceStartInfo Read(FastBufferReader reader)
        {
            var info = new RaceStartInfo();
            reader.ReadValueSafe(out info.SeedCode);
            reader.ReadValueSafe(out info.Laps);
            reader.ReadValueSafe(out info.CountdownSeconds);
            reader.ReadValueSafe(out info.FinishTimeoutSeconds);
            reader.ReadValueSafe(out info.GridSize);
            reader.ReadValueSafe(out info.Items);
            reader.ReadValueSafe(out byte level);
            reader.ReadValueSafe(out float botLevel);
            reader.ReadValueSafe(out bool catchUp);
            reader.ReadValueSafe(out float power);
            info.Tuning = new RaceTuning((DifficultyLevel)level, botLevel, catchUp, power);
            reader.ReadValueSafe(out byte count);
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out short id);
                reader.ReadValueSafe(out bool bot);
                reader.ReadValueSafe(out ulong client);
                reader.ReadValueSafe(out sbyte slot);
                reader.ReadValueSafe(out string name);
                reader.ReadValueSafe(out string car);
                reader.ReadValueSafe(out int livery);
                reader.ReadValueSafe(out string loadout);
                info.Grid.Add(new RosterEntry(new ParticipantId(id), bot, client, slot, name, car, livery, Loadout.Decode(loadout)));
            }
            return info;
        }
    }
}
