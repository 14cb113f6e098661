/*
 * Base for game windows that adds a cursor scene shown only while the mouse is inside, plays an
 * opening grow-and-fade animation on a Control, forwards key input through a global signal, and
 * closes through the HUD. Subscribing to the save-window signal needs an explicit RegisterEvent
 * call, while _ExitTree disconnects it and frees the cursor.
 */
using SELVILOR.Core;
using Godot;
using System.Threading.Tasks;

namespace SELVILOR.UI;

public partial class WindowBase : Window
	{
		public string ViewName;
		public Vector2I InitialSize;
		public float InitialSizeScale;
		public Polygon2D ClickArea;

		Cursor cursor;

		[Export]
		private bool UseTween = false;

		[Export]
		private Control TweenRoot;

		private Vector2 originalSize;
		private Vector2 originalPos;

		private bool isReady = false;
		private bool isAfterReady = false;

		public virtual void OnOpen(object args)
		{
		}

		/// <summary>
		/// Not called from _Ready, so a window only reacts to OpenSaveWindow after its owner calls
		/// this.
		/// </summary>
		public void RegisterEvent()
		{
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.OpenSaveWindow,
				Callable.From(OnOpenSaveWindow));
		}

		public override void _Ready()
		{
			base._Ready();

			// 加载 cursor 资源
			{
				// The cursor is a child of this window, so showing and hiding it on mouse enter
				// and exit limits it to this window's area.
				var res = GD.Load<PackedScene>("res://scenes/cursor.tscn");
				cursor = res.Instantiate<Cursor>();
				AddChild(cursor);
			}

			// 【MouseEntered】【MouseExited】
			{
				MouseEntered += OnMouseEntered;
				MouseExited += OnMouseExited;
			}

			// 初始化数据
			InitTweenData();

			// 打开窗口（动画）
			OpenTween();
		}

		void _AfterReady()
		{
			if (!isReady)
			{
				return;
			}
		}

		public override void _ExitTree()
		{
			ClickArea = null;

			if (GlobalSignals.Instance.IsConnected(GlobalSignals.SignalName.OpenSaveWindow,
				Callable.From(OnOpenSaveWindow)))
			{
				GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.OpenSaveWindow,
					Callable.From(OnOpenSaveWindow));
			}

			if (cursor != null)
			{
				cursor.QueueFree();
				cursor = null;
			}

			base._ExitTree();
		}

		public override void _Process(double delta)
		{
		}

		/// <summary>
		/// Only key events are re-emitted; mouse and other events pass through untouched.
		/// </summary>
		public override void _Input(InputEvent @event)
		{
			base._Input(@event);
			// 上报输入事件
			if (@event is InputEventKey inputEvent)
			{
				GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.WindowInput, inputEvent);
			}
		}

		public void CloseSelf()
		{
			// When a closing tween exists, the HUD removal waits for its callback so the animation
			// can finish first; otherwise the window closes at once.
			var tween = CloseTween();
			if (tween != null)
			{
				tween.TweenCallback(Callable.From(() =>
				{
					HUD.Instance.Close(ViewName);
				}));
			}
			else
			{
				HUD.Instance.Close(ViewName);
			}
		}

		private void OnOpenSaveWindow()
		{
			// Every open window except the save window itself closes when the save window is
			// requested.
			if (ViewName != "save_window")
			{
				CloseSelf();
			}
		}

		public void SetInitialSize(Vector2I size, float initialSizeScale)
		{
			InitialSize = size;
			InitialSizeScale = initialSizeScale;
		}

		void OnMouseEntered()
		{
			// 切换鼠标指针样式
			if (cursor != null)
			{
				cursor.Show();
			}
		}
		void OnMouseExited()
		{
			if (cursor != null)
			{
				cursor.Hide();
			}
		}

		void InitTweenData()
		{
			// An exported TweenRoot takes priority; otherwise the first Control child is used,
			// with ClipContents set so its content is cut off while its height is animated from
			// zero.
			if (UseTween && TweenRoot == null)
			{
				// 1.设置动画主节点
				int size = GetChildCount();
				for (int i = 0; i < size; i++)
				{
					var node = GetChild(i);
					if (node is Control ctl)
					{
						TweenRoot = ctl;
						TweenRoot.ClipContents = true;
						break;
					}
				}
			}
		}

		async void OpenTween()
		{
			if (TweenRoot == null)
			{
				return;
			}

			// 获取原始大小、位置
			originalSize = TweenRoot.Size;
			originalPos = TweenRoot.Position;

			// 设置动画参数
			var height = 0;
			TweenRoot.Size = new Vector2(TweenRoot.Size.X, height);
			// For an original size of 400x300, the root starts 0 high at y 150 and fully
			// transparent. After a 0.3 s wait, it grows back to 300 and moves to y 0 over 0.4 s
			// with Back easing, which briefly overshoots, while fading in over 0.3 s.
			TweenRoot.Position = new Vector2(originalPos.X, originalSize.Y * 0.5f);
			TweenRoot.Modulate = new Color(TweenRoot.Modulate.R, TweenRoot.Modulate.G, TweenRoot.Modulate.B, 0);

			var duration = 0.4f;
			var easeType = Tween.EaseType.Out;
			var transType = Tween.TransitionType.Back;

			// 开始动画
			var tween = CreateTween();
			tween.TweenInterval(0.3f);
			tween.TweenProperty(TweenRoot, "size", new Vector2(TweenRoot.Size.X, originalSize.Y), duration)
				.SetEase(easeType).SetTrans(transType);
			tween.Parallel()
				.TweenProperty(TweenRoot, "position", new Vector2(originalPos.X, 0), duration)
				.SetEase(easeType).SetTrans(transType);

			var modulateR = TweenRoot.Modulate.R;
			var modulateG = TweenRoot.Modulate.G;
			var modulateB = TweenRoot.Modulate.B;
			tween.Parallel()
				.TweenProperty(TweenRoot, "modulate", new Color(modulateR, modulateG, modulateB, 1), 0.3f)
				.SetEase(easeType).SetTrans(Tween.TransitionType.Linear);
		}

		Tween CloseTween()
		{
			return null;
		}
	}
