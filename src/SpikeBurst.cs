/*
 * Animates added spike transforms rising with overshoot, holding, then sinking, each offset by its
 * delay, then removes itself.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ReanimatedMadaraMod {
public sealed class SpikeBurst : MonoBehaviour {
    public float hold=0.9f,sink=0.8f; float t; readonly List<(Transform s,float scale,float delay)> list=new List<(Transform s,float scale,float delay)>();
    public void Add(Transform s,float scale,float delay){s.localScale=new Vector3(scale,0f,scale);list.Add((s,scale,delay));}
    void Update(){
        t+=Time.deltaTime;
        foreach(var (s,scale,delay) in list) if(s){ float u=t-delay;
            // Rise takes 0.22s with overshoot, then holds full height, then eases down over sink.
            float d= u<0.22f?WoodKit.Back(u/0.22f,2.2f):(u<0.22f+hold?1f:1f-WoodKit.Ease((u-0.22f-hold)/sink));
            s.localScale=new Vector3(scale*(0.6f+0.4f*Mathf.Clamp01(d)),scale*Mathf.Max(0f,d),scale*(0.6f+0.4f*Mathf.Clamp01(d)));
        }
        // Total run is 0.3+0.9+0.8+0.2 = 2.2s by default.
        if(t>0.3f+hold+sink+0.2f) Destroy(gameObject);
    }
}
}
