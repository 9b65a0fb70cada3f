/*
 * Six lobby stages, each pinned to an explicit integer value.
 */
namespace ZaltaRel.UI
{
    public enum LobbyStage
    {
        Home = 0,
        Garage = 1,
        Options = 2,
        Campaign = 3,
        Cups = 4,
        Workshop = 5,
    }
}
