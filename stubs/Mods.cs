// Stand-ins for other code the mod names: the Localizer library (LocalizationManager), the
// platform layer (Splatform) and the optional archer mod's quiver API (Vikings_Archer).
namespace LocalizationManager { public static class Localizer { } }
namespace Splatform { }
namespace Vikings_Archer { public static class VikingsArcherQuiverAPI { } }
