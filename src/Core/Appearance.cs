#nullable enable
using System;
using UnityEngine;

namespace SocialSystem.Core;

/// <summary>
/// A character's look, enough to draw them — the values a player carries in its ZDO.
/// Kept as plain data so it can be filled and tested without an avatar behind it.
/// </summary>
public readonly struct Appearance : IEquatable<Appearance>
{
    public readonly int Model;
    public readonly Vector3 SkinColor;
    public readonly Vector3 HairColor;
    /// <summary>
    /// Item prefab hashes, not names — the hash is what the ZDO carries, and it is what the
    /// client can resolve to an item.
    /// </summary>
    public readonly int HairHash;
    public readonly int BeardHash;
    public readonly int HelmetHash;
    public readonly int ChestHash;
    public readonly int ShoulderHash;
    public readonly int ShoulderVariant;
    public readonly int ShoulderQuality;

    public Appearance(int model, Vector3 skinColor, Vector3 hairColor,
        int hairHash, int beardHash, int helmetHash, int chestHash,
        int shoulderHash, int shoulderVariant, int shoulderQuality)
    {
        this.Model = model;
        this.SkinColor = skinColor;
        this.HairColor = hairColor;
        this.HairHash = hairHash;
        this.BeardHash = beardHash;
        this.HelmetHash = helmetHash;
        this.ChestHash = chestHash;
        this.ShoulderHash = shoulderHash;
        this.ShoulderVariant = shoulderVariant;
        this.ShoulderQuality = shoulderQuality;
    }

    /// <summary>Nothing is known about the character.</summary>
    public static readonly Appearance None = new Appearance(-1, Vector3.zero, Vector3.zero,
        0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Only a negative model is unknown, as in None with -1.
    /// </summary>
    public bool IsKnown => Model >= 0;

    /// <summary>Read off a character ZDO. False when there is no ZDO.</summary>
    public static bool TryRead(ZDO? zdo, out Appearance appearance)
    {
        if (zdo == null) { appearance = None; return false; }
        // The model is clamped to at least 0, so any appearance read off a ZDO is known. Missing
        // colours default to Vector3.one.
        appearance = new Appearance(
            Mathf.Max(0, zdo.GetInt(ZDOVars.s_modelIndex, 0)),
            zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one),
            zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one),
            zdo.GetInt(ZDOVars.s_hairItem, 0),
            zdo.GetInt(ZDOVars.s_beardItem, 0),
            zdo.GetInt(ZDOVars.s_helmetItem, 0),
            zdo.GetInt(ZDOVars.s_chestItem, 0),
            zdo.GetInt(ZDOVars.s_shoulderItem, 0),
            zdo.GetInt(ZDOVars.s_shoulderItemVariant, 0),
            zdo.GetInt(ZDOVars.s_shoulderItemQuality, 0));
        return true;
    }

    /// <summary>
    /// Vector3.Equals compares exactly, unlike Unity's approximate ==, which keeps Equals
    /// consistent with GetHashCode.
    /// </summary>
    public bool Equals(Appearance other)
        => Model == other.Model && SkinColor.Equals(other.SkinColor)
        && HairColor.Equals(other.HairColor)
        && HairHash == other.HairHash && BeardHash == other.BeardHash
        && HelmetHash == other.HelmetHash && ChestHash == other.ChestHash
        && ShoulderHash == other.ShoulderHash && ShoulderVariant == other.ShoulderVariant
        && ShoulderQuality == other.ShoulderQuality;

    public override bool Equals(object? obj) => obj is Appearance a && Equals(a);

    public override int GetHashCode()
    {
        // unchecked lets the multiply by 397 wrap around instead of throwing in a checked build.
        unchecked
        {
            int hash = Model;
            hash = hash * 397 ^ SkinColor.GetHashCode();
            hash = hash * 397 ^ HairColor.GetHashCode();
            hash = hash * 397 ^ HairHash;
            hash = hash * 397 ^ BeardHash;
            hash = hash * 397 ^ HelmetHash;
            hash = hash * 397 ^ ChestHash;
            hash = hash * 397 ^ ShoulderHash;
            hash = hash * 397 ^ ShoulderVariant;
            return hash * 397 ^ ShoulderQuality;
        }
    }
}
