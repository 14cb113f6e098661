/*
 * Parses bracket-tag markup into a tree whose nodes hold inclusive index ranges into the source
 * string. Plain text runs become Normal nodes. A paired tag such as [name=param]…[/name] becomes a
 * ClosedTag node whose inner text is parsed recursively. A lone tag with '=' becomes an OpenTag
 * leaf. PureTextLength counts visible units: each plain character counts one and each sprite tag
 * counts one. Substring rebuilds valid markup for the first N such units from that same tree.
 * Create must be used because it sets the stored text that the ranges index.
 */
using Godot;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SELVILOR.UI.RichText
{
public class RichTextTree
{
    /// <summary>
    /// The \1 backreference requires the closing name to equal the opening one. The groups are
    /// name, parameter (possibly empty) and inner text, e.g. "[color=red]hi[/color]" gives color,
    /// red, hi.
    /// </summary>
    public static Regex CloseTagRegex = new Regex(@"\[(.*?)=?(.*?)\](.*?)\[\/\1\]");

    /// <summary>
    /// Only tags containing '=' can match, so a bare unpaired tag like "[x]" is never an OpenTag.
    /// </summary>
    public static Regex OpenTagRegex = new Regex(@"\[(.*?)=(.*?)\]");

    public int PureTextLength { get; private set; }

    public RichTextNode Root;

    private string Text;

    public enum RichTextNodeType
    {
        Root,
        Normal,
        ClosedTag,
        OpenTag
    }

    public class RichTextNode
    {
        public RichTextNode Parent;

        public RichTextNodeType NodeType;

        /// <summary>
        /// Left and Right are inclusive, so Left 3 and Right 5 give a Length of 3.
        /// </summary>
        public int Left;

        public int Right;

        public int Length => Right - Left + 1;

        public string TagName;

        public string TagParameter;

        public List<RichTextNode> Children = new List<RichTextNode>();
        
        public void SetParent(RichTextNode Parent)
        {
            this.Parent = Parent;
            Parent.Children.Add(this);
        }

        /// <summary>
        /// For "[b]" this is 1+2=3, and for "[color=red]" it is 5+3+3=11. CreateInternal uses it to
        /// find where the inner text starts.
        /// </summary>
        public int LeftTagLength()
        {
            if (string.IsNullOrEmpty(TagParameter))
            {
                return TagName.Length + 2;
            }
            else
                return TagName.Length + TagParameter.Length + 3;
        }

        /// <summary>
        /// The '=' is written only when a parameter exists, mirroring how LeftTagLength measured
        /// the tag.
        /// </summary>
        public string OpenTagWrap(string Inner)
        {
            if (string.IsNullOrEmpty(TagParameter))
            {
                return $"[{TagName}]{Inner}[/{TagName}]";
            }
            else
                return $"[{TagName}={TagParameter}]{Inner}[/{TagName}]";
        }
    }

    public static RichTextTree Create(string Text)
    {
        var Result = new RichTextTree();
        var Root = new RichTextNode();
        Root.NodeType = RichTextNodeType.Root;
        Result.Root = Root;
        Result.Text = Text;
        // An empty string gives RightBorder -1, so the loop never runs, the trailing check sees
        // SegmentLeft 0 equal to 0, and the root stays childless with length 0.
        CreateInternal(Text, 0, Text.Length - 1, Root);
        Result.PureTextLength = Result.CalculatePureTextLength();
        return Result;
    }

    private static void CreateInternal(string Text, int LeftBorder, int RightBorder, RichTextNode Parent)
    {
        var SegmentLeft = LeftBorder;
        for (int i = LeftBorder; i <= RightBorder; i++)
        {
            if (Text[i] == '[')
            {
                // Plain text seen since the last tag is flushed as a Normal node before the
                // bracket is examined.
                if (i - SegmentLeft > 0)
                {
                    var NewNode = new RichTextNode();
                    NewNode.SetParent(Parent);
                    NewNode.NodeType = RichTextNodeType.Normal;
                    NewNode.Left = SegmentLeft;
                    NewNode.Right = i - 1;
                    SegmentLeft = i + 1;
                }

                // Paired tags are tried before lone tags, so "[a=b]x[/a]" becomes one ClosedTag
                // rather than an OpenTag plus text. The Index check rejects matches that start
                // later in the string.
                var CloseTagMatch = CloseTagRegex.Match(Text, i);
                if (CloseTagMatch.Success && CloseTagMatch.Index == i)
                {
                    var NewNode = new RichTextNode();
                    NewNode.SetParent(Parent);                    
                    NewNode.NodeType = RichTextNodeType.ClosedTag;
                    NewNode.Left = i;
                    NewNode.Right = i + CloseTagMatch.Length - 1;
                    NewNode.TagName = CloseTagMatch.Groups[1].Value;
                    NewNode.TagParameter = CloseTagMatch.Groups[2].Value;
                    // For "[b]hi[/b]" at i=0, the inner text starts at 0+3=3 and ends at 3+2-1=4,
                    // so the children cover only "hi".
                    var NextLeftBorder = i + NewNode.LeftTagLength();
                    var NextRightBorder = NextLeftBorder + CloseTagMatch.Groups[3].Length - 1;
                    CreateInternal(Text, NextLeftBorder, NextRightBorder, NewNode);
                    // This jumps to the last character of the closing tag, and the loop's i++
                    // resumes just after it.
                    i += CloseTagMatch.Length - 1;
                    SegmentLeft = i + 1;
                    continue;
                }

                var OpenTagMatch = OpenTagRegex.Match(Text, i);
                if (OpenTagMatch.Success && OpenTagMatch.Index == i)
                {
                    var NewNode = new RichTextNode();
                    NewNode.SetParent(Parent);                    
                    NewNode.NodeType = RichTextNodeType.OpenTag;
                    NewNode.Left = i;
                    NewNode.Right = i + OpenTagMatch.Length - 1;
                    NewNode.TagName = OpenTagMatch.Groups[1].Value;
                    NewNode.TagParameter = OpenTagMatch.Groups[2].Value;
                    i += OpenTagMatch.Length - 1;
                    SegmentLeft = i + 1;
                }
            }
        }

        // Text after the last tag, or a range with no tags at all, becomes a final Normal node.
        if(SegmentLeft != RightBorder + 1)
        {
            var NewNode = new RichTextNode();
            NewNode.SetParent(Parent);            
            NewNode.NodeType = RichTextNodeType.Normal;
            NewNode.Left = SegmentLeft;
            NewNode.Right = RightBorder;
            SegmentLeft = RightBorder + 2;
        } 
    }

    private int CalculatePureTextLength()
    {
        return CalculatePureTextLengthInternal(Root);
    }

    private int CalculatePureTextLengthInternal(RichTextNode Parent)
    {
        // For example, "[b]hi[/b][sprite=a]" counts 2 for the text plus 1 for the sprite, giving
        // 3.
        if(Parent.NodeType == RichTextNodeType.Normal)
        {
            return Parent.Length;
        }
        else if(Parent.NodeType == RichTextNodeType.OpenTag)
        {
            if (Parent.TagName == "sprite")
            {
                return 1;
            }
            else
                return 0;
        }
        else
        {
            int Result = 0;
            for (int i = 0; i < Parent.Children.Count; i++)
            {
                Result += CalculatePureTextLengthInternal(Parent.Children[i]);
            }
            return Result;
        }
    }

    /// <summary>
    /// Count is in visible units. For "ab[b]cd[/b]", Substring(3) gives "ab" (2), then "c" inside
    /// the bold tag, rebuilt as "ab[b]c[/b]".
    /// </summary>
    public string Substring(int Count)
    {
        string Result = "";
        SubstringInternal(Text, Count, Root, out Result);
        return Result;
    }

    private int SubstringInternal(string Text, int Count, RichTextNode Parent, out string Result)
    {
        if (Parent.NodeType == RichTextNodeType.Normal)
        {
            var RealCount = Mathf.Min(Count, Parent.Length);
            Result = Text.Substring(Parent.Left, RealCount);
            // The node's full length is returned rather than RealCount, so the caller's remaining
            // Count can drop to zero or below and end the loop.
            return Parent.Length;
        }
        else if (Parent.NodeType == RichTextNodeType.OpenTag)
        {
            if (Parent.TagName == "sprite")
            {
                Result = "[sprite=" + Parent.TagParameter + "]";
                return 1;
            }
            else
            {
                Result = "";
                return 0;
            }
        }
        else
        {
            var sb = new StringBuilder();
            var OutCount = 0;
            for (int i = 0; i < Parent.Children.Count; i++)
            {
                var innerCount = SubstringInternal(Text, Count, Parent.Children[i], out var InnerStr);
                OutCount += innerCount;
                sb.Append(InnerStr);
                Count -= innerCount;
                // Once the budget is spent, all later siblings are dropped. A partially used
                // paired tag is still closed by OpenTagWrap.
                if(Count <= 0)
                {
                    break;
                }
            }
            // The root has no tag of its own, so its children are joined without wrapping.
            if(Parent.NodeType == RichTextNodeType.Root)
            {
                Result = sb.ToString();
            }
            else
            {
                Result = Parent.OpenTagWrap(sb.ToString());
            }
            return OutCount;
        }
    }
}
}
