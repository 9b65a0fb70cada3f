using Unity.Netcode;
using ZaltaRel.Core;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Un joueur de la partie en réseau, tel que la liste de l'hôte le montre : son poste
    /// (0 = l'hôte), sa place sur ce poste, sa voiture, son nom, sa peinture, son chargement
    /// et s'il est prêt.
    /// </summary>
    /// <remarks>
    /// Sur le fil, dans cet ordre : place (byte), voiture, nom, peinture (int),
    /// chargement (<see cref="Loadout.Encode"/>), prêt (bool). Le poste n'y est pas : le
    /// lecteur le connaît (l'expéditeur d'un bonjour, ou l'entier écrit devant dans la liste).
    /// </remarks>
    public readonly struct NetPlayer
    {
        public readonly ulong ClientId;
        public readonly int Slot;
        public readonly string CarId;
        public readonly string Name;
        public readonly int Livery;
        public readonly Loadout Loadout;
        public readonly bool Ready;

        public NetPlayer(ulong clientId, int slot, string carId, string name, int livery, Loadout loadout, bool ready)
        {
            ClientId = clientId;
            Slot = slot;
            CarId = carId;
            Name = name;
            Livery = livery;
            Loadout = loadout;
            Ready = ready;
        }

        public void Write(FastBufferWriter writer)
        {
            writer.WriteValueSafe((byte)Slot);
            writer.WriteValueSafe(CarId ?? "");
            writer.WriteValueSafe(Name ?? "");
            writer.WriteValueSafe(Livery);
            writer.WriteValueSafe(Loadout.Encode());
            writer.WriteValueSafe(Ready);
        }

        public static NetPlayer Read(FastBufferReader reader, ulong clientId)
        {
            reader.ReadValueSafe(out byte slot);
            reader.ReadValueSafe(out string carId);
            reader.ReadValueSafe(out string name);
            reader.ReadValueSafe(out int livery);
            reader.ReadValueSafe(out string loadout);
            reader.ReadValueSafe(out bool ready);
            return new NetPlayer(clientId, slot, carId, name, livery, Loadout.Decode(loadout), ready);
        }
    }
}
