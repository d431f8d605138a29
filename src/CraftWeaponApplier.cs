/*
 * Loads a saved weapon into the open smithing designer. Resolve turns the saved class and part ids
 * into a template, a four-slot piece array indexed by piece type, and a list of reasons for parts
 * it dropped. Apply pushes that design into the screen's view model, then reads the crafting logic
 * to see which pieces the designer kept, and adds the rest to the missing list. ScaleFromSuwak
 * maps the saved slider to a piece scale, and every message goes both to the import log and to the
 * on-screen messages.
 */
namespace BLCharacterImport;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.Core;
using TaleWorlds.Library;

/// <summary>
/// Loads a saved weapon into the smithing weapon design screen: the designer
/// is switched to the weapon class and the saved pieces that exist and fit
/// are filled in. Nothing is spent and no weapon is created; parts that could
/// not be loaded are reported to the player.
/// </summary>
internal static class CraftWeaponApplier
{
    public static void Apply(object screen, SavedWeaponDto weapon)
    {
        if (screen == null || weapon == null)
        {
            return;
        }

        CraftingState state = Game.Current?.GameStateManager?.ActiveState as CraftingState;
        // The view model is read by reflection from the screen's private "_dataSource" field; if
        // that field is absent or holds another type, the result is null and the player is told to
        // open the designer.
        CraftingVM dataSource = AccessTools.Field(screen.GetType(), "_dataSource")?.GetValue(screen) as CraftingVM;
        if (state == null || dataSource == null)
        {
            Show("open the smithing weapon design screen first.");
            return;
        }

        ResolvedWeapon resolved = Resolve(weapon);
        if (resolved.Template == null)
        {
            Show("'" + weapon.Name + "' not loaded: weapon class '" + weapon.TemplateId + "' is not in this game version.");
            return;
        }

        CraftingTemplate template = resolved.Template;
        (CraftingPiece Piece, int Scale)[] pieces = resolved.Pieces;
        List<string> missing = resolved.Missing;

        // The checks below read the crafting logic after this call, so they see what the designer
        // actually took rather than what was requested.
        dataSource.SetCurrentDesignManually(template, pieces);

        Crafting logic = state.CraftingLogic;
        if (logic == null)
        {
            return;
        }

        // If the template differs after the call, the designer kept its own class; IsInFreeMode
        // tells a failed switch apart from a crafting order that fixes the class.
        if (logic.CurrentCraftingTemplate != template)
        {
            Show(dataSource.WeaponDesign.IsInFreeMode
                ? "'" + weapon.Name + "' not loaded: could not switch to weapon class '" + weapon.TemplateId + "'."
                : "'" + weapon.Name + "' not loaded: the current crafting order needs another weapon class.");
            return;
        }

        WeaponDesignElement[] selected = logic.SelectedPieces;
        for (int i = 0; i < pieces.Length; i++)
        {
            CraftingPiece piece = pieces[i].Piece;
            if (piece == null)
            {
                continue;
            }

            // selected is indexed the same way as pieces, by piece type value; a slot counts as
            // missing when it is empty, invalid, or holds a different piece id.
            WeaponDesignElement actual = selected[i];
            if (actual == null || !actual.IsValid || actual.CraftingPiece.StringId != piece.StringId)
            {
                missing.Add(piece.PieceType + " '" + piece.StringId + "' (the designer did not accept it)");
            }
        }

        if (missing.Count == 0)
        {
            Show("'" + weapon.Name + "' loaded into the designer.");
            return;
        }
        Show("'" + weapon.Name + "' loaded with " + missing.Count + " missing part(s):");
        foreach (string line in missing)
        {
            Show("  missing " + line);
        }
    }

    internal static ResolvedWeapon Resolve(SavedWeaponDto weapon)
    {
        ResolvedWeapon resolved = new ResolvedWeapon();
        resolved.Template = CraftingTemplate.GetTemplateFromId(weapon.TemplateId);
        if (resolved.Template == null)
        {
            return resolved;
        }

        CraftingTemplate template = resolved.Template;
        (CraftingPiece Piece, int Scale)[] pieces = resolved.Pieces;
        List<string> missing = resolved.Missing;

        foreach (SavedWeaponPieceDto wanted in weapon.Pieces)
        {
            // Enum.TryParse also accepts numeric strings, so the range check keeps the parsed
            // value usable as an index into the four slots.
            if (!Enum.TryParse(wanted.PieceType, out CraftingPiece.PieceTypes pieceType)
                || (int)pieceType < 0 || (int)pieceType >= pieces.Length)
            {
                missing.Add(wanted.PieceType + " '" + wanted.PieceId + "' (unknown part type)");
                continue;
            }

            CraftingPiece piece = CraftingPiece.All.FirstOrDefault(p => p != null && p.StringId == wanted.PieceId);
            if (piece == null)
            {
                missing.Add(wanted.PieceType + " '" + wanted.PieceId + "' (not in this game version)");
            }
            else if (piece.PieceType != pieceType || !template.IsPieceTypeUsable(pieceType))
            {
                missing.Add(wanted.PieceType + " '" + wanted.PieceId
                    + "' (does not fit weapon class '" + weapon.TemplateId + "')");
            }
            else
            {
                // A later saved part of the same type overwrites an earlier one in this slot.
                pieces[(int)pieceType] = (piece, ScaleFromSuwak(wanted.Suwak));
            }
        }
        return resolved;
    }

    /// <summary>Converts the designer "suwak" (0..100, default 50) into the
    /// piece scale (90..110, default 100) the designer stores per piece.</summary>
    internal static int ScaleFromSuwak(int suwak)
    {
        // Example: 50 gives 50/5 = 10, so scale 100; 37 gives 7.4, rounded to 7, so scale 97; 150
        // is clamped to 100, giving 110.
        int clamped = Math.Max(0, Math.Min(100, suwak));
        return 90 + (int)Math.Round(clamped / 5d, MidpointRounding.AwayFromZero);
    }

    private static void Show(string text)
    {
        ImportLog.Write("craft weapon: " + text);
        InformationManager.DisplayMessage(new InformationMessage("BannerlordDB: " + text));
    }
}

internal sealed class ResolvedWeapon
{
    public CraftingTemplate Template;
    /// <summary>
    /// One slot per piece type value; a slot that no saved part filled keeps a null piece, which
    /// Apply skips.
    /// </summary>
    public (CraftingPiece Piece, int Scale)[] Pieces = new (CraftingPiece, int)[4];
    public List<string> Missing = new List<string>();
}
