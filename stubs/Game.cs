// Stand-in for the game's own classes (the global namespace of the game assembly). Each class
// holds only the members the mod reads, writes, calls or patches; no game logic is rebuilt.
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class ItemDrop : MonoBehaviour { }
public class Inventory { }
public class InventoryGui : MonoBehaviour { }
public class InventoryGrid : MonoBehaviour { }
public class HitData { }
public class ObjectDB : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class ZNet : MonoBehaviour { }
public class ZNetPeer { }
public class ZRpc { }
public class ZRoutedRpc { }
public class ZPackage { }
public class ZDO { }
public struct ZDOID { }
public class ZNetView : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class Attack { }
public class UITooltip : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Heightmap : MonoBehaviour { }
public class Skills : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class Hud : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public struct Vector2i { }
public class Minimap : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class ArmorStand : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class FishingFloat : MonoBehaviour { }
public class Terminal : MonoBehaviour { }
public class Chat : Terminal { }
public class Tameable : MonoBehaviour { }
public class MonsterAI : MonoBehaviour { }
public class StatusEffect : ScriptableObject { }
public class SE_Wet : StatusEffect { }
public class SE_Rested : StatusEffect { }
public class Recipe : ScriptableObject { }
public class Projectile : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class MusicMan : MonoBehaviour { }
public class AudioMan : MonoBehaviour { }
public class HotkeyBar : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class SpawnAbility : MonoBehaviour { }
public class Game : MonoBehaviour { }
public class GameCamera : MonoBehaviour { }
public class Menu : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class DropTable { }
public class TextInput : MonoBehaviour { }
public static class ZInput { }
public class Localization { }
public class MessageHud : MonoBehaviour { }
public static class Utils { }
public enum VisSlot { }
