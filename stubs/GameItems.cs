// Stand-in for the game's item, inventory, crafting and building classes (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
using UnityEngine;

public class ItemDrop : MonoBehaviour { }
public class Inventory { }
public class ObjectDB : MonoBehaviour { }
public class Recipe : ScriptableObject { }
public class Piece : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class DropTable { }
public class ItemStand : MonoBehaviour { }
public class ArmorStand : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
