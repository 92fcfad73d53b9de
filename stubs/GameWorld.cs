// Stand-in for the game's world objects and helpers (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
using UnityEngine;

public class Heightmap : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public struct Vector2i { }
public class TreeLog : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class FishingFloat : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Game : MonoBehaviour { }
public static class Utils { }
