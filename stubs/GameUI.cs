// Stand-in for the game's interface, input, text and sound classes (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
using UnityEngine;

public class InventoryGui : MonoBehaviour { }
public class InventoryGrid : MonoBehaviour { }
public class Hud : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class Minimap : MonoBehaviour { }
public class Terminal : MonoBehaviour { }
public class Chat : Terminal { }
public class UITooltip : MonoBehaviour { }
public class Menu : MonoBehaviour { }
public class MessageHud : MonoBehaviour { }
public class HotkeyBar : MonoBehaviour { }
public class TextInput : MonoBehaviour { }
public static class ZInput { }
public class Localization { }
public class GameCamera : MonoBehaviour { }
public class AudioMan : MonoBehaviour { }
public class MusicMan : MonoBehaviour { }
