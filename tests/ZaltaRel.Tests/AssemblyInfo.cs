// Le moteur de remplacement est un état global (objets, temps, scènes) : les tests passent un à un.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZaltaRel.Tests
{
    static class FreshData
    {
        // Chaque passage des tests a son propre dossier de données : rien n'y reste d'une partie jouée.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Use() => UnityEngine.Application.persistentDataPath =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zaltarel-tests", System.Guid.NewGuid().ToString("N"));
    }
}
