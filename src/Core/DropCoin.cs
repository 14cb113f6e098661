/*
 * Simulates one dropped reward that falls under gravity, bounces twice and then rests on a ground
 * line until it is collected. It is collected by mouse hover, mouse motion, overlap with an area
 * named AreaDetector, or the PeakWeddingCandy signal. Collection tweens the node to a target point
 * and then credits the reward to SaveSystem before freeing itself. A static counter shared by all
 * drops tracks those not yet collected, and once it reaches 50, drops collect themselves on
 * landing. SetData must run before any collection, because collection reads item.
 */
using Godot;
using System.Collections.Generic;
using SELVILOR.Misc;
using SELVILOR.UI;

namespace SELVILOR.Core
{
	public partial class DropCoin : Node2D
	{
		/// <summary>
		/// Global Y coordinate of the landing line; SetGroundY can replace it at runtime.
		/// </summary>
		[Export]
		private float _groundY = 1100;
		[Export]
        private float _gravity = 1;
        /// <summary>
        /// In _Ready the horizontal start speed is picked at random between the min and max fields,
        /// so drops spread sideways.
        /// </summary>
        [Export]
        private float _hVelocityMin = -10;
        [Export]
        private float _hVelocityMax = 10;

        // _velocity 就是ItemDrop实际的速度向量
        private Vector2 _velocity;
        // _bounces 游戏中允许掉落item反弹的次数
        private int _bounces = 2;
        // _dropping item在允许下落的过程中，一直为TRUE
        private bool _dropping = true;

        // item是ItemDrop静态的数据模板
        public GameItem item;
        // 掉落物的数量
        public int count;

		// 全局金币数量
		public static int globalCoinCount = 0;

        [Export]
        // 物品掉落时播放声音
        private AudioStreamPlayer _droppedSound;
        [Export]
		// 物品拾取时，播放的声音
		private AudioStreamPlayer _pickedUpSound;

        /// <summary>
        /// Unix seconds taken in _Ready; the pickup handlers require 0.35 s to have passed since
        /// then.
        /// </summary>
        private double _readyTime = 0;
        /// <summary>
        /// Becomes non-null once collection has started; the handlers check it so that a drop is
        /// never collected twice.
        /// </summary>
        private Tween _flyTween = null;
        
        /// <summary>
        /// Set by SetFlyEndPointOverride; when set, it takes precedence over both default fly
        /// targets.
        /// </summary>
        private bool isEndPointOverride = false;
        private Vector2 endPointOverride;

        public override void _Ready()
        {
            base._Ready();
            
            // 初始化对应物品的速度
            float hVelocity = MathUtils.RandomRange(_hVelocityMin, _hVelocityMax);
            // Vertical speed starts at zero, so the drop falls from rest.
            _velocity = new(hVelocity, 0f);

            // 记录_ready的时间，从此刻开始可拾取
            _readyTime = Time.GetUnixTimeFromSystem();
            
            //对金币计数+1
            DropCoin.globalCoinCount++;

            // 监听PeakWeddingCandy信号
            GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PeakWeddingCandy, Callable.From(OnPeakWeddingCandy));
        }

        public override void _ExitTree()
        {
            // 取消监听
            GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.PeakWeddingCandy, Callable.From(OnPeakWeddingCandy));
            base._ExitTree();
        }

        public void SetGroundY(float groundY)
        {
            _groundY = groundY;
        }

        /// <summary>
        /// 物资奖励掉落后，自动飞进背包时的动画
        /// </summary>
        /// <param name="endPoint"></param>
        public void SetFlyEndPointOverride(Vector2 endPoint)
        {
            isEndPointOverride = true;
            endPointOverride = endPoint;

        }

        public override void _Process(double delta)
        {
            base._Process(delta);

            if (!_dropping)
                return;

            float _delta = (float)delta;
            // Gravity is scaled by frame time, so velocity is in units per second.
            _velocity += Vector2.Down * _gravity * _delta;
            GlobalPosition += _velocity * _delta;
            // Landing counts only while the drop moves downward, so a bounce that starts below the
            // line is not caught again.
            if (GlobalPosition.Y >= _groundY && _velocity.Y > 0)
            {
                // Example: landing at (8, 20) gives (2, -15) and leaves one bounce; the next
                // landing leaves zero; the third landing pins the drop to the line and stops it.
                if (_bounces == 0)
                {
                    GlobalPosition = new Vector2(GlobalPosition.X, _groundY);
                    _dropping = false;

                    // 判断金币数量
                    if (globalCoinCount >= 50)
                    {
                        // 金币过多时直接收集
                        DoCollectFlying();
                    }                    
                }
                else
                {
                    // The drop sound plays only on the first landing.
                    if (_bounces == 2)
                        PlayDropSound();
                    _bounces -= 1;
                    _velocity = new Vector2(_velocity.X * 0.25f, _velocity.Y * -0.75f);
                }
            }
        }

        public void SetData(GameItem item, int count)
        {
            this.item = item;
            this.count = count;

            // Needs a child node named Sprite2D.
            Sprite2D sprite = GetNode<Sprite2D>("Sprite2D");

            // 数值为999的奖励作为金币处理
            if (item.id == GameItem.CoinId)
            {
                // Coin stacks of 100 or more and of 10–99 get different textures and draw orders;
                // below 10 the scene's own texture stays.
                if (count >= 100)
                {
                    sprite.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_coin_b.png");
                    sprite.Scale = new Vector2(0.4f, 0.4f);
                    sprite.ZIndex = 2;
                }
                else if (count >= 10)
                {
                    sprite.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_coin_a.png");
                    sprite.Scale = new Vector2(0.4f, 0.4f);
                    sprite.ZIndex = 1;
                }
            }
			else
			{
				GD.Print($"DropCoin.SetData id: {item.id} count: {count}");
				sprite.Texture = GD.Load<Texture2D>("res://textures/items/" + item.icon + ".png");
			}
        }

        public void OnMouseEnter()
        {
            if (_flyTween != null)
                return;
            if (Time.GetUnixTimeFromSystem() - _readyTime >= 0.35f)
            {
                _dropping = false;
                DoCollectFlying();
            }
        }


        public void OnAreaEnter(Area2D area) 
        { 
            // Overlaps with areas of any other name are ignored.
            if (area.Name != "AreaDetector") 
                return;

            if (_flyTween != null)
                return;

            if (Time.GetUnixTimeFromSystem() - _readyTime >= 0.35f)
            {
                _dropping = false;
                DoCollectFlying();
            }
        }


        public void OnAreaInputEvent(Node viewport, InputEvent input, int shapeIndex)
        { 
            if (_flyTween != null)
                return;
            // Only mouse motion triggers pickup; clicks and other input do nothing.
            if (input is InputEventMouseMotion)
            {
                if (Time.GetUnixTimeFromSystem() - _readyTime >= 0.35f)
                {
                    _dropping = false;
                    DoCollectFlying();
                }
            }
        }

        private void DoCollectFlying()
        {
            PlayPickUpSound();
            // Coins and other items fly to different fixed points, given in the node's parent
            // space because the tween moves position.
            Vector2 point = new(761, 1167);
            if (item.id != GameItem.CoinId)
            {
                point = new(1055, 662);
            }
            if (isEndPointOverride)
            {
                point = endPointOverride;
            }
            _flyTween = CreateTween();
            // Moves the node to the target in 0.1 s, then calls FlyFinished to grant the reward.
            _flyTween.TweenProperty(this, "position", point, 0.1f);
            _flyTween.TweenCallback(Callable.From(FlyFinished));
            // The counter drops as soon as the flight starts, so the limit of 50 counts only drops
            // that are still waiting.
            DropCoin.globalCoinCount--;
        }

        private void FlyFinished()
        {
            // QueueFree defers deletion, so the reward code below still runs.
            QueueFree();
            if (item.id == GameItem.CoinId)
            {
                SaveSystem.Instance.Money += count;
            }
            else if (item.id == 3001)
			{
				// 扬声器，特殊处理
				SaveSystem.Instance.CollectItem(item);
			}
			else if (item.id >= 8000 && item.id <= 9000)
			{
                // 物品卡带，特殊处理
				if (count > 0)
				{
					// Ids 8000–9000 inclusive are collected once per unit of count.
					for (int i = 0;i < count;i++)
                    {
						SaveSystem.Instance.CollectItem(item);
					}
				}
			}
			else
            {
				// Other items are only marked as unlocked, and count is not used.
				SaveSystem.Instance.CurProfile.Unlocked.TryAdd(item.id, true);
            }
		}

        private void PlayDropSound()
        {
            // Playback starts 0.07 s into the stream.
            _droppedSound.Play(0.07f);
        }

        // 物品拾取时，音效播放
        private void PlayPickUpSound()
        {
            // 金币拾取音效
            string pickupSoundName = "coins/Act_Collect_Coin_{0}.wav";
            // 传入到 SoundSystem.PlayRadomSound 方法
            SoundSystem.Instance.PlayRadomSound(pickupSoundName, 1, 5, 6f, false, 0f);
        }

        private void OnPeakWeddingCandy()
        {
            if (_flyTween != null)
                return;
            Node node;
            // If the main_menu view is not found, this signal does not collect the drop.
            if(HUD.Instance.TryFindView("main_menu",out node))
            {
                if (node is MainMenu mainMenu)
                {
                    SetFlyEndPointOverride(mainMenu.DroneHornPoint.GlobalPosition);
                    DoCollectFlying();
                }
            }
            
        }
    }
}
