/*
 * Runs a single gacha draw with guarantee counters and converts repeat results. SingleDraw picks a
 * rarity and a pool and passes the pick through ConvertResult, which turns an already owned gene
 * into an unowned colour variant or coins. DrawPostProcess then credits the coins, or records the
 * gene in both the save profile and owned and drops it from the limited not-owned list of its
 * rarity. Both guarantee counters are incremented before any check, so the pool lists and owned
 * must be filled before drawing.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Newtonsoft.Json;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public class GachaResult
{
    public int itemId;
    public int itemCount;
    public int rare;
    /// <summary>
    /// Set by ConvertResult when the drawn gene was already owned; originalGeneId then holds the
    /// gene that was actually drawn.
    /// </summary>
    public bool itemConverted;
    public int originalGeneId;
}

public class MarriageGacha
{
    /// <summary>
    /// Gene ids already drawn; ConvertResult checks it to detect repeats and DrawPostProcess adds
    /// to it, but coins are never added.
    /// </summary>
    public HashSet<int> owned = new HashSet<int>();

    /// <summary>
    /// Draws since the last rare-5 reset; it is not reset when the 90th-draw guarantee yields a
    /// standard gene, so it can run on to 180.
    /// </summary>
    public int rare5GuaranteeCounter = 0;
    
    public int rare4GuaranteeCounter = 0;

    public List<int> limitedRare3 = new();
    
    public HashSet<int> limitedRare3NotOwned = new();

    public List<int> limitedRare4 = new();
    
    public List<int> limitedRare4NotOwned = new();

    public List<int> limitedRare5 = new();
    
    public List<int> limitedRare5NotOwned = new();

    public List<int> rare3GenePool = new();
    
    public List<int> rare4GenePool = new();

    public List<int> rare5GenePool = new();

    public int totalDrawCounter = 0;

    // Get gacha result(s)
    public GachaResult SingleDraw()
    {
        totalDrawCounter++;
        Log.Debug($"[MarriageGacha] SingleDraw totalDrawCounter: {totalDrawCounter}");
        var result = new GachaResult();
        rare5GuaranteeCounter++;
        rare4GuaranteeCounter++;
        Log.Debug($"[MarriageGacha] SingleDraw rare4GuaranteeCounter: {rare4GuaranteeCounter} rare5GuaranteeCounter: {rare5GuaranteeCounter}");
        // Small guarantee: the limited pool is used only if some limited rare-5 is still unowned
        // and the 0.5 test passes. Example: the 90th draw picks a standard gene, the counter stays
        // at 90, and the 180th draw reaches the big guarantee.
        if (rare5GuaranteeCounter == 90)
        {
            Log.Debug("[MarriageGacha] SingleDraw rare5 small guarantee process");
            var gen = rare5GenePool;
            if (limitedRare5NotOwned.Count != 0)
            {
                if (MathUtils.RandomTest(0.5f))
                {
                    gen = limitedRare5;
                }
            }

            var preId = MathUtils.RandomSelect(gen);
            result = new GachaResult() { itemId = preId, rare = 5, itemCount = 1 };
            if (limitedRare5.Contains(preId))
            {
                rare5GuaranteeCounter = 0;
            }
        }
        else if (rare5GuaranteeCounter == 180)
        {
            Log.Debug("[MarriageGacha] SingleDraw rare5 big guarantee process");
            // Big guarantee: always a limited rare-5, taken from the unowned ones while any
            // remain.
            rare5GuaranteeCounter = 0;
            if (limitedRare5NotOwned.Count != 0)
            {
                int preId = MathUtils.RandomSelect(limitedRare5NotOwned);
                result = new GachaResult() { itemId = preId, rare = 5, itemCount = 1 };
            }
            else
            {
                var preId = MathUtils.RandomSelect(limitedRare5);
                result = new GachaResult() { itemId = preId, rare = 5, itemCount = 1 };
            }
        }
        else if (rare4GuaranteeCounter >= 6)
        {
            Log.Debug("[MarriageGacha] SingleDraw rare4 guarantee process");
            // Uses >= because the rare-5 guarantee branches take precedence and leave this counter
            // untouched, so it can pass 6 on those draws.
            rare4GuaranteeCounter = 0;
            var gen = rare4GenePool;
            if (limitedRare4NotOwned.Count != 0)
            {
                if (MathUtils.RandomTest(0.667f))
                {
                    gen = limitedRare4;
                }
            }

            var preId = MathUtils.RandomSelect(gen);
            result = new GachaResult() { itemId = preId, rare = 4, itemCount = 1 };
        }
        else
        {
            // The three weights map index 0, 1, 2 to rare 3, 4, 5 through index + 3.
            int index = MathUtils.RandomIndexViaWeight(new float[] {94.3f, 5.1f, 0.6f});

            int rare = index + 3;
            Log.Debug($"[MarriageGacha] SingleDraw normal random process. rare: {rare}");
            List<int> gen = rare3GenePool;
            if (rare == 3)
            {
                if (limitedRare3NotOwned.Count > 0 && MathUtils.RandomTest(0.9f))
                {
                    gen = limitedRare3;
                }
                else
                {
                    gen = rare3GenePool;
                }
            }
            else if (rare == 4)
            {
                gen = rare4GenePool;
                rare4GuaranteeCounter = 0;
            }
            else if (rare == 5)
            {
                gen = rare5GenePool;
                // After a small guarantee that missed the limited pool, a natural rare-5 comes
                // from the limited pool, with unowned genes tried first.
                if (rare5GuaranteeCounter > 90)
                {
                    gen = limitedRare5NotOwned.Count != 0 ? limitedRare5NotOwned : limitedRare5;
                }
                rare5GuaranteeCounter = 0;
            }

            var preId = MathUtils.RandomSelect(gen);
            result = new GachaResult { itemId = preId, rare = rare, itemCount = 1 };
        }

        // Conversion runs before post-processing so the profile and owned record the item actually
        // given, not the raw pick.
        result = ConvertResult(result);
        Log.Debug("[MarriageGacha] SingleDraw result: " + JsonConvert.SerializeObject(result));
        DrawPostProcess(result);
        return result;
    }

    // Convert gacha result if already existed or exceed haver's deserve {owned -> money or item}
    public GachaResult ConvertResult(GachaResult origin)
    {
        if (!owned.Contains(origin.itemId))
        {
            return origin;
        }

        var gene = new Gene();
        // An id missing from GameData is returned as drawn, so the repeat is handed out again.
        if (!GameData.Instance.TryFindGene(origin.itemId, out gene))
        {
            Log.Error($"[MarriageGacha] ConvertResult gene not found itemId: {origin.itemId}");
            return origin;
        }
        else if (gene.part == "eye" || gene.part == "cheek")
        {
            Log.Debug($"[MarriageGacha] ConvertResult same type {gene.part} drawn. Need to convert to different color");
            // Eye and cheek repeats are swapped for an unowned gene with the same part and
            // geneIndex; when none is left, the result becomes 50 coins.
            var sameTypeNotOwned =
                GameData.Instance.FilterGene(g => (g.part == gene.part && g.geneIndex == gene.geneIndex && !owned.Contains(g.id)));
            if (!sameTypeNotOwned.Any())
            {
                Log.Debug("[MarriageGacha] ConvertResult sameTypeNotOwned is empty");
                return new GachaResult()
                {
                    itemId = GameItem.CoinId, itemCount = 50, rare = origin.rare, itemConverted = true,
                    originalGeneId = origin.itemId
                };
            }
            else
            {
                Log.Debug(
                    $"[MarriageGacha] ConvertResult sameTypeNowOwned.Count: {sameTypeNotOwned.Count()}");
                var pre = MathUtils.RandomSelect(sameTypeNotOwned);
                return new GachaResult()
                {
                    itemId = pre.id, itemCount = 1, rare = origin.rare, itemConverted = true,
                    originalGeneId = origin.itemId
                };
            }
        }
        else
        {
            Log.Debug($"[MarriageGacha] ConvertResult already owned: {origin.itemId}. Convert to money");
            // Every other repeat becomes 50 coins and keeps the rarity of the original draw.
            return new GachaResult()
            {
                itemId = GameItem.CoinId, itemCount = 50, rare = origin.rare, itemConverted = true, originalGeneId = origin.itemId
            };
        }
    }

    // Update left owned and not owned limited gene, profile and etc.
    public void DrawPostProcess(GachaResult result)
    {
        // Item 999 is the coin reward; coins are credited and go neither into the profile nor
        // into owned.
        if (result.itemId == GameItem.CoinId)
        {
            SaveSystem.Instance.Money += result.itemCount;
            return;
        }
        else
        {
            // TryAdd returns false when the id is already in the profile; this is logged and
            // processing continues.
            bool flag = SaveSystem.Instance.CurProfile.GeneUnlocked.TryAdd(result.itemId, true);
            if (!flag)
            {
                Log.Error("[MarriageGacha] DrawPostProcess add drawed item to profile failed");
            }

            flag = owned.Add(result.itemId);
            if (!flag)
            {
                Log.Error("[MarriageGacha] DrawPostProcess add drawed item to owned failed");
            }

            Gene gene = new Gene();
            bool success = GameData.Instance.TryFindGene(result.itemId, out gene);
            if (success)
            {
                // The list is chosen by the gene's own rare, so a converted colour variant is
                // cleared from the list of its own rarity.
                if (gene.rare == 3)
                {
                    limitedRare3NotOwned.Remove(result.itemId);
                }
                else if (gene.rare == 4)
                {
                    limitedRare4NotOwned.Remove(result.itemId);
                }
                else if (gene.rare == 5)
                {
                    limitedRare5NotOwned.Remove(result.itemId);
                }
            }
        }
    }
}
