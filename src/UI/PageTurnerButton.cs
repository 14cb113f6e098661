/*
 * A single numbered page button: pressing it sends the page index it was last drawn with to the
 * callback set by RegisterPageClick.
 */
namespace SELVILOR.UI;

using Godot;
using System;

//分页按钮
public partial class PageTurnerButton : NormalButton
{
    [Export]
    private Control normalView;
    [Export]
    private Control selectedView;

    [Export]
    private Label txtNormalNum;
    [Export]
    private Label txtSelectedNum;

    private Action<int> actPageClick;

    private int curPageIndex = 0;
    public override void _Ready()
    {
        base._Ready();
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        // The handler is added on entering the tree and removed in _ExitTree, so a button that
        // leaves and re-enters the tree is not hooked twice.
        ButtonDown += OnSelfClick;
    }

    public override void _ExitTree()
    {
        ButtonDown -= OnSelfClick;
        base._ExitTree();
    }

    public void RegisterPageClick(Action<int> act)
    {
        actPageClick = act;
    }

    public void UpdateView(int pageIndex, bool isSelected)
    {
        // The stored index is zero-based and the label shows it plus one, so index 0 reads "1".
        curPageIndex = pageIndex;
        normalView.Visible = !isSelected;
        selectedView.Visible = isSelected;
        txtNormalNum.Text = txtSelectedNum.Text = (curPageIndex + 1).ToString();
    }

    private void OnSelfClick()
    {
        actPageClick?.Invoke(curPageIndex);
    }
}
