/*
 * Links track themes to vehicle families. OfTheme looks a theme index up in a fixed table, and
 * Label gives each class its French display name.
 */
namespace ZaltaRel.Core
{
    public enum VehicleClass { Street, OffRoad, Snow, Toys, Fantasy, Extreme, Space }

    /// <summary>Grandes familles de véhicules, une par thème de circuit.</summary>
    public static class VehicleClasses
    {
        /// <summary>
        /// Any value outside the seven named classes, such as a cast integer, falls back to its
        /// enum name.
        /// </summary>
        public static string Label(VehicleClass vehicleClass) => vehicleClass switch
        {
            VehicleClass.Street => "Rue",
            VehicleClass.OffRoad => "Tout-terrain",
            VehicleClass.Snow => "Glisse",
            VehicleClass.Toys => "Jouets",
            VehicleClass.Fantasy => "Fantaisie",
            VehicleClass.Extreme => "Extrême",
            VehicleClass.Space => "Spatiale",
            _ => vehicleClass.ToString(),
        };

        /// <summary>
        /// The table is read by theme index, so the order of entries is the mapping. Its 21 entries
        /// cover themes 0 to 20: theme 3 gives Snow, and theme 17 gives Space.
        /// </summary>
        private static readonly VehicleClass[] ByTheme =
        {
            VehicleClass.Street,
            VehicleClass.OffRoad,
            VehicleClass.OffRoad,
            VehicleClass.Snow,
            VehicleClass.Street,
            VehicleClass.OffRoad,
            VehicleClass.Toys,
            VehicleClass.Street,
            VehicleClass.Street,
            VehicleClass.Fantasy,
            VehicleClass.Fantasy,
            VehicleClass.Toys,
            VehicleClass.Extreme,
            VehicleClass.Toys,
            VehicleClass.Extreme,
            VehicleClass.OffRoad,
            VehicleClass.Snow,
            VehicleClass.Space,
            VehicleClass.Space,
            VehicleClass.Space,
            VehicleClass.OffRoad,
        };

        /// <summary>Repli sûr : une rue ordinaire pour un indice hors plage.</summary>
        public static VehicleClass OfTheme(int theme) =>
            theme >= 0 && theme < ByTheme.Length ? ByTheme[theme] : VehicleClass.Street;
    }
}
