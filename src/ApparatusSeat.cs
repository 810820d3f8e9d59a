using UnityEngine;

namespace BackroomsLevel0;

/// Sits over the apparatus cradle and looks for an apparatus nobody holds within 6 m of it. When it finds
/// one it moves it up or down so its body's bottom sits just under the pad, and turns itself off a few
/// seconds later. If nothing turns up for three minutes it logs the apparatus it can see.
sealed class ApparatusSeat : MonoBehaviour
{
    const float Search = 6f, GiveUp = 180f, Watch = 5f, CheckEvery = 0.5f;

    void Start()
    {
        started = Time.time;
    }

    void Update()
    {
        if (Time.time < next) { return; }
        next = Time.time + CheckEvery;
        // Once seated, the check keeps running for Watch seconds so the apparatus is re-seated if
        // something else moves it, then the component turns itself off.
        if (seatedAt >= 0f && Time.time - seatedAt > Watch) { enabled = false; return; }
        // The dump is only made after GiveUp seconds without a seat. Resetting started afterwards
        // re-arms the timer, but loggedMissing keeps the warning to once.
        bool dump = seatedAt < 0f && Time.time - started > GiveUp;
        LungProp best = null;
        float bestR = Search;
        string seen = "";
        foreach (var lp in FindObjectsOfType<LungProp>())
        {
            if (lp == null || lp.isHeld || lp.playerHeldBy != null) continue;   // never yank apparatus out of someone's hands
            var rend = Body(lp);
            Vector3 fromC = (rend != null ? rend.bounds.center : lp.transform.position) - transform.position;
            // Only horizontal distance counts, so an apparatus resting higher or lower than the
            // cradle is still found.
            float r = new Vector2(fromC.x, fromC.z).magnitude;
            if (dump) seen += $" '{lp.name}' {r:0.0} m away (renderer {(rend != null ? rend.name : "none")});";
            if (r < bestR) { bestR = r; best = lp; }
        }
        if (dump && best == null)
        {
            if (!loggedMissing) Plugin.Log.LogWarning(
                $"[Apparatus] no apparatus found near the cradle to seat (cradle at {transform.position})." +
                (seen.Length > 0 ? " Apparatus seen:" + seen : " None in the level."));
            loggedMissing = true;
            started = Time.time;
            return;
        }
        if (best == null) return;
        var body = Body(best);
        if (body == null) return;
        // The target for the bottom is Sink, 0.12 m under the pad. A positive drop moves the
        // apparatus down.
        float drop = body.bounds.min.y - (transform.position.y - Sink);
        if (Mathf.Abs(drop) > 0.01f)
        {
            var move = Vector3.down * drop;
            best.transform.position += move;
            var parent = best.transform.parent;
            // The fall targets are stored in parent space, so the world move is converted first.
            // Without this, the prop would drift back to where it used to land.
            var local = parent != null ? parent.InverseTransformVector(move) : move;
            best.targetFloorPosition += local;
            best.startFallingPosition += local;
            Plugin.Log.LogInfo($"[Apparatus] seated in the cradle (moved {-drop:0.00} m; bottom {Sink:0.00} m under the pad).");
        }
        else if (seatedAt < 0f) { Plugin.Log.LogInfo("[Apparatus] already sitting in the cradle."); }
        if (seatedAt < 0f) seatedAt = Time.time;
    }

    // The apparatus' visible body: its main renderer when that is enabled, else the enabled mesh renderer
    // reaching lowest
    static Renderer Body(LungProp lp)
    {
        if (lp.mainObjectRenderer != null && lp.mainObjectRenderer.enabled) return lp.mainObjectRenderer;
        Renderer best = null;
        foreach (var r in lp.GetComponentsInChildren<Renderer>())
            if (r.enabled && r is MeshRenderer && (best == null || r.bounds.min.y < best.bounds.min.y)) best = r;
        return best;
    }

    float started, next;
    bool loggedMissing;
    float seatedAt = -1f;                            // >= 0 once seated; turns the watcher off a few seconds later
    const float Sink = 0.12f;
}
