#nullable enable
using System;

namespace SocialSystem.Core;

/// <summary>
/// A member's health as far as a party needs to know: the numbers for a bar and who has fallen.
/// </summary>
public readonly struct MemberVitals
{
    const float MaxValue = 100000f;
    /// <summary>
    /// A report that would not change the drawn bar by a visible amount is not worth the traffic.
    /// </summary>
    const float VisibleFractionChange = 0.01f;

    public readonly float Health;
    public readonly float MaxHealth;
    public readonly bool IsDead;

    public MemberVitals(float health, float maxHealth, bool isDead)
    {
        Health = health;
        MaxHealth = maxHealth;
        IsDead = isDead;
    }

    /// <summary>The bar, clamped so a stale or nonsense report cannot overdraw it.</summary>
    public float HealthFraction => MaxHealth > 0f ? Clamp(Health / MaxHealth, 0f, 1f) : 0f;

    /// <summary>A whole number for the tooltip; never rounds a living player down to zero.</summary>
    public int ShownHealth => (int)Math.Ceiling(Health);

    /// <summary>
    /// Whether two reports would draw and read the same, so that frequent health changes
    /// do not turn into a package each when nothing a member can see has moved.
    /// </summary>
    public bool LooksLike(MemberVitals other)
        => IsDead == other.IsDead
        && ShownHealth == other.ShownHealth
        && Math.Abs(HealthFraction - other.HealthFraction) < VisibleFractionChange;

    /// <summary>
    /// A report read off a wire or out of a snapshot, brought back to numbers the rest of
    /// the game can be fed: finite, non-negative, never over its own maximum. A truncated
    /// or hostile package cannot make a bar overdraw.
    /// </summary>
    public MemberVitals Sanitized()
    {
        // The maximum is capped at 100000 first. Health is then held under it, so 150 of 100
        // becomes 100.
        float capacity = Clamp(MaxHealth, 0f, MaxValue);
        return new MemberVitals(Clamp(Health, 0f, capacity), capacity, IsDead);
    }

    // The NaN check catches what the usual min/max pair lets through untouched.
    static float Clamp(float value, float min, float max)
        => float.IsNaN(value) ? min : Math.Max(min, Math.Min(max, value));
}
