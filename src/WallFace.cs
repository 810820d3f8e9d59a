using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0
{
	// One straight run of wall plane and its ledger of every opening cut into it, dims in metres.
	internal sealed class WallFace
	{
		/// <summary>
		/// O is the face origin, A its run direction and N its normal. Point and Lateral scale
		/// along A directly.
		/// </summary>
		public Vector3 O, N, A;
		public float Len;
		public bool Perimeter;
		public readonly List<OpeningRecord> Openings = new List<OpeningRecord>();

		// A point on the face: s along the wall, d off the plane, y up.
		public Vector3 Point(float s, float d = 0f, float y = 0f) => O + A * s + N * d + Vector3.up * y;

		// The face's normal in plan (x, z).
		public Vector2 OutV => new Vector2(N.x, N.z);

		/// <summary>
		/// Projects p onto A from O. Offsets off the plane and in height drop out.
		/// </summary>
		public float Lateral(Vector3 p) => Vector3.Dot(p - O, A);
	}
}
