// Stand-in for the game's network layer (one process plays the listen host) (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
using UnityEngine;

public class ZNet : MonoBehaviour { }
public class ZNetPeer { }
public class ZRpc { }
public class ZRoutedRpc { }
public class ZPackage { }
public class ZDO { }
public struct ZDOID { }
public class ZNetView : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
