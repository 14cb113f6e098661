/*
 * Shows a row of numbered page buttons and tracks the selected page. Init keeps the exported
 * button as the first entry and duplicates it to fill the row, and every button reports its clicks
 * to OnPageClick. OnPageChanged clamps the index, stores it, calls the registered callback and
 * redraws through UpdateView. SetMaxPageNum only stores the limit, which takes effect at the next
 * redraw.
 */
namespace SELVILOR.UI;

using Godot;
using System;
using System.Collections.Generic;

//翻页组件
//翻页组件在pageparent下实例化pageNum个的pageObj
public partial class PageTurner : Control
{
    [Export]
    private Control pageParent;
    [Export]
    private PageTurnerButton pageObj;

    private int curSeletedPageIndex = 0;

    private int pageNum = 1;                 //单页个数(用于计算按钮显示的页的值)

    private int maxNum = 1;                    //最大页数

    private List<PageTurnerButton> listPages = new List<PageTurnerButton>();

    private Action<int> pageTurnAct;      //翻页回调函数

    public override void _Ready()
    {

    }

    public override void _ExitTree()
    {
        pageTurnAct = null;
    }

    //showPageNum:显示的数量
    public void Init(int showPageNum)
    {
        // Until SetMaxPageNum is called, the page count equals the button count.
        maxNum = pageNum = showPageNum;
        pageObj.RegisterPageClick(OnPageClick);
        // The exported button is the first entry, so only pageNum - 1 copies are made.
        listPages.Add(pageObj);
        for (int i = 1; i < pageNum; ++i)
        {
            var obj = pageObj.Duplicate() as PageTurnerButton;
            pageParent.AddChild(obj);
            obj.RegisterPageClick(OnPageClick);
            listPages.Add(obj);
        }
        UpdateView();
    }
    //设置最大的页面数量
    public void SetMaxPageNum(int maxPageNum)
    {
        maxNum = maxPageNum;
    }

    private void UpdateView()
    {
        // Integer division snaps to the start of the group holding the selection: with pageNum 5
        // and selection 7, the start is 5 and the buttons cover indices 5 to 9, labelled 6 to 10.
        int startShowNum = curSeletedPageIndex / pageNum * pageNum;
        for (int i = 0; i < listPages.Count; ++i)
        {
            var obj = listPages[i];
            // With maxNum 8 in that example, the buttons for 8 and 9 are hidden.
            bool isHide = startShowNum >= maxNum;
            obj.Visible = !isHide;
            if (!isHide)
            {
                obj.UpdateView(startShowNum, startShowNum == curSeletedPageIndex);
            }
            startShowNum += 1;
        }
    }

    //注册翻页事件回调
    public void RegisterPageChangeEvent(Action<int> act)
    {
        pageTurnAct = act;
    }

    private void OnBtnLeftClick()
    {
        OnPageChanged(curSeletedPageIndex - 1);

    }
    private void OnBtnRightClick()
    {
        OnPageChanged(curSeletedPageIndex + 1);
    }

    private void OnPageClick(int pageIndex)
    {
        OnPageChanged(pageIndex);
    }

    private void OnPageChanged(int pageIndex)
    {
        // Out-of-range requests clamp to the first or last page. If maxNum is 0 the upper clamp
        // gives 0.
        int newPageIndex = pageIndex;
        if (pageIndex < 0)
        {
            newPageIndex = 0;
        }
        else if (pageIndex >= maxNum)
        {
            newPageIndex = Math.Max(maxNum - 1, 0);
        }
        // Picking the current page again returns early, so the callback fires only on real
        // changes.
        if (newPageIndex == curSeletedPageIndex)
        {
            return;
        }
        curSeletedPageIndex = newPageIndex;
        pageTurnAct?.Invoke(curSeletedPageIndex);
        UpdateView();
    }

    public int GetCurPageIndex()
    {
        return curSeletedPageIndex;
    }
}
