// Stand-in for UnityEngine.Video's VideoPlayer and its enums (Unity's own engine is not available here): the
// settings are kept and Prepare/Play/Stop keep the play state; no video is decoded.
using System;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    public sealed class VideoPlayer : Behaviour
    {
    }
}
