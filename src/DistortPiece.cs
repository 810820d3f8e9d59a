/*
 * A data-only component that stores an integer Id, a transform matrix, a Lo/Hi box, a Room value
 * and a name on an object.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using DunGen;
using Random = UnityEngine.Random;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace BackroomsLevel0;
internal class DistortPiece : MonoBehaviour
{
    public int Id;
    public Matrix4x4 M;
    public Vector3 Lo, Hi;
    public float Room;
    public string Name;
}
