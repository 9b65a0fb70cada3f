/*
 * Enumerations a TrackTheme picks per circuit: car rendering, roadside animals and decor. The
 * numbers are explicit because Unity saves serialized enum fields as their integer, so renumbering
 * would change what stored assets load.
 */
namespace ZaltaRel.Track
{
    /// <summary>Rendu des voitures.</summary>
    public enum CarLook
    {
        /// <summary>
        /// Zero is the value a new theme starts with, because its enum fields have no initializer.
        /// </summary>
        Original = 0,
        Toon = 1,
    }

    /// <summary>Bêtes au bord de la route.</summary>
    public enum CowStyle
    {
        Cow = 0,
        Zebra = 1,
        Penguin = 2,
        Droid = 3,
        Astronaut = 4,
        Deer = 5,
    }

    /// <summary>Style du décor autour de la piste.</summary>
    public enum DecorStyle
    {
        None = 0,
        NeonCity = 1,
        Countryside = 2,
        Desert = 3,
        Snow = 4,
        Docks = 5,
        Beach = 6,
        Toyroom = 7,
        Japan = 8,
        Highway = 9,
        Clouds = 10,
        Castle = 11,
        Computer = 12,
        Volcano = 13,
        Pinball = 14,
        Underwater = 15,
        Savanna = 16,
        Icefield = 17,
        SciFi = 18,
        Space = 19,
        Moon = 20,
        Forest = 21,
    }
}
