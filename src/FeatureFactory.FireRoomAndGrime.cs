using System.Linq;
using UnityEngine;

namespace BackroomsLevel0
{
	static partial class FeatureFactory
	{
		static void FireRoom(TileBuildContext ctx, WallPlan plan)
		{
			// ----- Shell: brick back wall either side of the firebox, and a chimney breast above it. -----
			float H = ctx.H, back = ctx.HalfD - 0.1f;
			// The firebox sits in the back wall and faces into the room.
			float hx = -3f, hz = back - 0.5f;
			float NIL = hx - 0.575f, NIR = hx + 0.575f, W = back - WallBand, fbZ = back - 0.04f;
			var h = ctx.Mesh("home_brick_painted");
			// The two brick panels are 1.5 − 0.575 = 0.925 m wide each. With the 1.15 m mouth they
			// make the 3 m covered by the single collider below.
			h.SolidBox(new Vector3((hx - 1.5f + NIL) / 2, H / 2, W), new Vector3(NIL - (hx - 1.5f), H, 0.5f), 0, 1.2f);
			h.SolidBox(new Vector3((NIR + hx + 1.5f) / 2, H / 2, W), new Vector3(hx + 1.5f - NIR, H, 0.5f), 0, 1.2f);
			// The breast is as wide as the mouth and reaches from the 1.35 m lintel height to the
			// ceiling.
			h.SolidBox(new Vector3(hx, (1.35f + H) / 2, W), new Vector3(1.15f, H - Tread - 0.95f, 0.5f), 0, 1.2f, false);
			ctx.Collider(new Vector3(hx, H / 2, W), new Vector3(3, H, 0.5f));
			var hb = ctx.Mesh("home_hearth_tile");
			var hm = ctx.Mesh("home_trim");
			// Raised hearth in front of the firebox, with a trim rim on three sides.
			float lipH = SkylightWell, outer = 1.65f;
			hb.SolidBox(new Vector3(hx, 0.2f, hz - lipH / 2 + 0.05f), new Vector3(2 * outer, Tread, lipH + 0.1f), 0, GreatRoomFurred);
			ctx.Collider(new Vector3(hx, 0.2f, hz - lipH / 2 + 0.05f), new Vector3(2 * outer, Tread, lipH + 0.1f));
			hm.SolidBox(new Vector3(hx, 0.38f, hz - lipH - 0.015f), new Vector3(2 * outer + 0.03f, 0.05f, 0.04f), 0, 1);
			foreach (float sideC in new[] { -1f, 1f })
				hm.SolidBox(new Vector3(hx + sideC * (outer + 0.015f), 0.38f, hz - lipH / 2 + 0.03f), new Vector3(0.04f, 0.05f, lipH + 0.07f), 0, 1);
			// Firebox floor, level with the hearth top.
			hb.FlatRect(NIL, hz, NIR, fbZ, Tread + 0.002f, true, GreatRoomFurred);
			var hf = ctx.Mesh("home_firebrick");
			// Firebrick back and splayed sides, from the hearth up to the lintel.
			float fw = 0.828f, ridgeY = 1.35f, uvTop = 0.95f / 1.2f;
			hf.Quad(new Vector3(hx + fw / 2, Tread, fbZ), new Vector3(hx + fw / 2, ridgeY, fbZ), new Vector3(hx - fw / 2, ridgeY, fbZ), new Vector3(hx - fw / 2, Tread, fbZ), Vector3.back, Vector2.zero, new Vector2(0, uvTop), new Vector2(fw / 1.2f, uvTop), new Vector2(fw / 1.2f, 0));
			foreach (float sc in new[] { -1f, 1f })
			{
				// jn is the front corner at the 0.575 half-mouth, and et is the back corner at
				// fw/2 = 0.414, so each side splays inward by about 0.16 m toward the back.
				var jn = new Vector3(hx + sc * 1.15f / 2f, 0, hz);
				var et = new Vector3(hx + sc * fw / 2f, 0, fbZ);
				// Crossing up with the side's run gives a horizontal vector square to the splayed
				// side.
				var mo = Vector3.Cross(Vector3.up, et - jn);
				var slopeN = mo.normalized * -sc;
				// The sign from -sc alone does not fix which way the normal faces, so it is
				// flipped if needed to point toward the mouth centre (hx, hz), into the firebox.
				if (Vector3.Dot(slopeN, new Vector3(hx, 0, hz) - jn) < 0) slopeN = -slopeN;
				hf.Quad(jn + Vector3.up * Tread, jn + Vector3.up * ridgeY, et + Vector3.up * ridgeY, et + Vector3.up * Tread, slopeN, Vector2.zero, new Vector2(0, uvTop), new Vector2(0.5f / 1.2f, uvTop), new Vector2(0.5f / 1.2f, 0));
			}
			hf.FlatRect(NIL, hz, NIR, fbZ, ridgeY, false, 1.2f);
			// Void behind the firebox, doorway-width.
			ctx.Mesh(VoidKey).FlatRect(hx - fw / 2, fbZ - 0.2f, hx + fw / 2, fbZ - PanelLift, ridgeY - 0.01f, false, 1f);
			// Mouth: the fire panel on the back of the firebox.
			float baseY = 0.9225f;
			// The panel is inset 0.05 m from each side and sits 4 mm in front of the firebrick
			// back, so the two quads don't z-fight.
			ctx.Mesh("home_firebox").Quad(new Vector3(hx + fw / 2 - 0.05f, baseY, fbZ - 0.004f), new Vector3(hx + fw / 2 - 0.05f, ridgeY, fbZ - 0.004f), new Vector3(hx - fw / 2 + 0.05f, ridgeY, fbZ - 0.004f), new Vector3(hx - fw / 2 + 0.05f, baseY, fbZ - 0.004f), Vector3.back, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
			// Surround on the front face.
			float nz = hz - 0.006f;
			hb.SolidBox(new Vector3(NIL - 0.085f, Tread + 0.56f, nz), new Vector3(ThermoW, 1.12f, 0.012f), 0, GreatRoomFurred);
			hb.SolidBox(new Vector3(NIR + 0.085f, Tread + 0.56f, nz), new Vector3(ThermoW, 1.12f, 0.012f), 0, GreatRoomFurred);
			hb.SolidBox(new Vector3(hx, ridgeY + ThermoW / 2, nz), new Vector3(1.15f, ThermoW, 0.012f), 0, GreatRoomFurred);
			// Trim pilasters either side of the surround, each with base, capital and fluting.
			float eL = NIL - ThermoW, eR = NIR + ThermoW, plateBack = hz - ThermoD;
			foreach (float sx in new[] { eL - 0.085f, eR + 0.085f })
			{
				hm.SolidBox(new Vector3(sx, 0.72f, plateBack), new Vector3(ThermoW, 1.44f, 0.07f), 0, 1);
				hm.SolidBox(new Vector3(sx, 0.09f, plateBack - 0.01f), new Vector3(0.21f, 0.18f, 0.09f), 0, 1);
				hm.SolidBox(new Vector3(sx, 1.42f, plateBack - 0.01f), new Vector3(0.2f, 0.05f, 0.09f), 0, 1);
				foreach (float dy in new[] { -0.045f, 0f, 0.045f })
					ctx.Mesh("home_firebox").SolidBox(new Vector3(sx + dy, 0.8f, hz - 0.07f - 0.001f), new Vector3(0.012f, 0.97f, 0.002f), 0, 1);
			}
			// This spans both pilaster centres plus 0.085 m beyond each.
			float housingW = eR - eL + 0.34f;
			hm.SolidBox(new Vector3(hx, 1.58f, plateBack), new Vector3(housingW, 0.28f, 0.07f), 0, 1);
			hm.SolidBox(new Vector3(hx, 1.58f, hz - 0.07f - 0.006f), new Vector3(housingW * 0.55f, CurbT, 0.012f), 0, 1);
			// Mantel shelf across the whole surround, with a moulding and brackets under it.
			hm.SolidBox(new Vector3(hx, 1.58f + 0.175f, hz - CurbH), new Vector3(housingW + 0.2f, 0.06f, TbSlab), 0, 1, true, true);
			hm.SolidBox(new Vector3(hx, 1.58f + 0.175f - 0.05f, hz - 0.1f), new Vector3(housingW + 0.08f, 0.04f, 0.2f), 0, 1);
			foreach (float sx in new[] { eL - 0.085f, eR + 0.085f })
				hm.SolidBox(new Vector3(sx, 1.58f + 0.08f, hz - 0.1f), new Vector3(0.09f, 0.12f, 0.2f), 0, 1);
			ctx.Collider(new Vector3(hx, 1.58f + 0.175f, hz - CurbH), new Vector3(housingW + 0.2f, 0.06f, TbSlab));
			var wood = ctx.Mesh(WoodKey);
			var brass = ctx.Mesh(BrassKey);
			// A small wooden block and a brass dish on the mantel.
			wood.SolidBox(new Vector3(hx, 1.895f, hz - CurbH), new Vector3(RiseH, 0.22f, 0.12f), 0, 1);
			brass.Cylinder(new Vector3(hx, 1.9f, hz - 0.21f), 0.07f, 0.004f, 16);
			// Candlesticks at each end of the mantel.
			foreach (float sx in new[] { -1f, 1f })
			{
				// The candlesticks are inset 0.12 m from the housing ends. The y value is the
				// shelf centre plus half its 0.06 m thickness, which is the shelf top.
				var p = new Vector3(hx + sx * (housingW / 2 - 0.12f), 1.58f + 0.175f + 0.03f, hz - CurbH);
				brass.Cylinder(p, 0.045f, 0.015f, 12);
				brass.Cylinder(p + Vector3.up * 0.015f, 0.014f, 0.2f, 8);
				hm.Cylinder(p + Vector3.up * 0.015f + Vector3.up * 0.2f, 0.011f, 0.12f, 8);
			}
			// Log grate in the firebox: dark irons under three logs.
			var gap = ctx.Mesh(GapKey);
			float shaftY = 0.52f;
			float shaftZ = fbZ - 0.18f;
			foreach (float sC in new[] { NIL + 0.18f, hx, NIR - 0.18f })
			{
				gap.Tube(new Vector3(sC, 0.43f, shaftZ - 0.18f), new Vector3(sC, 0.46f, shaftZ + 0.1f), 0.012f, 6);
			}
			gap.Tube(new Vector3(NIL + CurbH, 0.45f, shaftZ - ThermoW), new Vector3(NIR - CurbH, 0.45f, shaftZ - ThermoW), 0.012f, 6);
			foreach (float cx in new[] { NIL + 0.16f, NIR - 0.16f })
				gap.Tube(new Vector3(cx, Tread, shaftZ - 0.18f), new Vector3(cx, GreatRoomFurred, shaftZ - 0.2f), 0.014f, 6);
			wood.Tube(new Vector3(NIL + 0.2f, shaftY, shaftZ), new Vector3(NIR - 0.2f, shaftY, shaftZ + 0.03f), 0.065f, 9);
			wood.Tube(new Vector3(NIL + 0.26f, shaftY + 0.02f, shaftZ - 0.13f), new Vector3(NIR - RiseH, shaftY, shaftZ - 0.09f), 0.06f, 9);
			wood.Tube(new Vector3(hx - RiseH, shaftY + 0.1f, shaftZ - CurbH), new Vector3(hx + 0.28f, shaftY + 0.13f, shaftZ + 0.02f), 0.055f, 9);
			// Fire-tool stand beside the hearth: brass base and post, a cross bar, and three hanging tools.
			{
				var stand = new Vector3(hx + outer + TbSlab, 0, hz - WallBand);
				brass.Cylinder(stand, 0.11f, 0.03f, 16);
				brass.Tube(stand + Vector3.up * 0.03f, stand + Vector3.up * 0.82f, 0.012f, 8);
				brass.Tube(stand + new Vector3(-0.09f, SkylightWell, 0), stand + new Vector3(0.09f, SkylightWell, 0), 0.008f, 6);
				brass.Cylinder(stand + Vector3.up * 0.82f, 0.03f, 0.05f, 10);
				foreach (float d in new[] { -0.08f, 0f, 0.08f })
				{
					gap.Tube(stand + new Vector3(d, 0.12f, 0.03f), stand + new Vector3(d * 0.6f, 0.68f, 0.02f), 0.008f, 6);
					brass.Tube(stand + new Vector3(d * 0.6f, 0.68f, 0.02f), stand + new Vector3(d * 0.55f, 0.76f, 0.02f), 0.014f, 8);
				}
				gap.SolidBox(stand + new Vector3(-0.08f, 0.12f, 0.03f), new Vector3(0.07f, 0.1f, 0.01f));
				ctx.Collider(stand + Vector3.up * BeamT, new Vector3(WallBand, 0.84f, WallBand));
			}
			// Dropped band along the ceiling across the room.
			float wi0 = -ctx.HalfW + 0.1f, wi1 = 4.92f;
			hm.SolidBox(new Vector3((wi0 + wi1) / 2, H - 0.25f, -1.5f), new Vector3(wi1 - wi0, 0.5f, GreatRoomFurred), 0, 1, false, true);
			// This covers z −2.1 to −0.9, which is 0.6 m either side of the band centred at −1.5.
			ctx.NoPanelZones.Add(new Rect(wi0, -2.1f, wi1 - wi0, 1.2f));
			// Stair halls: solid blocks at the front and back of the east side, each with a trim strip
			// on its inner face, leaving the middle open.
			float hallX0 = 5.08f, hallX1 = ctx.HalfW - 0.1f;
			float stHallF = -ctx.HalfD + 0.1f, stHallB = ctx.HalfD - 0.1f;
			float stairF = -5.5f, stairZf = PlatX;
			var stB = ctx.Mesh(ctx.WallKey);
			foreach (var (zm, zp) in new[] { (stHallF, stairF), (stairZf, stHallB) })
			{
				var c = new Vector3((hallX0 + hallX1) / 2, H / 2, (zm + zp) / 2);
				var s = new Vector3(hallX1 - hallX0, H, zp - zm);
				stB.SolidBox(c, s, 0, 2f, false);
				ctx.Collider(c, s);
				// The grid is blocked 0.1 m further west than the solid block, which keeps
				// placements off its face.
				ctx.Grid.Mark(Rect.MinMaxRect(hallX0 - 0.1f, zm, hallX1, zp), Cell.Blocked);
				// The trim strip sits 0.01 m into the open run from the hall's inner face. Only
				// the front hall starts at stHallF.
				float siF = zm == stHallF ? stairF + 0.01f : stairZf - 0.01f;
				hm.SolidBox(new Vector3((hallX0 + hallX1) / 2, 0.5875f, siF), new Vector3(hallX1 - hallX0, 0.135f, PanelLift), 0, 1);
			}
			// Lowered ceiling over the open middle run, down to the opening top.
			float opModT = FireRoomOpeningTop;
			var oq1 = new Vector3((hallX0 + hallX1) / 2f, (opModT + H) / 2f, (stairF + stairZf) / 2f);
			var os1 = new Vector3(hallX1 - hallX0, H - opModT, stairZf - stairF);
			ctx.Mesh(ctx.CeilingKey).SolidBox(oq1, os1, 0, 1, false, true);
			ctx.Collider(oq1, os1);
			ctx.NoPanelZones.Add(new Rect(5f, -ctx.HalfD, ctx.HalfW - 5f, 2f * ctx.HalfD));
			// Stair fixtures at both ends of the open run.
			foreach (float shz in new[] { stairF + 2.7f, stairZf - 2.7f })
				TileFactory.StairFixture(ctx, (hallX0 + hallX1) / 2, shz, opModT, false, false, false); {
					float trimX = 4.9125f;
					float baseTop = 3.92f;
					foreach (float zs in new[] { stairF - 0.06f, stairZf + 0.06f })
						hm.SolidBox(new Vector3(trimX, baseTop / 2, zs), new Vector3(0.025f, baseTop, 0.12f), 0, 1);
					hm.SolidBox(new Vector3(trimX, 3.86f, (stairF + stairZf) / 2), new Vector3(0.025f, 0.12f, stairZf - stairF + RiseH), 0, 1);
					// Claim the wall behind the fireplace and the walls east of the opening trim
					// so nothing else is painted there.
					foreach (var f2 in plan.Faces)
					{
						var fb2 = f2.O + f2.A * f2.Len;
						// Perimeter faces whose normal points -z are the back wall. The claim
						// spans the 3 m breast plus GreatRoomFurred each side. Min and Max are
						// used because the face may run either way.
						if (f2.Perimeter && f2.N.z < -0.9f)
						{
							float la = f2.Lateral(new Vector3(hx - 1.5f - GreatRoomFurred, 0, back)), lb = f2.Lateral(new Vector3(hx + 1.5f + GreatRoomFurred, 0, back));
							plan.ClaimWall(f2, Mathf.Min(la, lb), Mathf.Max(la, lb), 0, H);
						}
						// Faces running along z are claimed whole when east of x = 4.8. The
						// continue keeps them out of the x-split below.
						if (Mathf.Abs(f2.A.z) > 0.9f)
						{
							if (f2.O.x > 4.8f) plan.ClaimWall(f2, 0, f2.Len, 0, H);
							continue;
						}
						if (Mathf.Max(f2.O.x, fb2.x) <= 4.8f) continue;
						// lpx is where x = 4.8 falls along the face. The claim runs from there to
						// the east end, clamped to [0, Len] on either direction.
						float lpx = f2.Lateral(new Vector3(4.8f, 0, f2.O.z));
						if (f2.A.x > 0) plan.ClaimWall(f2, Mathf.Max(0f, lpx), f2.Len, 0, H);
						else plan.ClaimWall(f2, 0, Mathf.Min(f2.Len, lpx), 0, H);
					}
					// Hearth set in front of the fireplace, and sometimes a chair in the open run.
					FurnitureFactory.PlaceFixed(ctx, LoungePieces.FireSet(ctx), new Vector2(hx, 3f), 0, 0, true);
					var bedPos = new Vector2(ctx.Range(hallX0 + 1.5f, hallX1 - 1.2f), ctx.Range(stairF + 1.5f, stairZf - 1.5f));
					if (ctx.Range(0f, 1f) < 0.55f) FurnitureFactory.PlaceFixed(ctx, OfficePieces.Chair(ctx), bedPos, ctx.Range(0f, 360f), 0.52f, true);
			}
		}

		// Grime scale: grows with √(area/250), clamped to 1-2.5, so large rooms get more grime.
		private static float SizeF(TileBuildContext ctx)
			=> Mathf.Clamp(Mathf.Sqrt(ctx.HalfW * ctx.HalfD * 4 / 250), 1f, 2.5f);
		/// <summary>
		/// SizeF grows with room area. In a 20 × 20 m room SizeF = √1.6 ≈ 1.26, so n = 4 becomes 5.
		/// Rooms of 250 m² or less keep n unchanged.
		/// </summary>
		private static int Scaled(TileBuildContext ctx, int n)
			=> Mathf.RoundToInt(n * SizeF(ctx));

		/// <summary>Floor stains: clustered patches, large washes and small marks,
		/// each a grime decal under a CarpetStain holder. Skipped on dropped tiles.</summary>
		static void CarpetStains(TileBuildContext ctx)
		{
			if (ctx.Spec.Drop > 0) return;
			bool l0d = ctx.Biome.Id == "L0D";
			// L0D tiles always get stains, and others only by chance.
			if (!ctx.Chance(l0d ? 1 : L0SoffitDrop)) return;
			float ex = ctx.HalfW - 0.5f, ey = ctx.HalfD - 0.5f;
			// Stains stay 0.5 m inside the walls. Rooms whose inset half-size is below
			// GreatRoomFurred get none.
			if (ex < GreatRoomFurred || ey < GreatRoomFurred) return;
			// Patches: each spot stamps one or several decals up to 1.6 m apart.
			int nArea = Scaled(ctx, l0d ? ctx.RangeInt(2, 6) : ctx.RangeInt(1, 4));
			for (int i = 0; i < nArea; i++)
			{
				var spot = new Vector2(ctx.Range(-ex, ex), ctx.Range(-ey, ey));
				int stamps = ctx.Chance(DivingRimH) ? 1 : ctx.RangeInt(2, 4);
				for (int k = 0; k < stamps; k++)
				{
					var c = spot + (k == 0 ? Vector2.zero : new Vector2(ctx.Range(-1.6f, 1.6f), ctx.Range(-1.6f, 1.6f)));
					// Extra stamps outside the inset area are dropped, not clamped, so a patch
					// near a wall can come out smaller.
					if (Mathf.Abs(c.x) > ex || Mathf.Abs(c.y) > ey) continue;
					float sc = ctx.Chance(l0d ? OutpostWall : CurbH) ? ctx.Range(1.1f, 2.1f) : ctx.Range(WallBand, 0.9f);
					int kind = 28 + ctx.RangeInt(0, 8);
					var o = ctx.Child($"{CarpetStainName}", new Vector3(c.x, 0f, c.y));
					var g = ctx.Child(GrimePrefix + kind, Vector3.up * 0.05f, o.gameObject);
					// The decal projects straight down with a random spin about the vertical.
					g.transform.localRotation = Quaternion.LookRotation(Vector3.down, Quaternion.Euler(0, ctx.Range(0, 360), 0) * Vector3.forward);
					g.transform.localScale = new Vector3(2f * sc * (ctx.Chance(0.5f) ? 1 : -1), 2f * sc * ctx.Range(0.65f, 1.35f) * (ctx.Chance(0.5f) ? 1 : -1), l0d ? ctx.Range(0.75f, 1f) : ctx.Range(Tread, SkylightWell));
				}
			}
			// Large washes 1.4–3.2 m.
			int nDense = Scaled(ctx, l0d ? ctx.RangeInt(2, 5) : ctx.RangeInt(1, 4));
			for (int i = 0; i < nDense; i++)
			{
				var p = new Vector2(ctx.Range(-ex, ex), ctx.Range(-ey, ey));
				float sc = ctx.Range(1.4f, 3.2f);
				int kind = 28 + (ctx.Chance(0.5f) ? 2 : 6);
				var o = ctx.Child($"{CarpetStainName}", new Vector3(p.x, 0f, p.y));
				var g = ctx.Child(GrimePrefix + kind, Vector3.up * 0.05f, o.gameObject);
				g.transform.localRotation = Quaternion.LookRotation(Vector3.down, Quaternion.Euler(0, ctx.Range(0, 360), 0) * Vector3.forward);
				g.transform.localScale = new Vector3(2f * sc, 2f * sc * ctx.Range(0.6f, 1.4f), l0d ? ctx.Range(0.7f, 1f) : ctx.Range(0.5f, 0.8f));
			}
			// Small marks; a quarter of tiles get none.
			int nMarks = Scaled(ctx, ctx.Chance(0.25f) ? 0 : ctx.RangeInt(l0d ? 4 : 2, l0d ? 13 : 8));
			for (int i = 0; i < nMarks; i++)
			{
				var p = new Vector2(ctx.Range(-ex, ex), ctx.Range(-ey, ey));
				float sc = ctx.Range(0.1f, OutpostWall);
				int kind = 28 + 4 * ctx.RangeInt(0, 2) + (!ctx.Chance(0.6f) ? 1 : 0);
				var o = ctx.Child($"{CarpetStainName}", new Vector3(p.x, 0f, p.y));
				var g = ctx.Child(GrimePrefix + kind, Vector3.up * 0.05f, o.gameObject);
				g.transform.localRotation = Quaternion.LookRotation(Vector3.down, Quaternion.Euler(0, ctx.Range(0, 360), 0) * Vector3.forward);
				g.transform.localScale = new Vector3(2f * sc, 2f * sc * ctx.Range(0.7f, 1.3f), l0d ? ctx.Range(0.8f, 1f) : ctx.Range(0.5f, 0.85f));
			}
		}

		/// <summary>Ceiling smudges: a few large grime decals per tile,
		/// facing down from just under the ceiling.</summary>
		static void CeilingGrime(TileBuildContext ctx)
		{
			if (!ctx.Chance(L0SoffitDrop)) return;
			int n = Scaled(ctx, ctx.RangeInt(2, 7));
			// Kind 0 appears twice, so it is drawn two times in five.
			int[] kindOf = { 0, 3, 5, 2, 0 };
			for (int i = 0; i < n; i++)
			{
				int kind = kindOf[ctx.RangeInt(0, kindOf.Length)];
				int g = kind + (ctx.Chance(0.5f) ? 6 : 0);
				// Kind 0 smudges are the large ones, 1 to 3 m.
				float sx = kind == 0 ? ctx.Range(1f, 3f) : ctx.Range(0.6f, 1.6f);
				float sz = sx * ctx.Range(0.6f, 1.1f);
				// This keeps the whole smudge 0.6 m in from the walls.
				float x = ctx.Range(-ctx.HalfW + 0.6f + sx / 2, ctx.HalfW - 0.6f - sx / 2);
				float z = ctx.Range(-ctx.HalfD + 0.6f + sz / 2, ctx.HalfD - 0.6f - sz / 2);
				// Flipping both axes keeps the decal facing down while varying its look.
				var o = ctx.Child($"{GrimePrefix}{g}", new Vector3(x, ctx.H - 0.05f, z));
				// The decal projects up at the ceiling, then spins randomly about that axis.
				o.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward) * Quaternion.Euler(0, 0, ctx.Range(0, 360));
				o.transform.localScale = new Vector3(sx * (ctx.Chance(0.5f) ? 1 : -1), sz * (ctx.Chance(0.5f) ? 1 : -1), ctx.Range(Tread, SkylightWell));
			}
		}

		/// <summary>Wall grime: splashes, bleeds, streaks, floor bands and rings,
		/// sized and placed by the decal's kind, kept clear of openings.</summary>
		static void WallGrime(TileBuildContext ctx, WallPlan plan)
		{
			int n = Scaled(ctx, ctx.RangeInt(6, 12));
			// The try cap, 50 × ceil(SizeF), keeps the loop finite when faces are too short or
			// full of openings. With SizeF 1.26 it allows 100 tries.
			for (int placed = 0, tries = 0; placed < n && tries < 50 * Mathf.CeilToInt(SizeF(ctx)); tries++)
			{
				var face = PickFace(ctx, plan, 1.2f, false);
				// With no usable face no later try can succeed, so the whole pass ends.
				if (face == null) return;
				int pick = ctx.RangeInt(0, 12);
				int square = GrimeTextures.Kind(pick);
				float len, hgt, y;
				float tilt = 0;
				bool flip = false;
				switch (square)
				{
					case 1: // splash just under the ceiling
						len = ctx.Range(0.8f, 2.0f); hgt = ctx.Range(1.0f, 2.0f); y = ctx.H - 0.04f - hgt / 2f; break;
					case 2: // mid-height bleed
						len = ctx.Range(0.5f, 1.4f); hgt = len * ctx.Range(0.5f, 0.9f);
						y = ctx.Range(0.9f, 1.9f); tilt = ctx.Range(-30f, 30f); flip = ctx.Chance(0.5f); break;
					case 3: // streak, low on the wall or near the ceiling
						len = ctx.Range(0.5f, 1.5f);
						hgt = len * ctx.Range(0.7f, 1.3f);
						y = ctx.Chance(0.6f) ? ctx.Range(0.25f, 0.9f) : ctx.H - ctx.Range(0.4f, 1f);
						tilt = ctx.Range(0f, 360f); flip = ctx.Chance(0.5f);
						break;
					case 4: // wide band along the floor
						len = ctx.Range(2f, 4.5f); hgt = ctx.Range(0.3f, 0.7f); y = ctx.Range(0f, 0.05f) + hgt / 2f; break;
					case 5: // mid-height spot
						len = ctx.Range(0.6f, 1.4f); hgt = len * ctx.Range(0.9f, 1.3f);
						y = ctx.Range(0.5f, 1.7f); tilt = ctx.Range(-15f, 15f); break;
					default: // ring standing on the floor
						len = ctx.Range(0.9f, 2.8f); hgt = len * ctx.Range(0.55f, 0.95f);
						y = hgt / 2f; tilt = ctx.Range(-6f, 6f); break;
				}
				if (face.Len < len + TbSlab) continue;
				// This keeps a CurbH gap from both ends of the face.
				float lat = ctx.Range(CurbH, face.Len - len - CurbH);
				// Openings are real state: no grime painted over a window or a door.
				bool blocked = false;
				foreach (var op in face.Openings)
				{
					float oc = face.Lateral(op.Center);
					// This is an interval overlap test: the decal covers [lat, lat+len] and the
					// opening covers its centre ± half its width, widened by CurbH. A 1 m opening
					// centred at 3 covers 2.5 to 3.5 before the margin.
					if (lat + len > oc - op.Width * 0.5f - CurbH && lat < oc + op.Width * 0.5f + CurbH)
					{
						blocked = true;
						break;
					}
				}
				if (blocked) continue;
				// The decal is centred at lat + len/2, 0.05 m off the wall, and named by pick,
				// while its shape came from GrimeTextures.Kind(pick).
				var g = ctx.Child($"{GrimePrefix}{pick}", face.Point(lat + len / 2f, 0.05f, y), null, 0);
				// The decal faces into the wall, and tilt spins it about that axis.
				g.transform.localRotation = Quaternion.LookRotation(-face.N, Vector3.up) * Quaternion.Euler(0, 0, tilt);
				g.transform.localScale = new Vector3(len * (ctx.Chance(0.5f) ? 1 : -1), hgt * (flip ? -1f : 1f), ctx.Range(0.45f, 0.68f));
				// Only successful placements count, so rejected tries use up the cap but not the
				// target.
				placed++;
			}
		}

		/// <summary>Wall tears: on 70% of tiles, a few large torn-paper decals
		/// high on the walls, kept clear of openings.</summary>
		static void WallTears(TileBuildContext ctx, WallPlan plan)
		{
			if (!ctx.Chance(SkylightWell)) return;
			int n = Scaled(ctx, ctx.RangeInt(1, 5));
			for (int placed = 0, tries = 0; placed < n && tries < 30 * Mathf.CeilToInt(SizeF(ctx)); tries++)
			{
				var face = PickFace(ctx, plan, 1.2f, false);
				if (face == null) return;
				float len = ctx.Range(0.5f, 2.4f);
				float hgt = len * ctx.Range(DivingRimH, 0.9f);
				// The Max keeps the upper bound above WallBand + hgt/2 when a tall tear would not
				// otherwise fit under the ceiling.
				float y = ctx.Range(CurbH + hgt / 2f, Mathf.Max(WallBand + hgt / 2f, ctx.H - TbSlab - hgt / 2f));
				if (face.Len < len + TbSlab) continue;
				float lat = ctx.Range(CurbH, face.Len - len - CurbH);
				// Skip openings, as WallGrime.
				bool blocked = false;
				foreach (var op in face.Openings)
				{
					float oc = face.Lateral(op.Center);
					// This is the same overlap test as WallGrime, but with a fixed 0.2 m margin.
					if (lat + len > oc - op.Width * 0.5f - 0.2f && lat < oc + op.Width * 0.5f + 0.2f)
					{
						blocked = true;
						break;
					}
				}
				if (blocked) continue;
				int kind = 12 + ctx.RangeInt(0, 4);
				var g = ctx.Child($"{GrimePrefix}{kind}", face.Point(lat + len / 2f, 0.05f, y), null, 0);
				g.transform.localRotation = Quaternion.LookRotation(-face.N, Vector3.up) * Quaternion.Euler(0, 0, ctx.Range(-25f, 25f));
				g.transform.localScale = new Vector3(len * (ctx.Chance(0.5f) ? 1 : -1), hgt * (ctx.Chance(0.5f) ? 1 : -1), ctx.Range(SkylightWell, L0SoffitDrop));
				placed++;
			}
		}
	}
}
