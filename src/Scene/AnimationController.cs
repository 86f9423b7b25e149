/*
 * Plays the scene's animation: keeps each animated node's keyed transforms and, while Playing,
 * advances the time each frame and moves the nodes (children of the root, by name) to the
 * transform between the keys around it. At the end it loops or stops. Setting CurrentTime or
 * Progress (0..1 of TotalTime) seeks.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationController : MonoBehaviour
{
    public UIParam<bool> HasAnimation = new UIParam<bool>(false);
    public UIParam<bool> Playing = new UIParam<bool>(false);
    public UIParam<bool> LoopAnimation = new UIParam<bool>(false);
    public UIParam<float> Progress = new UIParam<float>(0);
    public UIParam<float> CurrentTime = new UIParam<float>(0);
    public UIParam<float> TotalTime = new UIParam<float>(0);

    readonly Dictionary<string, colibri.Animation> animations = new Dictionary<string, colibri.Animation>();
    bool seeking;

    void Awake()
    {
        CurrentTime.OnChange += Seek;
        Progress.OnChange += progress => Seek(progress * TotalTime.Value);
    }

    public void Handle(colibri.Action action, colibri.Animation animation)
    {
        if (action == colibri.Action.Delete)
            animations.Remove(animation.node);
        else
            animations[animation.node] = animation;
        float total = 0;
        foreach (var a in animations.Values)
            total = Mathf.Max(total, a.totalTime);
        TotalTime.Value = total;
        HasAnimation.Value = animations.Count > 0;
    }

    void Update()
    {
        if (!Playing.Value)
            return;
        // Play at the end starts over.
        float time = CurrentTime.Value < TotalTime.Value ? CurrentTime.Value + Time.deltaTime : 0;
        if (time >= TotalTime.Value)
        {
            if (LoopAnimation.Value && TotalTime.Value > 0)
            {
                time %= TotalTime.Value;
            }
            else
            {
                time = TotalTime.Value;
                Playing.Value = false;
            }
        }
        Seek(time);
    }

    /// <summary>
    /// Sets both times and moves every animated node: position and scale go linearly between
    /// the two keys around the time, rotation spherically.
    /// </summary>
    void Seek(float time)
    {
        if (seeking)
            return;
        seeking = true;
        CurrentTime.Value = time;
        Progress.Value = TotalTime.Value > 0 ? time / TotalTime.Value : 0;
        seeking = false;
        foreach (var a in animations.Values)
        {
            var node = transform.Find(a.node);
            if (node == null || a.keys.Length == 0)
                continue;
            int next = 0;
            while (next < a.keys.Length - 1 && a.keys[next].time < time)
                next++;
            var prev = a.keys[Mathf.Max(next - 1, 0)];
            var from = Convert.Matrix(prev.worldMatrix);
            var to = Convert.Matrix(a.keys[next].worldMatrix);
            float span = a.keys[next].time - prev.time;
            float t = span > 0 ? Mathf.Clamp01((time - prev.time) / span) : 1;
            node.localPosition = Vector3.Lerp(from.GetColumn(3), to.GetColumn(3), t);
            node.localRotation = Quaternion.Slerp(from.rotation, to.rotation, t);
            node.localScale = Vector3.Lerp(from.lossyScale, to.lossyScale, t);
        }
    }

    public void Clear()
    {
        animations.Clear();
        Playing.Value = false;
        HasAnimation.Value = false;
        TotalTime.Value = 0;
        Seek(0);
    }
}
