// Le moteur de remplacement est un état global (objets, temps, scènes) : les tests passent un à un.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
