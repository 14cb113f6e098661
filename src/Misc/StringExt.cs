/*
 * String helpers for rarity display names, identifier case conversion, width-limited truncation
 * and seconds-to-clock formatting.
 */
using System;
using System.Linq;

namespace SELVILOR.Misc;

public static class StringExt
{
    /// <summary>
    /// Enum values not listed here throw ArgumentOutOfRangeException.
    /// </summary>
    public static string RarityToChinese(RarityEnum rarity)
    {
        return rarity switch
        {
            RarityEnum.White => "玻璃",
            RarityEnum.Green => "萤石",
            RarityEnum.Blue => "水晶",
            RarityEnum.Pink => "珍珠",
            RarityEnum.Rainbow => "彩虹",
            _ => throw new ArgumentOutOfRangeException(nameof(rarity), rarity, null)
        };
    }
    
    /// <summary>
    /// 头字母大写
    /// </summary>
    public static string CapitalizeFirstLetter(this string str)
    {
        // An empty string throws because str[0] does not exist. Only the first character changes.
        var firstLetter = char.ToUpperInvariant(str[0]);
        return firstLetter + str[1..];
    }
    
    /// <summary>
    /// 下划线转为大驼峰
    /// </summary>
    public static string CapitalizeWithNoSpaces(this string str)
    {
        // "foo_bar" becomes "FooBar". An empty segment, from a leading, trailing or doubled
        // underscore, throws inside CapitalizeFirstLetter.
        var words = str.Split('_');
        return words.Aggregate("", (current, word) => current + word.CapitalizeFirstLetter());
    }

    public static string GetSubStringByLength(this string Text, int LimitSize)
    {
        // Measures display width on UTF-16 little-endian bytes. The low byte of each character
        // counts 1 and the high byte adds 1 when non-zero, so ASCII has width 1 and a CJK
        // character width 2. Scanning stops once LimitSize units are filled.
        var buffer = System.Text.Encoding.Unicode.GetBytes(Text);

        int FillSize = 0, i;
        for (i = 0; i < buffer.GetLength(0) && FillSize < LimitSize; ++i)
        {
            if (i % 2 == 0)
                ++FillSize;
            else
            {
                //is GB
                if (buffer[i] > 0) ++FillSize;
            }
        }

        //checkbound
        if (i % 2 == 1)
        {
            // Stopping on a high byte means only half a character was counted. A wide character is
            // dropped by stepping back, and a narrow one is kept by stepping past it. For example,
            // "ab" with limit 1 gives "a", "中a" with limit 1 gives "", and "中" with limit 2 gives
            // "中".
            if (buffer[i] > 0)
                --i;
            else
                ++i;
        }
        LimitSize = i;

        return System.Text.Encoding.Unicode.GetString(buffer, 0, i);
    }
    
    public static string GetTimeString(this float time)
    {
        // The hh field is the hours component, so whole days are dropped: 90000 seconds prints
        // 01:00:00.
        var span = TimeSpan.FromSeconds(time);
        return span.ToString(@"hh\:mm\:ss");
    }
}
