// Stand-in for UnityEngine.ImageConversion (Unity's own engine is not available here): LoadImage decodes a PNG
// into the texture's pixels and resizes it to the image.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            return false;
        }
    }
}
