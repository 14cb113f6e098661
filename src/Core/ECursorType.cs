namespace SELVILOR.Core;

public enum ECursorType
{
    /// <summary>
    /// The Chinese notes give each cursor style's meaning.
    /// </summary>
    Arrow,//箭头
    Move,//移动
    ClickHover,//点击准备
    ClickDown,//点击按下
    PooScoop,//撅屎
    EggHammer,//砸鸡蛋
    Hammer,//锤子
    FondleHover,//抚摸准备
    FondleDown,//抚摸中
    Drag,//抓手拖拽
    Brush,//玩耍
}
