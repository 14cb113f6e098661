using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core;

/// <summary>
/// 声音系统
/// </summary>
public partial class SoundSystem: Node
{
    //背景音乐播放器
    private AudioStreamPlayer2D bgmPlayer;
    
    //环境音乐播放器
    private AudioStreamPlayer2D envPlayer;
    
    //播放循环音频的播放器
    private Godot.Collections.Dictionary<string, AudioStreamPlayer2D> dictLoopAudioPlayer = new();

    public static SoundSystem Instance { get; private set; }

    //音频播放器回收队列
    private Queue<AudioStreamPlayer2D> queAudioPlayer = new();        

    public override void _Ready()
    {
        var stop = new Stopwatch();
        stop.Start();
        base._Ready();
        // No earlier instance is checked, so the last SoundSystem to become ready becomes
        // Instance.
        Instance = this;
        stop.Stop();
        Log.Debug($"[SoundSystem] time: {stop.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// 播放背景音乐
    /// </summary>
    public void PlayBGM(string soundName, float volume)
    {
        // The player is created on the first call and reused afterwards, so a later call replaces
        // the stream and restarts playback.
        if (bgmPlayer == null)
        {
            //创建一个2D播放器
            bgmPlayer = new AudioStreamPlayer2D();

            AddChild(bgmPlayer);
        }

        string path = $"res://sounds/{soundName}";

        AudioStream tempSound = GD.Load<AudioStream>(path);
            
        bgmPlayer.Stream = tempSound;

        //设置播放器使用的音频总线
        bgmPlayer.Bus = "BGM";
            
        bgmPlayer.VolumeDb = volume;
            
        bgmPlayer.Play();
    }
        
    /// <summary>
    /// 停止背景音乐
    /// </summary>
    public void StopBGM()
    {
        if (bgmPlayer == null) return;
        bgmPlayer.Stop();
    }

    /// <summary>
    /// 播放环境音乐
    /// </summary>
    public void PlayEnvSound(string soundName, float volume)
    {
        if (envPlayer == null)
        {
            envPlayer = new AudioStreamPlayer2D();
            // Restarting on Finished keeps ambient sound looping whatever the stream's own loop
            // setting is; the handler is attached only once, when the player is created.
            envPlayer.Finished += () => { envPlayer.Play(); };
            AddChild(envPlayer);
        }

        string path = $"res://sounds/{soundName}";

        AudioStream tempSound = GD.Load<AudioStream>(path);
            
        envPlayer.Stream = tempSound;
            
        //设置播放器使用的音频总线
        envPlayer.Bus = "ENV";
            
        envPlayer.VolumeDb = volume;
            
        envPlayer.Play();
    }
        
    /// <summary>
    /// 停止环境音乐
    /// </summary>
    public void StopEnvSound()
    {
        if (envPlayer == null) return;
        envPlayer.Stop();
    }

    /// <summary>
    /// 播放声音
    /// </summary>
    public AudioStreamPlayer2D PlaySound(string soundName, float volume = 0, bool loop = false, float fromPosition = 0)
    {
        // A second looping request for a name that is already looping returns null instead of a
        // player, so callers must handle null.
        if (loop && dictLoopAudioPlayer.ContainsKey(soundName))
        {
            return null;
        }

        string path = $"res://sounds/{soundName}";

        AudioStream tempSound = GD.Load<AudioStream>(path);

        AudioStreamPlayer2D player;

        // Pooled players serve only one-shots; they still carry the recycle handler from their
        // creation, so they return to the queue again when done.
        if (queAudioPlayer.Count > 0 && !loop)
        {
            //从回收队列取一个播放器
            player = queAudioPlayer.Dequeue();
        }
        else
        {
            player = new AudioStreamPlayer2D();

            if (loop)
            {
                player.Finished += () =>
                {
                    player.Play();
                };
                // Add would throw on a duplicate key, which the early return above prevents.
                dictLoopAudioPlayer.Add(soundName, player);
            }
            else
            {
                player.Finished += () =>
                {
                    RecycleAudioPlayer(player);
                };
            }

            AddChild(player);
        }
            
        //播放器要播放的音频
        player.Stream = tempSound;
            
        //播放器使用的音频总线
        player.Bus = "SFX";
            
        player.VolumeDb = volume;
            
        // fromPosition is the offset in seconds into the stream.
        player.Play(fromPosition);

        return player;
    }

    /// <summary>
    /// 播放音效
    /// Verb1、Verb2、Verb3........
    /// </summary>
    public AudioStreamPlayer2D PlayRadomSound(string soundName, int startIndex, int endIndex, float volume = 0, bool loop = false, float fromPosition = 0)
    {
        //随机生成一个[startIndex-endIndex]的数
        var index = Random.Shared.Next(startIndex, endIndex + 1);
        // Random.Shared.Next excludes its upper bound, hence endIndex + 1 above. Single-digit
        // indices get a leading zero: with "Verb{0}.wav", range 1 to 3 and a roll of 2, the path
        // becomes "Verb02.wav", while 12 stays "12".
        string index2 = index.ToString();
        if (index2.Length <= 1)
        {
            index2 = "0" + index2;
        }

        // soundName needs a {0} placeholder for the index; without one the same file plays every
        // time.
        var result = String.Format(soundName, index2);

        var audioPlayer = PlaySound(result, volume, loop, fromPosition);

        return audioPlayer;
    }

    /// <summary>
    /// 销毁循环音频
    /// </summary>
    public void DestroyLoopAudio(string soundName)
    {
        if (dictLoopAudioPlayer.TryGetValue(soundName, out AudioStreamPlayer2D player))
        {
            // Removing the key lets a later looping PlaySound for this name create a new player.
            player.QueueFree();
            dictLoopAudioPlayer.Remove(soundName);
        }
    }

    /// <summary>
    /// 回收播放器
    /// </summary>
    private void RecycleAudioPlayer(AudioStreamPlayer2D player)
    {
        //停止播放音频
        player.Stop();

        // Stopped players wait here until the next non-looping PlaySound reuses them.
        queAudioPlayer.Enqueue(player);
    }

    /// <summary>
    /// 设置指定总线的音量
    /// </summary>
    /// <param name="busName"> 总线名称 </param>
    /// <param name="volume"> 当前音量 </param>
    /// <param name="maxVolume"> 音量对应的最大值，假设有100作为音量的最大值</param>
    public void SetVolume(string busName, float volume, float maxVolume = 100)
    {
        //将0-maxVolume的音量转换为0-1
        float ratio = volume / maxVolume;
            
        //将0-1的音量值转换为dB值,最低为-80
        float dB = LinearToDecibels(ratio);
        
        // Example: volume 50 of 100 gives ratio 0.5, about -6.02 dB; 0 gives -80 dB; 200 of 100
        // gives about +6.02 dB, since nothing caps the ratio above 1.
        GD.Print($"SetVolume bus: {busName} dB: {dB}");

        //根据总线名称获取总线索引
        int busIndex = AudioServer.GetBusIndex(busName);

        AudioServer.SetBusVolumeDb(busIndex, dB);
    }

    /// <summary>
    /// 将音量的 线性比(0-1)值转换为分贝值
    /// </summary>
    /// <param name="linearVolume"></param>
    /// <param name="dBMin"> 分贝的最小值 </param>
    /// <returns></returns>
    private static float LinearToDecibels(float linearVolume, float dBMin = -80)
    {
        //避免出现无限小
        if (linearVolume <= 0) return dBMin;
            
        //实现线性比到dB的转换
        float dB = 20 * MathF.Log10(linearVolume);
        // Log10 of a ratio below 1 is negative, so full volume is 0 dB and each halving drops
        // about 6 dB; ratios under 0.0001 would fall below -80 and the return clamps them.
        GD.Print($"dB: {dB} log: {Mathf.Log(linearVolume)} linearVolume: {linearVolume}");

        //限制最小值
        return Mathf.Max(dB, dBMin);
    }
}
