/*
 * Encodes Steam lobby ids as short base-62 codes and decodes them back. LobbyId2Code and
 * Code2LobbyId cast between long and ulong, so a negative id maps to a large unsigned value and
 * casts back to the same id.
 */
using System;
using System.Text;

namespace SELVILOR.Misc;

public class SteamUtils
{
    // 定义62进制字符集：0-9, A-Z, a-z
    private const string Base62Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
    
    /// <summary>
    /// 将unsigned long转换为62进制字符串
    /// </summary>
    /// <param name="value">待转换的无符号长整数</param>
    /// <returns>62进制编码后的字符串</returns>
    public static string ToBase62(ulong value)
    {
        // Zero is handled here because the loop below would emit no digits for it.
        if (value == 0) return "0";
        
        var sb = new StringBuilder();
        
        // Digits come out least significant first and are inserted at the front. For example, 125
        // = 2*62 + 1 gives "21".
        while (value != 0)
        {
            var remainder = (int)(value % 62);
            sb.Insert(0, Base62Chars[remainder]); // 逆序插入
            value /= 62;
        }
        
        return sb.ToString();
    }
    
    /// <summary>
    /// 将62进制字符串解码为unsigned long
    /// </summary>
    /// <param name="base62String">62进制编码的字符串</param>
    /// <returns>解码后的无符号长整数</returns>
    public static ulong FromBase62(string base62String)
    {
        if (string.IsNullOrEmpty(base62String))
            throw new ArgumentException("输入字符串不能为空");
        
        ulong result = 0;
        ulong multiplier = 1;
        
        // 从右往左解析（权重从1开始）
        for (var i = base62String.Length - 1; i >= 0; i--)
        {
            var c = base62String[i];
            // The lookup is case-sensitive: 'A' is 10 and 'a' is 36.
            var value = Base62Chars.IndexOf(c);
            
            if (value == -1)
                throw new ArgumentException($"无效的 62 进制字符: {c}");
            
            // 检查乘法溢出
            if (multiplier > ulong.MaxValue / 62 && i > 0)
                throw new OverflowException("62 进制字符串表示的数值超出 ulong 范围");
            
            // The guard above rejects a large multiplier only while more digits remain, because
            // the final multiplier *= 62 is never used. The check below detects a wrapped addition
            // by the sum falling below the term just added. For example, "10" decodes as 0*1 +
            // 1*62 = 62.
            result += (ulong)value * multiplier;

            // 检查加法溢出
            if (result < (ulong)value * multiplier)
                throw new OverflowException("62 进制字符串表示的数值超出 ulong 范围");
            
            multiplier *= 62;
        }
        
        return result;
    }
    public static string LobbyId2Code(long lobbyId)
    {
        return ToBase62((ulong)lobbyId);
    }
    public static long Code2LobbyId(string lobbyCode)
    {
        return (long)FromBase62(lobbyCode);
    }
}
