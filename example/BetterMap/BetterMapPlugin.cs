// A stand-in for another map mod, loaded beside Mappy so that its conflict warning can be seen.
using BepInEx;

namespace BetterMap;

[BepInPlugin("BetterMap", "BetterMap", "1.0.0")]
public class BetterMapPlugin : BaseUnityPlugin { }
