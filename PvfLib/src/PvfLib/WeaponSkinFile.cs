/*
 * Parses PVF tokens into weapon-skin recipes and a flat weapon-skin item catalog, throwing
 * InvalidDataException on any deviation from the expected shape. ReadRecipes walks a
 * PvfTokenDocument section tree, while ReadItems reads the raw token list as fixed-width rows.
 * String tokens carry an integer that the caller's resolve function turns into text.
 */
using System.Collections.Immutable;

namespace PvfLib;

public sealed record WeaponSkinMaterial(int ItemId, int Count);

/// <summary>
/// 单个“make enchanted skin”产物配方。
/// </summary>
public sealed record WeaponSkinRecipe(int Id, int ResultItemId, ImmutableArray<WeaponSkinMaterial> Materials);

public sealed record WeaponSkinItem(int ItemId, int Level, string Name, int EquipmentType, int Job);

public static class WeaponSkinFile
{
    public static ImmutableArray<WeaponSkinRecipe> ReadRecipes(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
    {
        var document = new PvfTokenDocument(tokens, resolve);
        // The input must parse without diagnostics and hold exactly one top-level "make enchanted
        // skin" section with no values of its own.
        if (document.Diagnostics.Length != 0 || document.Sections is not [PvfTokenSection { Name: "make enchanted skin", Values.Length: 0 } root])
            throw new InvalidDataException("武器幻化配方容器无效");
        var recipes = ImmutableArray.CreateBuilder<WeaponSkinRecipe>();
        foreach (var recipe in root.Children)
        {
            if (recipe.Name != "recipe" || recipe.Values is not [{ Type: PvfTokenType.Integer, Value: > 0 } recipeId])
                throw new InvalidDataException("武器幻化配方编号无效");
            // The result is gathered apart from the material loop so that exactly one childless
            // "enchanted result" holding one positive integer is required. Zero or two such
            // children both fail.
            var results = recipe.Children.Where(child => child.Name == "enchanted result").ToArray();
            if (results is not [{ Values: [{ Type: PvfTokenType.Integer, Value: > 0 } result], Children: [] }])
                throw new InvalidDataException("武器幻化产物声明无效");
            var materials = ImmutableArray.CreateBuilder<WeaponSkinMaterial>();
            foreach (var material in recipe.Children)
            {
                // This child was already validated above, so it is skipped here.
                if (material.Name == "enchanted result")
                    continue;
                // A material needs exactly a positive id, a string resolving to "fixed", and a
                // positive count. For example, 1001, "fixed", 3 yields material (1001, 3).
                if (material.Name != "material" || material.Children.Length != 0 || material.Values is not [{ Type: PvfTokenType.Integer, Value: > 0 } id, { Type: PvfTokenType.String } note, { Type: PvfTokenType.Integer, Value: > 0 } count] || resolve(note.Value) != "fixed")
                    throw new InvalidDataException("武器幻化材料不是固定物品和数量");
                materials.Add(new WeaponSkinMaterial(id.Value, count.Value));
            }
            // Duplicate ids are found by scanning the recipes already built.
            if (materials.Count == 0 || recipes.Any(existing => existing.Id == recipeId.Value))
                throw new InvalidDataException("武器幻化缺少材料或配方编号重复");
            recipes.Add(new WeaponSkinRecipe(recipeId.Value, result.Value, materials.ToImmutable()));
        }
        if (recipes.Count == 0)
            throw new InvalidDataException("武器幻化配方为空");
        return recipes.ToImmutable();
    }

    public static ImmutableArray<WeaponSkinItem> ReadItems(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
    {
        // Each row is id, level, name, equipment type and job. For example, 10 tokens give two
        // items, and 7 tokens are rejected.
        if (tokens.Count == 0 || tokens.Count % 5 != 0)
            throw new InvalidDataException("武器幻化目录不是完整的五列记录");
        var items = ImmutableArray.CreateBuilder<WeaponSkinItem>(tokens.Count / 5);
        var seen = new HashSet<int>();
        for (var index = 0; index < tokens.Count; index += 5)
        {
            var id = tokens[index];
            var level = tokens[index + 1];
            var name = tokens[index + 2];
            var equipmentType = tokens[index + 3];
            var job = tokens[index + 4];
            // seen.Add returns false for an id met earlier, which rejects duplicates.
            if (id.Type != PvfTokenType.Integer || id.Value <= 0 || level.Type != PvfTokenType.Integer || name.Type != PvfTokenType.String || equipmentType.Type != PvfTokenType.Integer || job.Type != PvfTokenType.Integer || !seen.Add(id.Value))
                throw new InvalidDataException("武器幻化目录字段无效或编号重复");
            items.Add(new WeaponSkinItem(id.Value, level.Value, resolve(name.Value), equipmentType.Value, job.Value));
        }
        // MoveToImmutable needs the count to equal the capacity. It does, because every row either
        // adds one item or throws.
        return items.MoveToImmutable();
    }
}
