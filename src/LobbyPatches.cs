using System;
using System.Collections.Generic;
using Cinemachine;
using HarmonyLib;
using UnityEngine;

namespace MoreWizards;

/// <summary>
/// Gives the main-menu lobby a seat, and a seat camera, for every wizard up to MaxPlayers: each extra
/// seat is a copy of the seat SeatLayout plans it from, put where SeatLayout places it.
/// </summary>
[HarmonyPatch]
internal static class LobbyPatches
{
    [HarmonyPatch(typeof(PlayerSeatUpdater), nameof(PlayerSeatUpdater.Awake))]
    [HarmonyPostfix]
    private static void Seats_Awake(PlayerSeatUpdater __instance)
    {
        try
        {
            var seats = __instance.seats;
            if (seats == null) return;
            var originals = new Transform[seats.Length];
            for (int i = 0; i < originals.Length; i++) originals[i] = seats[i];
            // Planning for no extra seats clears the placements, so no stale plan reaches the cameras.
            SeatLayout.Plan(originals, Plugin.MaxPlayers.Value - originals.Length);
            if (SeatLayout.Placements.Count == 0) return;

            var all = new List<Transform>(originals);
            foreach (var p in SeatLayout.Placements)
            {
                var source = originals[p.Source];
                var seat = UnityEngine.Object.Instantiate(source, source.parent);
                SeatLayout.Place(seat, source, p);
                all.Add(seat);
            }
            __instance.seats = all.ToArray();
            Plugin.Log.LogInfo($"Lobby: {originals.Length} seats + {SeatLayout.Placements.Count} extra ({SeatLayout.UsedLayout}).");
        }
        catch (Exception e) { Plugin.Log.LogError($"Lobby seats: {e}"); }
    }

    [HarmonyPatch(typeof(MainMenuCameraController), nameof(MainMenuCameraController.Awake))]
    [HarmonyPostfix]
    private static void Cameras_Awake(MainMenuCameraController __instance)
    {
        try
        {
            var cameras = __instance.seatCameras;
            if (cameras == null || SeatLayout.Placements.Count == 0) return;
            var all = new List<CinemachineVirtualCamera>(cameras);
            // One copy of the source seat's camera per placement, after the originals and in order.
            foreach (var p in SeatLayout.Placements)
            {
                if (p.Source >= cameras.Length || cameras[p.Source] == null) break;
                all.Add(UnityEngine.Object.Instantiate(cameras[p.Source], cameras[p.Source].transform.parent));
            }
            __instance.seatCameras = all.ToArray();
            SeatLayout.PlaceCameras(__instance);
        }
        catch (Exception e) { Plugin.Log.LogError($"Lobby cameras: {e}"); }
    }
}
