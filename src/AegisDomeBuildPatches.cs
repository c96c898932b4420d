using HarmonyLib;
using UnityEngine;

namespace AegisDome
{
    /// <summary>
    /// Hands a finished hammer placement on to SafeZoneManager, which plays the runestone's sound
    /// where it was placed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class AegisDomeBuildPatches
    {
        [HarmonyPostfix]
        private static void PlacePiece_Postfix(Piece piece, Vector3 pos)
        {
            SafeZoneManager.Player_PlacePiece_Postfix(piece, pos);
        }
    }
}
