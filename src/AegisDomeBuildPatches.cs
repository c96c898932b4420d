using HarmonyLib;

namespace AegisDome
{
    /// <summary>
    /// Hands a finished hammer placement on to SafeZoneManager, which plays the runestone's sound.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class AegisDomeBuildPatches
    {
        [HarmonyPostfix]
        private static void PlacePiece_Postfix(Piece piece)
        {
            SafeZoneManager.Player_PlacePiece_Postfix(piece);
        }
    }
}
