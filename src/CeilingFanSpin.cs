using UnityEngine;

namespace BackroomsLevel0;

/// <summary>Turns a ceiling fan about its local up axis. Fans keep in step through a shared clock,
/// matching angle modulo the blades' five-fold symmetry, and spin down to a stop when the power
/// panel's level drops.</summary>
sealed class CeilingFanSpin : MonoBehaviour
{
    public float Speed = 95f;
    const float Accel = 30f;
    /// <summary>
    /// Five blades look the same every 72°, so angles only need to match modulo 72.
    /// </summary>
    public float Symmetry = 360f / 5f;

    PanelSync power;
    Quaternion baseRotation;
    float speed;
    float angle;
    float offset;

    void Start()
    {
        power = GetComponentInParent<PanelSync>();
        speed = Speed;
        baseRotation = transform.localRotation;
        // A per-fan phase from its position, so all clients agree on it but fans differ from each
        // other.
        offset = SharedRandom.Range(transform.position, 41, 0f, Symmetry);
        angle = SharedAngle();
        transform.localRotation = baseRotation * Quaternion.Euler(0f, angle, 0f);
    }

    void Update()
    {
        // Without a panel the fan always runs; it stops once the level is at or below 0.2.
        float target = power == null || power.Level > .2f ? Speed : 0f;
        speed = Mathf.MoveTowards(speed, target, Accel * Time.deltaTime);
        if (speed <= .01f) return;
        angle += speed * Time.deltaTime;
        // Only at full speed is the angle pulled toward the shared clock; ×(360 / Symmetry), ×5 for
        // 72°, turns the blade period into a full turn for DeltaAngle. The pull is half the gap per
        // second, capped at the whole gap.
        float turns = 360f / Symmetry;
        if (Mathf.Approximately(speed, Speed))
            angle += Mathf.DeltaAngle(angle * turns, SharedAngle() * turns) / turns * Mathf.Min(1f, Time.deltaTime * .5f);
        angle = Mathf.Repeat(angle, Symmetry);
        transform.localRotation = baseRotation * Quaternion.Euler(0f, angle, 0f);
    }

    float SharedAngle()
    {
        return (float)((SharedRandom.Clock * Speed + offset) % Symmetry);
    }
}
