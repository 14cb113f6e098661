/*
 * Converts a ten-character gene string to and from a PlayerAdultSkin.GeneParts value, looks up
 * skin names from its skin colour, and breeds a child gene from two parents. SplitGeneParts
 * decodes each fixed position with character arithmetic and two 52-entry letter tables, and
 * PartsToGeneString applies the inverse steps in the same order. MarriageNextGene decodes both
 * parents and takes each trait group from the other parent only when the current save profile has
 * that gene unlocked. It then re-encodes the result. The skin-name lookups accept only the colour
 * values in their switch tables and throw for any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using System.Runtime.CompilerServices;
using SELVILOR.Core;

namespace SELVILOR.Misc;

public static class GeneUtils
{
    static Dictionary<int, int> ColorToDegree = new()
    {
        { 3, 180 },
        { 4, 90 },
        { 8, 0 },
        { 10, 270 },
    };

    /// <summary>
    /// Indexes a 52-letter table of upper/lower pairs, wrapping by modulo, so 0 gives 'V', 1 gives
    /// 'v' and 52 gives 'V' again. A negative number leaves a negative remainder and throws.
    /// </summary>
    public static char MapNumberToCheekChar(int number)
    {
        string letters = "VvWwXxYyZzAaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUu";
        return letters[number % letters.Length];
    }

    /// <summary>
    /// Inverse of MapNumberToCheekChar over the same table. It returns a position from 0 to 51, or
    /// -1 for a character not in the table. Numbers of 52 or more do not survive a round trip
    /// because the encoder wrapped them.
    /// </summary>
    public static int MapCheekCharToNumber(char cheekChar)
    {
        string letters = "VvWwXxYyZzAaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUu";
        var index = letters.IndexOf(cheekChar);
        return index;
    }

    /// <summary>
    /// Same wrapping as the cheek table, but this table starts at a different letter: 0 gives 'R',
    /// 1 gives 'r' and 2 gives 'S'.
    /// </summary>
    public static char MapNumberToEyeChar(int number)
    {
        string letters = "RrSsTtUuVvWwXxYyZzAaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQq";
        return letters[number % letters.Length];
    }

    /// <summary>
    /// Returns 0 to 51, or -1 for a character outside the eye table.
    /// </summary>
    public static int MapEyeCharToNumber(char eyeChar)
    {
        string letters = "RrSsTtUuVvWwXxYyZzAaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQq";
        var index = letters.IndexOf(eyeChar);
        return index;
    }

    /// <summary>
    /// Reads fixed positions 0 to 9, so a string shorter than ten characters throws. Characters
    /// after index 9 are ignored.
    /// </summary>
    public static PlayerAdultSkin.GeneParts SplitGeneParts(string gene)
    {
        Log.Debug($"gene: {gene}");
        
        var skinColorChar1 = gene[0];
        var skinColorChar2 = gene[1];
        // The dark level, 0 to 2, is the count of uppercase letters among the first two
        // characters, while the colour comes from the first character alone. For example, "Cc"
        // gives skinColor 3 and skinColorDark 1.
        int skinColorDark = 0;
        if (char.IsUpper(skinColorChar1))
        {
            skinColorDark++;
        }
        if (char.IsUpper(skinColorChar2))
        {
            skinColorDark++;
        }
        var skinColor = char.ToLower(skinColorChar1) - (int)'a' + 1;
        var earLeftChar = gene[2];
        var earRightChar = gene[3];
        // Ear darkness counts lowercase letters, the opposite case rule from skin.
        var earDark = 0;
        if (char.IsLower(earLeftChar))
        {
            earDark ++;
        }
        if (char.IsLower(earRightChar))
        {
            earDark ++;
        }
        // Ear packs shape and darkness into one number as shape*3 + dark, with shape measured from
        // 'm'. For example, "Nn" gives shape 1, dark 1 and ear 4.
        var earId = char.ToLowerInvariant(earLeftChar) - ((int)'m');
        var ear = earId * 3 + earDark;
        var eyeChar1 = gene[4];
        var eyeChar2 = gene[5];
        int eye = MapEyeCharToNumber(eyeChar1);
        // Colour digits are measured from lowercase 'a' without case folding, so 'c' gives 2 and
        // an uppercase letter gives a negative value.
        int eyeColor = eyeChar2 - ((int)'a');
        var cheekChar1 = gene[6];
        var cheekChar2 = gene[7];
        var cheek = MapCheekCharToNumber(cheekChar1);
        // Same rule as the eye colour: the distance from lowercase 'a'.
        var cheekColor = cheekChar2 - ((int)'a');
        var mouthChar1 = gene[8];
        // Mouth packs letter and case: twice the distance from 'x', plus one when lowercase. So
        // 'X' gives 0, 'x' gives 1 and 'y' gives 3.
        var mouth =  (char.ToLower(mouthChar1) - 'x')*2;
        if (char.IsLower(mouthChar1))
        {
            mouth ++;
        }

        var faceTraitChar = gene[9];
        // Face trait is the distance from uppercase 'A', so 'C' gives 2.
        var faceTrait = faceTraitChar - 'A';
        var parts = new PlayerAdultSkin.GeneParts
        {
            skinColor = skinColor,
            skinColorDark = skinColorDark,
            ear = ear,
            eye = eye,
            eyeColor = eyeColor,
            cheek = cheek,
            cheekColor = cheekColor,
            mouth = mouth,
            faceTrait = faceTrait,
        };
        return parts;
    }

    /// <summary>
    /// Writes the ten characters in the order SplitGeneParts reads them, undoing each of its
    /// arithmetic steps.
    /// </summary>
    public static string PartsToGeneString(PlayerAdultSkin.GeneParts parts)
    {
        var sb = new System.Text.StringBuilder();
        // skinColor 3 becomes 'c'. skinColorDark must be 0, 1 or 2, since only those values append
        // the two skin characters.
        var skinColorChar = (char)(parts.skinColor + (int)'a' - 1);
        if (parts.skinColorDark == 0)
        {
            sb.Append(skinColorChar);
            sb.Append(skinColorChar);
        }
        else if (parts.skinColorDark == 1)
        {
            // With one dark step the uppercase letter goes first, so a decoded "cC" is re-encoded
            // as "Cc". Both decode to the same parts.
            sb.Append(char.ToUpperInvariant(skinColorChar));
            sb.Append(skinColorChar);
        }
        else if (parts.skinColorDark == 2)
        {
            sb.Append(char.ToUpperInvariant(skinColorChar));
            sb.Append(char.ToUpperInvariant(skinColorChar));
        }

        // Splits ear back into darkness and shape. For example, ear 4 gives dark 1, shape 1 and
        // letter 'n', written "Nn" because darkness counts lowercase letters.
        var earDark = parts.ear % 3;
        var earNumber = parts.ear / 3;
        var earChar = (char)((int)'m' + earNumber);
        switch (earDark)
        {
            case 0:
                sb.Append(char.ToUpperInvariant(earChar));
                sb.Append(char.ToUpperInvariant(earChar));
                break;
            case 1:
                sb.Append(char.ToUpperInvariant(earChar));
                sb.Append(char.ToLowerInvariant(earChar));
                break;
            case 2:
                sb.Append(char.ToLowerInvariant(earChar));
                sb.Append(char.ToLowerInvariant(earChar));
                break;
        }

        // Eye and cheek shape values wrap modulo 52 inside the table helpers.
        var eyeChar = MapNumberToEyeChar(parts.eye);
        sb.Append(eyeChar);
        var eyeColorChar = (char)(parts.eyeColor + (int)'a');
        sb.Append(eyeColorChar);
        var cheekChar = MapNumberToCheekChar(parts.cheek);
        sb.Append(cheekChar);
        var cheekColorChar = (char)(parts.cheekColor + (int)'a');
        sb.Append(cheekColorChar);
        // Mouth 3 gives letter 'y' (3/2 = 1 past 'x') and stays lowercase because it is odd. Even
        // values are uppercased.
        var mouthChar = (char)(parts.mouth / 2 + (int)'x');
        if ((parts.mouth & 1) <= 0)
        {
            mouthChar = char.ToUpperInvariant(mouthChar);
        }
        sb.Append(mouthChar);
        var faceTraitChar = (char)(parts.faceTrait + (int)'A');
        sb.Append(faceTraitChar);
        Log.Debug($"[GeneUtils.PartsToGeneString] skinColorChar: {skinColorChar} earChar: {earChar} eyeChar: {eyeChar} eyeColorChar: {eyeColorChar} cheekChar: {cheekChar} cheekColorChar: {cheekColorChar} mouthChar: {mouthChar} faceTraitChar: {faceTraitChar}");
        return sb.ToString();
    }
    
    /// <summary>
    /// Reads bits[startIndex..endIndex], both ends inclusive, as a big-endian binary number, so
    /// bits 1,0,1 give 5. Entries are ORed in, so each must be 0 or 1 for the result to be binary.
    /// </summary>
    static int BinaryToInt(List<int> bits, int startIndex, int endIndex) {
        var value = 0;
        for (var i = startIndex; i <= endIndex; i++)
        {
            value = (value << 1) | bits[i];
        }
        return value;
    }
    
    /// <summary>
    /// Baby skins depend only on skin colour; the dark level is not used.
    /// </summary>
    public static string GeneToBabySkinName(string gene)
    {
        var parts = SplitGeneParts(gene);
        var skinColor = parts.skinColor;
        return SkinColorToBabySkinName(skinColor);
    }
    
    public static string GeneToYouthSkinName(string gene)
    {
        var parts = SplitGeneParts(gene);
        var skinColor = parts.skinColor;
        return SkinColorToYouthSkinName(skinColor, parts.skinColorDark);
    }
    
    /// <summary>
    /// Only colours 3, 4, 8, 10, 11 and 12 with dark 0 to 2 have a youth skin. Any other pair
    /// throws a SwitchExpressionException carrying the pair.
    /// </summary>
    public static string SkinColorToYouthSkinName(int skinColor, int skinColorDark)
    {
        var result = (skinColor, skinColorDark) switch
        {
            (3, 0) => "yanse/yanse_0002",
            (3, 1) => "yanse/yanse_0001",
            (3, 2) => "yanse/yanse_0000",
            (4, 0) => "yanse/yanse_0008",
            (4, 1) => "yanse/yanse_0007",
            (4, 2) => "yanse/yanse_0006",
            (8, 0) => "yanse/yanse_0023",
            (8, 1) => "yanse/yanse_0022",
            (8, 2) => "yanse/yanse_0021",
            (10, 0) => "yanse/yanse_0011",
            (10, 1) => "yanse/yanse_0010",
            (10, 2) => "yanse/yanse_0024",
            (11, 0) => "yanse/yanse_0032",
            (11, 1) => "yanse/yanse_0031",
            (11, 2) => "yanse/yanse_0030",
            (12, 0) => "yanse/yanse_0033",
            (12, 1) => "yanse/yanse_0033",
            (12, 2) => "yanse/yanse_0034",
            _ => throw new SwitchExpressionException((skinColor, skinColorDark)),
        };
        return result;
    }
    
    /// <summary>
    /// Covers colours 0 to 28, with several colours sharing a skin name. Any other value throws.
    /// </summary>
    public static string SkinColorToBabySkinName(int skinColor)
    {
        return skinColor switch
        {
            0 => "part/shenti",
            1 => "shenti/shenti_0000",
            2 => "shenti/shenti_0009",
            3 => "shenti/shenti_0008",
            4 => "shenti/shenti_0009",
            5 => "shenti/shenti_0004",
            6 => "shenti/shenti_0004",
            7 => "shenti/shenti_0004",
            8 => "shenti/shenti_0003",
            9 => "shenti/shenti_0002",
            10 => "shenti/shenti_0001",
            11 => "shenti/shenti_0009",
            12 => "shenti/shenti_0000",
            13 => "shenti/shenti_0003",
            14 => "shenti/shenti_0003",
            15 => "shenti/shenti_0009",
            16 => "part/shenti",
            17 => "part/shenti",
            18 => "shenti/shenti_0009",
            19 => "shenti/shenti_0004",
            20 => "shenti/shenti_0004",
            21 => "shenti/shenti_0004",
            22 => "shenti/shenti_0003",
            23 => "shenti/shenti_0003",
            24 => "shenti/shenti_0001",
            25 => "shenti/shenti_0000",
            26 => "shenti/shenti_0004",
            27 => "shenti/shenti_0000",
            28 => "part/shenti",
            _ => throw new SwitchExpressionException(skinColor)
        };
    }
    
    /// <summary>
    /// Each trait group is inherited separately. When the other parent's matching gene entry is
    /// found and its id is in the current profile's GeneUnlocked, each field in the group takes
    /// self's or the other's value on its own coin flip; NextSingle above 0.5 keeps self's.
    /// Otherwise the child copies self. Because the flips are independent, a child can mix self's
    /// skin colour with the other's dark level, or one parent's eye shape with the other's eye
    /// colour.
    /// </summary>
    public static string MarriageNextGene(string selfGene, string otherGene)
    {
        var selfParts = SplitGeneParts(selfGene);
        var otherParts = SplitGeneParts(otherGene);
        GD.Print($"MarriageNextGene selfParts: {selfParts} otherParts: {otherParts}");
        var newParts = new PlayerAdultSkin.GeneParts();
        // The skin unlock check first turns the other parent's colour and dark level into an id
        // through PlayerAdultSkin.SkinColorsToId. That same id is reused by the ear lookup below.
        if (PlayerAdultSkin.SkinColorsToId.TryGetValue((otherParts.skinColor, otherParts.skinColorDark), out var otherSkinId) && SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(otherSkinId))
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other skin color id unlocked: {otherSkinId}");
            newParts.skinColor = Random.Shared.NextSingle() > 0.5f ? selfParts.skinColor : otherParts.skinColor;
            newParts.skinColorDark = Random.Shared.NextSingle() > 0.5f ? selfParts.skinColorDark : otherParts.skinColorDark;
        }
        else
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other skin color id is locked: {otherSkinId}");
            newParts.skinColor = selfParts.skinColor;
            newParts.skinColorDark = selfParts.skinColorDark;
        }

        // Ear entries must match both the packed ear value and the other parent's skin id.
        // FirstOrDefault takes the first match, or null when there is none.
        var otherEarGene = GameData.Instance.FilterGene(g => g.part == "ear" && g.geneIndex == otherParts.ear && g.skinCustom.skin_color == otherSkinId).FirstOrDefault();
        if (otherEarGene != null && SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(otherEarGene.id))
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other ear gene unlocked: {otherParts.ear} id: {otherEarGene.id}");
            newParts.ear = Random.Shared.NextSingle() > 0.5f ? selfParts.ear : otherParts.ear;
        }
        else
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other ear gene is locked: {otherParts.ear}");
            newParts.ear = selfParts.ear;
        }

        // Face trait, and mouth below, match on geneIndex alone, with no colour index.
        var otherFaceTraitGene = GameData.Instance.FilterGene(g => g.part == "face_trait" && g.geneIndex == otherParts.faceTrait).FirstOrDefault();
        if (otherFaceTraitGene != null && SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(otherFaceTraitGene.id))
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other face trait gene unlocked: {otherParts.faceTrait} id: {otherFaceTraitGene.id}");
            newParts.faceTrait = Random.Shared.NextSingle() > 0.5f ? selfParts.faceTrait : otherParts.faceTrait;
        }
        else
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other face trait gene is locked: {otherParts.faceTrait}");
            newParts.faceTrait = selfParts.faceTrait;
        }

        // Eye and cheek entries must match both shape and colour index, so an unlocked shape in
        // another colour does not count.
        var otherEyeGene = GameData.Instance.FilterGene(g => g.part == "eye" && g.geneIndex == otherParts.eye && g.colorIndex == otherParts.eyeColor).FirstOrDefault();
        if (otherEyeGene != null && SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(otherEyeGene.id))
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other eye gene unlocked: {otherParts.eye} color: {otherParts.eyeColor} id: {otherEyeGene.id}");
            newParts.eye = Random.Shared.NextSingle() > 0.5f ? selfParts.eye : otherParts.eye;
            newParts.eyeColor = Random.Shared.NextSingle() > 0.5f ? selfParts.eyeColor : otherParts.eyeColor;
        }
        else
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other eye gene locked: {otherParts.eye} color: {otherParts.eyeColor}");
            newParts.eye = selfParts.eye;
            newParts.eyeColor = selfParts.eyeColor;
        }
        
        var otherCheekGene = GameData.Instance.FilterGene(g => g.part == "cheek" && g.geneIndex == otherParts.cheek && g.colorIndex == otherParts.cheekColor).FirstOrDefault();
        if (otherCheekGene != null && SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(otherCheekGene.id))
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other cheek gene unlocked: {otherParts.cheek} color: {otherParts.cheekColor} id: {otherCheekGene.id}");
            newParts.cheek = Random.Shared.NextSingle() > 0.5f ? selfParts.cheek : otherParts.cheek;
            newParts.cheekColor = Random.Shared.NextSingle() > 0.5f ? selfParts.cheekColor : otherParts.cheekColor;
        }
        else
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other cheek gene is locked: {otherParts.cheek} color: {otherParts.cheekColor}");
            newParts.cheek = selfParts.cheek;
            newParts.cheekColor = selfParts.cheekColor;
        }

        
        // mouth is compared in its packed form, letter*2 + case.
        var otherMouthGene = GameData.Instance.FilterGene(g => g.part == "mouth" && g.geneIndex == otherParts.mouth).FirstOrDefault();
        if (otherMouthGene != null && SaveSystem.Instance.CurProfile.GeneUnlocked.ContainsKey(otherMouthGene.id))
        {
            Log.Debug($"[GeneUtils] MarriageNextGene other cheek gene unlocked: {otherParts.mouth} id: {otherMouthGene.id}");
            newParts.mouth = Random.Shared.NextSingle() > 0.5f ? selfParts.mouth : otherParts.mouth;
        }
        else
        {
            newParts.mouth = selfParts.mouth;
        }
        Log.Debug($"MarriageNextGene: {newParts}");
        // The chosen parts are re-encoded, so the returned gene follows PartsToGeneString's case
        // order rather than either parent's spelling.
        var gene = PartsToGeneString(newParts);
        return gene;
    }
}
