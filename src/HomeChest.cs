namespace BackroomsLevel0;

/// <summary>The kinds of home chest of drawers that FeatureFactory builds: a two-drawer
/// nightstand, a three-drawer dresser and a five-drawer tall chest.</summary>
internal enum HomeChest { Nightstand, Dresser, TallChest }
