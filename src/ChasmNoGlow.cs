using UnityEngine;

namespace BackroomsLevel0
{
    // Clears the emissive colour on every renderer below this object.
    internal sealed class ChasmNoGlow : MonoBehaviour
    {
        void Start()
        {
            var mpb = new MaterialPropertyBlock();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                r.GetPropertyBlock(mpb);
                // Going through a property block overrides emission per renderer without changing
                // the shared materials.
                mpb.SetColor("_EmissiveColor", Color.black);
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
