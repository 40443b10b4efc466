/*
 * Removes its game object once accumulated frame time reaches life seconds.
 */
using UnityEngine;
namespace ReanimatedMadaraMod {
public sealed class DestroyAfter : MonoBehaviour { public float life=2f; float t; void Update(){ t+=Time.deltaTime; if(t>=life) Destroy(gameObject);} }
}
