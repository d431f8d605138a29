using System.Collections.Generic;

namespace BLCharacterImport;

/// <summary>A list of saved weapons, or an error message.</summary>
public sealed class SavedWeaponListResult
{
    /// <summary>
    /// When Error is set, Weapons can be empty; callers need to check Error first.
    /// </summary>
    public string Error;
    public List<SavedWeaponDto> Weapons = new List<SavedWeaponDto>();
}

/// <summary>One saved weapon: its weapon class and its parts.</summary>
public sealed class SavedWeaponDto
{
    public int Id;
    public string Name = "";
    public string TemplateId = "";
    public List<SavedWeaponPieceDto> Pieces = new List<SavedWeaponPieceDto>();
}

/// <summary>One part of a saved weapon; Suwak is the designer piece slider (0..100, default 50).</summary>
public sealed class SavedWeaponPieceDto
{
    public string PieceType = "";
    public string PieceId = "";
    /// <summary>
    /// The default of 50 maps to a scale of 100 when the value is missing from the saved data.
    /// </summary>
    public int Suwak = 50;
}
