/*
 * Draws an overhead health bar, with the boss name and remaining percentage, above each live end
 * boss on one shared screen-space canvas. Update runs Scan every half second. Scan finds the
 * objective, takes the boss name from its typed container, collects live EnemyHealthContainers
 * whose owning NetworkObject carries that name, and creates or destroys bars to match. Place then
 * runs every frame while any bar exists: it projects each boss's head height to the screen and
 * sizes the fill and label from current and maximum health.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace MoreWizards;

// Overhead health bars for the end boss(es).
//
// Boss detection stays IL2CPP-safe: EndBossObjective exposes a typed bossHealthContainer,
// which names the boss. The list of live bosses is gathered with
// FindObjectsOfType<EnemyHealthContainer> (a typed generic that unwraps) and filtered by
// owner name, instead of walking the objective's own collections.
public class BossBars : MonoBehaviour
{
    /// <summary>
    /// Base pixel sizes at a 1080-pixel-high screen; Place multiplies them by the screen-height
    /// scale.
    /// </summary>
    private const float Width = 160f, Height = 12f;

    private sealed class Bar
    {
        public HealthContainer Health;
        public NetworkObject Obj;
        public RectTransform Root, Fill;
        public TextMeshProUGUI Label;
        /// <summary>
        /// World-space height above the NetworkObject's position where the bar sits, measured once
        /// by HeadHeight.
        /// </summary>
        public float Top;
    }

    private GameObject canvasGo;
    private EndBossObjective objective;
    private string bossName = "";
    /// <summary>
    /// Latches true once two bosses are seen and resets only when none are live, so a last survivor
    /// keeps its bar even with single-boss bars turned off.
    /// </summary>
    private bool multi;
    private float nextScan, nextErrorLog;
    /// <summary>
    /// Keyed by the container's native pointer, so repeated scans map the same container to the
    /// same bar instead of creating a duplicate.
    /// </summary>
    private readonly Dictionary<IntPtr, Bar> bars = new Dictionary<IntPtr, Bar>();

    public BossBars(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// The cast to object avoids Unity's overloaded equality, so a null reference, a collected
    /// wrapper and a destroyed object all count as not alive.
    /// </summary>
    private static bool Alive(UnityEngine.Object o) =>
        (object)o != null && !o.WasCollected && o != null;

    private void Update()
    {
        try
        {
            // With the setting off, bars are cleared on every frame rather than only hidden.
            if (!Plugin.OverheadHealthBars.Value) { ClearAll(); return; }
            // Unscaled time keeps scanning going while the game's time scale is zero.
            if (Time.unscaledTime >= nextScan) { nextScan = Time.unscaledTime + 0.5f; Scan(); }
            if (bars.Count > 0) Place();
        }
        catch (Exception ex)
        {
            // After an error is logged, further errors are dropped for ten seconds.
            if (Time.unscaledTime < nextErrorLog) return;
            nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Boss bars: {ex}");
        }
    }

    private static NetworkObject OwnerObject(Component c)
    {
        // A lookup failure returns null, which NameOf turns into an empty name.
        try { return c.GetComponentInParent<NetworkObject>(); } catch { return null; }
    }

    private static string NameOf(Component c)
    {
        var net = OwnerObject(c);
        // Stripping "(Clone)" lets spawned copies match the name, so "Boss(Clone)" and "Boss"
        // compare equal.
        try { return net == null ? "" : net.gameObject.name.Replace("(Clone)", "").Trim(); } catch { return ""; }
    }

    // A container counts as a boss only while alive (active + not zero-health).
    private static bool AliveBoss(HealthContainer c) =>
        Alive(c) && c.gameObject.activeInHierarchy && !c.IsHealthZero();

    private void Scan()
    {
        // The objective is searched for only after the cached one is lost; if none is found, all
        // bars and the name are reset.
        if (!Alive(objective))
        {
            objective = UnityEngine.Object.FindObjectOfType<EndBossObjective>();
            if (!Alive(objective)) { ClearAll(); bossName = ""; multi = false; return; }
        }

        // Name the boss from its typed container.
        var typedBoss = objective.bossHealthContainer;
        if (Alive(typedBoss))
        {
            var n = NameOf(typedBoss);
            // A dead or unnamed typed container leaves the previous name in place, so matching
            // continues with the last known name.
            if (!string.IsNullOrEmpty(n)) bossName = n;
        }
        if (string.IsNullOrEmpty(bossName)) return;

        // Live boss containers by name (may be none during spawn/teardown windows).
        var live = new List<EnemyHealthContainer>();
        foreach (var c in UnityEngine.Object.FindObjectsOfType<EnemyHealthContainer>())
            if (AliveBoss(c) && NameOf(c) == bossName) live.Add(c);

        // Two live bosses set multi; one live boss leaves it unchanged; zero live bosses clear it.
        if (live.Count >= 2) multi = true; else if (live.Count == 0) multi = false;
        bool want = multi || (Plugin.OverheadBarsForSingleBoss.Value && live.Count > 0);

        // Cull bars of bosses that are gone / no longer a boss.
        var gone = new List<IntPtr>();
        // A bar is culled when bars are not wanted, its boss died, or its container is no longer
        // in this scan's live list.
        foreach (var kv in bars)
            if (!want || !AliveBoss(kv.Value.Health)
                || !live.Exists(l => l.Pointer == kv.Key)) gone.Add(kv.Key);
        foreach (var k in gone)
        {
            // Destroying the root also removes its fill and label children.
            if (Alive(bars[k].Root)) UnityEngine.Object.Destroy(bars[k].Root.gameObject);
            bars.Remove(k);
        }
        if (!want) return;

        foreach (var c in live)
            if (!bars.ContainsKey(c.Pointer)) Create(c);
    }

    private void EnsureCanvas()
    {
        if (Alive(canvasGo)) return;
        canvasGo = new GameObject("MoreWizards_BossBars");
        // The canvas survives scene loads; EnsureCanvas rebuilds it whenever it has been
        // destroyed.
        UnityEngine.Object.DontDestroyOnLoad(canvasGo);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = -1;
    }

    private void Create(EnemyHealthContainer c)
    {
        EnsureCanvas();
        var net = OwnerObject(c);
        if (net == null) return;

        var root = new GameObject("BossBar").AddComponent<RectTransform>();
        root.SetParent(canvasGo.transform, false);
        // Bottom-left anchors make anchoredPosition equal screen pixels, and the bottom-centre
        // pivot centres the bar just above the projected point.
        root.anchorMin = root.anchorMax = Vector2.zero;
        root.pivot = new Vector2(0.5f, 0f);

        var bg = root.gameObject.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.65f);
        bg.raycastTarget = false;

        var fill = new GameObject("Fill").AddComponent<RectTransform>();
        fill.SetParent(root, false);
        // The fill is pinned to the left edge at full height with 2-pixel insets, so Place only
        // has to set its width.
        fill.anchorMin = new Vector2(0f, 0f);
        fill.anchorMax = new Vector2(0f, 1f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.offsetMin = new Vector2(2f, 2f);
        fill.offsetMax = new Vector2(2f, -2f);
        var fillImg = fill.gameObject.AddComponent<Image>();
        fillImg.color = new Color(0.860f, 0.160f, 0.160f, 0.95f);
        fillImg.raycastTarget = false;

        // Boss name + remaining-HP % above the bar (TextMeshPro, matching the game's own
        // floating text). Found in the live scene since it's not ours to ship.
        TextMeshProUGUI label = null;
        // The font is borrowed from any text already in the scene; if there is none, the label
        // stays null and Place skips it.
        var sample = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
        if (sample != null)
        {
            label = new GameObject("Name").AddComponent<TextMeshProUGUI>();
            label.rectTransform.SetParent(root, false);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            label.rectTransform.pivot = new Vector2(0.5f, 0f);
            label.rectTransform.anchoredPosition = new Vector2(0f, 2f);
            label.rectTransform.sizeDelta = new Vector2(320f, 24f);
            label.font = sample.font;
            label.alignment = TextAlignmentOptions.Bottom;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.color = Color.white;
            label.outlineWidth = 0.2f;
            label.outlineColor = new Color32(0, 0, 0, 220);
        }

        // Head-top height, measured once when the bar is created.
        bars[c.Pointer] = new Bar { Health = c, Obj = net, Root = root, Fill = fill, Label = label,
            Top = HeadHeight(net) };
    }

    /// <summary>
    /// Uses the highest top of the enabled, non-particle renderers, relative to the object's
    /// position. The result is accepted only between 0.5 and 40 units, otherwise 4 is used, so feet
    /// at y 10 and a top at 13 give 3 plus the configured extra height.
    /// </summary>
    private static float HeadHeight(NetworkObject obj)
    {
        float top = 4f;
        try
        {
            float feetY = obj.transform.position.y;
            float max = float.MinValue;
            foreach (var r in obj.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                if (r.GetIl2CppType().Name.Contains("Particle")) continue;
                max = Mathf.Max(max, r.bounds.max.y);
            }
            if (max > feetY + 0.5f && max < feetY + 40f) top = max - feetY;
        }
        catch { }
        return top + Plugin.OverheadBarExtraHeight.Value;
    }

    private void Place()
    {
        var cam = Camera.main;
        if (cam == null) return;
        // Screen height 2160 gives a scale of 2, while 480 gives 0.44, which is raised to the 0.5
        // floor.
        float scale = Mathf.Max(0.5f, Screen.height / 1080f);

        foreach (var b in bars.Values)
        {
            if (!Alive(b.Root) || !Alive(b.Obj)) continue;
            Vector3 s = cam.WorldToScreenPoint(b.Obj.transform.position + Vector3.up * b.Top);
            // A positive z means the point is in front of the camera; a 100-pixel margin keeps
            // bars visible just past the screen edges.
            bool onScreen = s.z > 0f && s.x > -100f && s.x < Screen.width + 100f
                            && s.y > -100f && s.y < Screen.height + 100f;
            if (b.Root.gameObject.activeSelf != onScreen) b.Root.gameObject.SetActive(onScreen);
            if (!onScreen) continue;

            b.Root.anchoredPosition = new Vector2(s.x, s.y);
            b.Root.sizeDelta = new Vector2(Width * scale, Height * scale);
            float max = 0f, cur = 0f;
            // If health cannot be read, both values stay 0 and the bar shows empty.
            try { max = b.Health.MaxHealth; cur = b.Health.CurrentHealth; } catch { }
            float frac = max > 0 ? Mathf.Clamp01(cur / max) : 0f;
            // At scale 1 and half health the width is (160 − 4) × 0.5 = 78 pixels; the −4 height
            // keeps the 2-pixel top and bottom insets.
            b.Fill.sizeDelta = new Vector2((Width * scale - 4f) * frac, -4f);

            // Boss name + remaining-HP %, above the bar (follows it).
            if (b.Label != null)
            {
                b.Label.fontSize = 15f * scale;
                b.Label.rectTransform.sizeDelta = new Vector2(320f * scale, 24f * scale);
                // Rounding up keeps any remaining health at least 1%, so a fraction of 0.001 shows
                // as 1%.
                var text = $"{bossName}  {Mathf.CeilToInt(frac * 100f)}%";
                // The text is assigned only when it changes, which avoids rebuilding the text mesh
                // on every frame.
                if (b.Label.text != text) b.Label.text = text;
            }
        }
    }

    private void ClearAll()
    {
        foreach (var b in bars.Values)
            if (Alive(b.Root)) UnityEngine.Object.Destroy(b.Root.gameObject);
        bars.Clear();
    }
}
