// Stand-in for the game's characters and combat classes (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class HitData { }
public class Attack { }
public class Skills : MonoBehaviour { }
public class StatusEffect : ScriptableObject { }
public class SE_Wet : StatusEffect { }
public class SE_Rested : StatusEffect { }
public class Tameable : MonoBehaviour { }
public class MonsterAI : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class SpawnAbility : MonoBehaviour { }
public class Projectile : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public enum VisSlot { }
