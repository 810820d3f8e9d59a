using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace BackroomsLevel0;

/// Names of the navigation probe markers; the bake postfix does nothing.
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.BakeDunGenNavMesh))]
internal static class PrNavProbe
{
	public const string Low = "BR_NavProbe_Low";
	public const string High = "BR_NavProbe_High";
	public const string In = "BR_NavProbe_In";
	public const string DoorPrefix = "BR_NavProbe_Door";

	/// <summary>
	/// The postfix body is empty, so patching BakeDunGenNavMesh changes nothing in the bake.
	/// </summary>
	[HarmonyPostfix]
	static void Postfix()
	{
	}
}
