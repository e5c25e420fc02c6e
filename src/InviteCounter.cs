using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MultiplayerPlayerData = Il2CppSystem.Collections.Generic.List<MainMenuPlayerData>;

namespace MoreWizards;

/// <summary>
/// "2/6 wizards" below the Invite Friends button, shown whenever that button is enabled.
///
/// We just attach ourselves to the button's own transform: no need to find a canvas or worry about
/// resolution. The label is a child of the button with the plugin-configurable offset/size applied.
///
/// Counting: DifficultyPatches.QueryPlayerCount() gives the number of players; when it has none yet,
/// the count of the seat list the game just pushed is used instead. The label is refreshed after
/// SessionManager.AddPlayerData / RemovePlayerData / StopSession and the PlayerSeatUpdater updates.
/// </summary>
[HarmonyPatch]
internal static class InviteCounter
{
    private const string LabelName = "MoreWizards_InviteCounter";
    private static readonly Color OpenColor = new Color(0.85f, 0.95f, 1f, 1f);
    private static readonly Color FullColor = new Color(1f, 0.7f, 0.25f, 1f);
    private static TextMeshProUGUI? label;

    /// <summary>
    /// WasCollected catches an interop wrapper whose native object is already gone, which a plain
    /// null check can miss.
    /// </summary>
    private static bool LabelAlive => label != null && !label.WasCollected;

    // Create (or find) the label each time the Invite Friends button is enabled.
    [HarmonyPatch(typeof(InviteFriendsButton), nameof(InviteFriendsButton.OnEnable))]
    [HarmonyPostfix]
    private static void InviteButton_OnEnable(InviteFriendsButton __instance)
    {
        if (!Plugin.ShowInviteCounter.Value) return;
        try
        {
            EnsureLabel(__instance);
            Refresh();
        }
        catch (Exception e) { Plugin.Log.LogError($"Invite counter (create): {e}"); }
    }

    // These keep the label in sync while the screen is already open.
    [HarmonyPatch(typeof(PlayerSeatUpdater), nameof(PlayerSeatUpdater.UpdateSeats))]
    [HarmonyPostfix]
    private static void Seats_UpdateSeats(MultiplayerPlayerData? playerData)
    {
        int hint = 0;
        // Reading Count on the interop list can throw. The hint then stays 0, and Refresh falls
        // back on the clamp alone.
        try { if (playerData != null) hint = playerData.Count; } catch { }
        Refresh(hint);
    }

    // RefreshSeats is called without a list, so there's no hint to pass.
    [HarmonyPatch(typeof(PlayerSeatUpdater), nameof(PlayerSeatUpdater.RefreshSeats))]
    [HarmonyPostfix]
    private static void Seats_Refresh() => Refresh();

    [HarmonyPatch(typeof(SessionManager), nameof(SessionManager.AddPlayerData))]
    [HarmonyPostfix]
    private static void Session_Add() => Refresh();

    [HarmonyPatch(typeof(SessionManager), nameof(SessionManager.RemovePlayerData))]
    [HarmonyPostfix]
    private static void Session_Remove() => Refresh();

    [HarmonyPatch(typeof(SessionManager), nameof(SessionManager.StopSession))]
    [HarmonyPostfix]
    private static void Session_Stop() => Refresh();

    private static void EnsureLabel(InviteFriendsButton button)
    {
        // Reuse a label already under this button if it is still alive, rather than making a second one.
        var existing = button.transform.Find(LabelName);
        if (existing != null)
        {
            label = existing.GetComponent<TextMeshProUGUI>();
            // A found child whose component is dead falls through and a new label is built.
            if (LabelAlive) return;
        }

        var styleSource = button.GetComponentInChildren<TextMeshProUGUI>(true);
        // Any TMP text in the scene is used as a font source when the button has none of its own.
        if (styleSource == null) styleSource = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();

        var go = new GameObject(LabelName)
        {
            layer = button.gameObject.layer,
        };
        var labelRect = go.AddComponent<RectTransform>();
        // Parent BEFORE the TMP component is added.
        labelRect.SetParent(button.transform, false);
        // Stretched across the button's bottom edge with the pivot at the top, so the label hangs
        // below the button by the configured Y offset.
        labelRect.anchorMin = new Vector2(0f, 0f);
        labelRect.anchorMax = new Vector2(1f, 0f);
        labelRect.pivot = new Vector2(0.5f, 1f);
        labelRect.anchoredPosition = new Vector2(0f, Plugin.InviteCounterOffsetY.Value);
        labelRect.sizeDelta = new Vector2(160f, 40f);

        // A LayoutElement with ignoreLayout takes us out of any layout group on the button.
        var layoutElement = go.AddComponent<LayoutElement>();
        layoutElement.ignoreLayout = true;

        // Share the button label's own font asset, falling back to TMP's default font.
        var tmp = go.AddComponent<TextMeshProUGUI>();
        if (styleSource != null)
        {
            tmp.font = styleSource.font;
            tmp.fontSharedMaterial = styleSource.fontSharedMaterial;
        }
        else if (TMP_Settings.defaultFontAsset != null)
        {
            tmp.font = TMP_Settings.defaultFontAsset;
        }
        float fontSize = Plugin.InviteCounterFontSize.Value;
        // A size of zero or less means automatic: 0.8 of the button text, clamped to 18–40. Button
        // text of 30 gives 24, and 60 gives 40.
        if (fontSize <= 0f)
        {
            fontSize = styleSource != null
                ? Mathf.Clamp(styleSource.fontSize * 0.8f, 18f, 40f)
                : 26f;
        }
        tmp.fontSize = fontSize;
        tmp.alignment = TextAlignmentOptions.Top;
        // No wrapping; long text overflows.
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.richText = true;
        // The label won't swallow clicks aimed at the button.
        tmp.raycastTarget = false;
        tmp.color = OpenColor;

        label = tmp;
        Plugin.Log.LogInfo($"Invite counter attached to '{button.gameObject.name}'.");
    }

    private static void Refresh(int hint = 0)
    {
        if (!LabelAlive) return;
        try
        {
            if (!Plugin.ShowInviteCounter.Value)
            {
                label!.gameObject.SetActive(false);
                return;
            }

            int max    = Plugin.MaxPlayers.Value;
            int joined = DifficultyPatches.QueryPlayerCount();
            // When the game reports no players yet, the seat-list count passed in is used instead.
            if (joined <= 0) joined = hint;
            // The count is clamped so it shows at least yourself and never more than the maximum.
            // With max 6, a 0 becomes 1 and a 9 becomes 6.
            joined = Mathf.Clamp(joined, 1, max);

            // With max 6 and 2 joined, this reads "4 invites left". At 0 remaining it switches to
            // "lobby full" in the warning colour.
            int remaining = max - joined;
            if (remaining > 0)
            {
                label!.text = $"<b>{joined}/{max}</b> wizards  •  {remaining} invite{(remaining == 1 ? "" : "s")} left";
                label.color = OpenColor;
            }
            else
            {
                label!.text = $"<b>{joined}/{max}</b> wizards  •  lobby full";
                label.color = FullColor;
            }

            // Make sure the label is shown when the counter is enabled.
            if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        }
        catch (Exception e) { Plugin.Log.LogError($"Invite counter (refresh): {e}"); }
    }
}
