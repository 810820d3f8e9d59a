/*
 * Builds procedural geometry by adding quads, tubes, lathed profiles and boxes to MeshBuilder
 * instances, and registers physics through a TileBuildContext. Bar, Panel, Post and Spindle only
 * add vertices to the builder they are given. Slab also records a WallSeg under the builder's
 * material key and can add rotated box colliders, splitting sloped walls into short bays. The
 * three fan methods put their static parts into shared per-material builders from ctx.Mesh. Their
 * arms and blades go into fresh builders that are baked into meshes under a "FanRotor" child
 * carrying CeilingFanSpin, and HomeFan and BalconyFan shape their blades with Paddle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Low-level mesh and physics geometry helpers shared by the procedural builders.
namespace BackroomsLevel0
{
	static class Geo
	{
		/// <summary>
		/// Builds an orthonormal frame (dir along the bar, u sideways, v mostly upward) and
		/// extrudes a w×h rectangle from a to b as six outward-facing quads.
		/// </summary>
		public static void Bar(MeshBuilder mb, Vector3 a, Vector3 b, float w, float h)
		{
			// A rectangular bar running from a to b, w wide and h tall.
			Vector3 dir = b - a;
			float len = dir.magnitude;
			// Coincident or nearly coincident endpoints produce no geometry, which also avoids
			// dividing by zero below.
			if (len < 0.0001f) return;
			dir /= len;
			Vector3 u = Vector3.Cross(Vector3.up, dir);
			// For a vertical bar, up × dir is zero, so x is used as the sideways axis instead.
			if (u.sqrMagnitude < 0.0001f) u = Vector3.right;
			u.Normalize();
			Vector3 v = Vector3.Cross(dir, u).normalized;
			// Flipping v keeps the face built from corners 3,2,6,7 on the upper side, so it is the
			// top face for non-vertical bars.
			if (v.y < 0f) v = -v;
			Vector3 uh = u * (w / 2f), vh = v * (h / 2f);
			// Corners 0–3 form the rectangle at a and 4–7 the same rectangle at b, in matching
			// order, so index k and k+4 form one lengthwise edge.
			Vector3[] p = new[]
			{
				a - uh - vh, a + uh - vh, a + uh + vh, a - uh + vh,
				b - uh - vh, b + uh - vh, b + uh + vh, b - uh + vh
			};
			// U runs 0..vr and V runs 0..0.1. The four long faces pass vr = len so the texture
			// repeats with length, and the two end caps pass a fixed 0.1.
			void Face(int i0, int i1, int i2, int i3, Vector3 n, float vr)
				=> mb.Quad(p[i0], p[i1], p[i2], p[i3], n, Vector2.zero, new Vector2(0f, 0.1f), new Vector2(vr, 0.1f), new Vector2(vr, 0f));
			Face(3, 2, 6, 7, v, len);
			Face(0, 1, 5, 4, -v, len);
			Face(1, 2, 6, 5, u, len);
			Face(0, 3, 7, 4, -u, len);
			Face(0, 1, 2, 3, -dir, 0.1f);
			Face(4, 5, 6, 7, dir, 0.1f);
		}

		/// <summary>
		/// Vertical quad between the ground positions of p0 and p1, with its own bottom and top
		/// height at each end, so sloped tops are possible. U is half the horizontal length and V
		/// is (y − vBase) / vScale. For example, bottom 0 and top 4 with the default vScale 4 give
		/// V from 0 to 1.
		/// </summary>
		public static void Panel(MeshBuilder mb, Vector3 p0, Vector3 p1, float bottom0, float top0, float bottom1, float top1, Vector3 n, float vScale = 4f, float vBase = 0f)
		{
			// The heights come only from the bottom/top arguments, so the y of p0 and p1 is
			// dropped when measuring length.
			float horizLen = Vector3.Distance(new Vector3(p0.x, 0f, p0.z), new Vector3(p1.x, 0f, p1.z));
			mb.Quad(
				new Vector3(p0.x, bottom0, p0.z), new Vector3(p0.x, top0, p0.z),
				new Vector3(p1.x, top1, p1.z), new Vector3(p1.x, bottom1, p1.z),
				n,
				new Vector2(0f, (bottom0 - vBase) / vScale), new Vector2(0f, (top0 - vBase) / vScale),
				new Vector2(horizLen / 2f, (top1 - vBase) / vScale), new Vector2(horizLen / 2f, (bottom1 - vBase) / vScale));
		}

		public static void Post(MeshBuilder mb, Vector3 p, float r, float bottom, float top)
		{
			// The 16-sided cylinder starts at bottom and rises top − bottom, with a top cap and an
			// open bottom.
			mb.Cylinder(new Vector3(p.x, bottom, p.z), r, top - bottom, 16, topCap: true, bottomCap: false, uvScale: 2f);
		}

		// Extruded wall segment with faceted physics boxes.
		public static void Slab(TileBuildContext ctx, MeshBuilder mb,
			Vector3 p0, Vector3 p1, float t, float bottom, float top0, float top1,
			bool collide = true, float vScale = 4f, float vBase = 0f)
		{
			// Only the horizontal direction matters: the wall is vertical, and its heights come
			// from bottom, top0 and top1.
			Vector3 d = new Vector3(p1.x - p0.x, 0f, p1.z - p0.z);
			float len = d.magnitude;
			// Segments shorter than 0.01 add no mesh, no WallSeg and no collider.
			if (len < 0.01f) return;
			d /= len;
			// n is the horizontal normal of the wall, and nt offsets each face by half the
			// thickness t on either side of the centreline.
			Vector3 n = Vector3.Cross(Vector3.up, d);
			Vector3 nt = n * (t / 2f);

			// Finds the material key by comparing builder references in ctx.Meshes. If mb is not
			// registered there, no WallSeg is recorded, but the mesh is still built.
			foreach (var kv in ctx.Meshes)
			{
				if (kv.Value == mb)
				{
					// The recorded top is the lower of the two ends, so a sloped wall is listed at
					// its lowest full height.
					ctx.WallSegs.Add(new WallSeg
					{
						A = p0,
						B = p1,
						Thickness = t,
						Bottom = bottom,
						Top = Mathf.Min(top0, top1),
						Key = kv.Key
					});
					break;
				}
			}

			Panel(mb, p0 + nt, p1 + nt, bottom, top0, bottom, top1, n, vScale, vBase);
			// The back face walks p1→p0 so its winding faces −n. The two end caps below likewise
			// swap sides so they face −d and +d.
			Panel(mb, p1 - nt, p0 - nt, bottom, top1, bottom, top0, -n, vScale, vBase);
			Panel(mb, p0 - nt, p0 + nt, bottom, top0, bottom, top0, -d, vScale, vBase);
			Panel(mb, p1 + nt, p1 - nt, bottom, top1, bottom, top1, d, vScale, vBase);
			// Top face follows the slope from top0 to top1. Its U is len/2 to match the side
			// panels, and its V spans only 0.1.
			mb.Quad(
				new Vector3(p0.x, top0, p0.z) + nt, new Vector3(p1.x, top1, p1.z) + nt,
				new Vector3(p1.x, top1, p1.z) - nt, new Vector3(p0.x, top0, p0.z) - nt,
				Vector3.up, Vector2.zero, new Vector2(len / 2f, 0f), new Vector2(len / 2f, 0.1f), new Vector2(0f, 0.1f));

			// With collide false, the mesh and WallSeg remain but no physics boxes are added.
			if (!collide) return;
			// Negated because Quaternion.Euler(0, yaw, 0) * Vector3.right must equal d. For
			// example, d = (0, 0, 1) gives atan2 = 90°, so yaw = −90°.
			float yaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
			bool sloped = Mathf.Abs(top1 - top0) > 0.05f;
			// A flat wall gets one box. A sloped one gets a box per 0.5 units or less: len 1.2
			// gives ceil(2.4) = 3 bays of 0.4 each.
			int bays = sloped ? Mathf.Max(1, Mathf.CeilToInt(len / 0.5f)) : 1;
			for (int b = 0; b < bays; b++)
			{
				float a0 = len * b / bays;
				float a1 = len * (b + 1) / bays;
				// Each bay is as tall as the higher of its two ends, so the box reaches the slope
				// over the whole bay.
				float topM = Mathf.Max(Mathf.Lerp(top0, top1, a0 / len), Mathf.Lerp(top0, top1, a1 / len));
				// The centre sits halfway along the bay at p0's ground position, halfway between
				// bottom and the bay top, so p0.y has no effect.
				Vector3 c = new Vector3(p0.x, 0f, p0.z) + d * ((a0 + a1) / 2f) + Vector3.up * ((bottom + topM) / 2f);
				// The box size is the bay length along the wall, its height and the wall thickness
				// t across it.
				ctx.Collider(c, new Vector3(a1 - a0, topM - bottom, t), yaw);
			}
		}

		// A hanging ceiling fan: canopy, downrod, motor housing and a
		// spinning five-blade rotor.
		public static void CeilingFan(TileBuildContext ctx, float x, float z, float ceilY, float s = 1f, bool greyMetal = false)
		{
			// greyMetal switches the housing and the blades to one grey metal material. Otherwise
			// the housing is black metal and the blades are wood.
			string plastic = greyMetal ? "furn_metal" : "furn_metal_black";
			string fanMat = greyMetal ? "furn_metal" : "furn_wood";
			MeshBuilder mc = ctx.Mesh(plastic);
			MeshBuilder mw = ctx.Mesh("home_trim");
			Vector3 at = new Vector3(x, ceilY, z);
			// Canopy: its base is 0.09·s below the ceiling and it is 0.09·s tall, so it reaches
			// the ceiling and is open at the top. All sizes scale with s.
			mc.Cylinder(at + Vector3.down * 0.09f * s, 0.11f * s, 0.09f * s, 14, topCap: false, bottomCap: true, uvScale: 1f);
			mc.Tube(at + Vector3.down * 0.08f * s, at + Vector3.down * 0.5f * s, 0.022f * s, 8);
			mc.Cylinder(at + Vector3.down * 0.68f * s, 0.21f * s, 0.18f * s, 18, topCap: true, bottomCap: true, uvScale: 1f);
			if (!greyMetal)
				mw.Cylinder(at + Vector3.down * 0.76f * s, 0.15f * s, 0.08f * s, 16, topCap: false, bottomCap: true, uvScale: 1f);
			else
				mc.Cylinder(at + Vector3.down * 0.74f * s, 0.12f * s, 0.06f * s, 16, topCap: false, bottomCap: true, uvScale: 1f);
			// The rotor pivot is 0.6·s below the ceiling. Blade geometry below is built around the
			// origin in the rotor's local space.
			GameObject rotor = ctx.Child("FanRotor", at + Vector3.down * 0.6f * s);
			// Fresh builders rather than ctx.Mesh, so arms and blades become separate meshes that
			// turn with the rotor instead of joining the static mesh.
			MeshBuilder mF = new MeshBuilder(), mBl = new MeshBuilder();
			for (int i = 0; i < 5; i++)
			{
				// Five blades 72° apart, offset by 10°.
				float yaw = i * 72f + 10f;
				Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
				// Blade arm near the hub.
				mF.SolidBox(dir * 0.27f * s, new Vector3(0.18f, 0.025f, 0.05f) * s, yaw, 1f);
				// Flat blade; thinner on the grey metal variant.
				Vector3 ax = dir * 0.7f + Vector3.down * 0.01f;
				mBl.SolidBox(ax * s, new Vector3(0.78f, greyMetal ? 0.01f : 0.018f, 0.16f) * s, yaw, 1f, true, true);
			}
			// On grey metal the arms merge into the blade builder, so the rotor gets one
			// furn_metal mesh. Otherwise it gets a plastic arm mesh and a wood blade mesh.
			if (greyMetal) mBl.Append(mF, Matrix4x4.identity);
			var pieces = greyMetal ? new[] { (fanMat, mBl) } : new[] { (plastic, mF), (fanMat, mBl) };
			foreach (var (matName, mb) in pieces)
			{
				GameObject o = ctx.Child("Mesh_" + matName, Vector3.zero, rotor);
				// The mesh name comes from the tile root name, the rotor and the material.
				o.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_FanRotor_" + matName));
				o.AddComponent<MeshRenderer>();
			}
			rotor.AddComponent<CeilingFanSpin>();
		}

		// A household ceiling fan: ceiling plate, optional downrod, motor
		// housing, two pull cords and a spinning four-blade rotor.
		public static void HomeFan(TileBuildContext ctx, float x, float z, float ceilY, int style, float rod = 0f)
		{
			string housingMat;
			// Style 2 is plain metal, style 1 is graphite, and any other value falls back to grey.
			// Blades are greywash only for style 1.
			switch (style)
			{
				case 2: housingMat = "furn_metal"; break;
				case 1: housingMat = "home_fan_graphite"; break;
				default: housingMat = "home_fan_grey"; break;
			}
			string bladeMat = style == 1 ? "home_fan_greywash" : "home_fan_slate";
			string trimMat = "home_trim";
			MeshBuilder mc = ctx.Mesh(housingMat);
			MeshBuilder mw = ctx.Mesh(trimMat);
			Vector3 at = new Vector3(x, ceilY, z);
			// nutY is the top of the motor assembly. With rod = 0 it sits 0.155 below the ceiling,
			// and each unit of rod lowers it by one unit.
			float nutY = ceilY - 0.155f - rod;
			// The downrod runs from just under the ceiling plate to 0.14 above nutY, and only when
			// rod is positive.
			if (rod > 0f)
				mc.Tube(at + Vector3.down * 0.04f, new Vector3(x, nutY + 0.14f, z), 0.017f, 10);
			// Ceiling plate.
			mc.Lathe(at + Vector3.down * 0.045f,
				new Vector2[] { new Vector2(0.12f, 0f), new Vector2(0.15f, 0.02f), new Vector2(0.165f, 0.045f) }, 24);
			// Motor housing.
			mc.Lathe(new Vector3(x, nutY - 0.07f, z),
				new Vector2[]
				{
					new Vector2(0.12f, 0f), new Vector2(0.175f, 0.012f), new Vector2(0.195f, 0.04f),
					new Vector2(0.2f, 0.07f), new Vector2(0.19f, 0.105f), new Vector2(0.15f, 0.135f),
					new Vector2(0.06f, 0.155f), new Vector2(0.025f, 0.17f), new Vector2(0.018f, 0.2f)
				}, 24);
			// Thin band of radius 0.205 just under nutY, marking the joint between housing and
			// rotor.
			mc.Lathe(new Vector3(x, nutY - 0.004f, z),
				new Vector2[] { new Vector2(0.205f, 0f), new Vector2(0.205f, 0.008f) }, 24);
			// hub sits 0.07 below nutY. The lower housing and the trim cap below are stacked from
			// it.
			float hub = nutY - 0.07f;
			mc.Lathe(new Vector3(x, hub - 0.07f, z),
				new Vector2[]
				{
					new Vector2(0.06f, 0f), new Vector2(0.09f, 0.03f), new Vector2(0.11f, 0.07f)
				}, 20);
			mw.Lathe(new Vector3(x, hub - 0.21f, z),
				new Vector2[]
				{
					new Vector2(0f, 0f), new Vector2(0.06f, 0.004f), new Vector2(0.095f, 0.025f),
					new Vector2(0.11f, 0.06f), new Vector2(0.1f, 0.1f),
					new Vector2(0.075f, 0.13f), new Vector2(0.065f, 0.14f)
				}, 22);
			// Two pull cords of different lengths, each with a small bob.
			foreach (float side in new[] { -1f, 1f })
			{
				// Cords hang 0.08 left and right of centre. The left one is 0.22 long and the
				// right one 0.30, and each bob starts 0.03 below its cord's end.
				Vector3 wa = new Vector3(x + side * 0.08f, hub - 0.05f, z + 0.02f);
				mc.Tube(wa, wa + Vector3.down * (side < 0f ? 0.22f : 0.30f), 0.0035f, 5);
				mc.Lathe(wa + Vector3.down * ((side < 0f ? 0.22f : 0.30f) + 0.03f),
					new Vector2[] { new Vector2(0.004f, 0f), new Vector2(0.012f, 0.012f), new Vector2(0.006f, 0.03f) }, 8);
			}
			// The rotor pivot is 0.03 below nutY. The arm and blade coordinates below are relative
			// to it.
			GameObject rotor = ctx.Child("FanRotor", new Vector3(x, nutY - 0.03f, z));
			MeshBuilder mArm = new MeshBuilder(), mBl = new MeshBuilder();
			for (int i = 0; i < 4; i++)
			{
				// Four blades 90° apart with a 20° offset. LRot turns each local point into that
				// blade's direction.
				float yaw = i * 90f + 20f;
				Quaternion q = Quaternion.Euler(0f, yaw, 0f);
				Vector3 LRot(Vector3 v) => q * v;
				// Curved blade arm with a mounting plate at its end.
				mArm.SweepTube(
					new[]
					{
						LRot(new Vector3(0.15f, -0.015f, 0f)), LRot(new Vector3(0.22f, -0.04f, 0f)),
						LRot(new Vector3(0.3f, -0.045f, 0f)), LRot(new Vector3(0.36f, -0.04f, 0f))
					},
					t => Mathf.Lerp(0.016f, 0.011f, t), 8, true, true);
				// Mounting plate just past the arm's last sweep point at 0.36, where the paddle
				// root overlaps.
				mArm.SolidBox(LRot(new Vector3(0.38f, -0.045f, 0f)), new Vector3(0.11f, 0.012f, 0.07f), yaw, 1f);
				Paddle(mBl, q, new Vector3(0.33f, -0.034f, 0f), 0.62f, 0.115f, 0.15f, 0.012f, 11f);
			}
			foreach (var (matName, mb) in new[] { (housingMat, mArm), (bladeMat, mBl) })
			{
				GameObject o = ctx.Child("Mesh_" + matName, Vector3.zero, rotor);
				// x and z, to one decimal place, are added to the mesh name so several fans in one
				// tile get distinct names.
				o.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mb.ToMesh(ctx.Root.name + "_HomeFanRotor_" + matName + "_" + x.ToString("0.0") + "_" + z.ToString("0.0")));
				o.AddComponent<MeshRenderer>();
			}
			var spin = rotor.AddComponent<CeilingFanSpin>();
			// Symmetry equals the blade spacing, 360/4.
			spin.Symmetry = 90f;
			spin.Speed = 230f;
		}

		// An ornate fan hung on a long downrod: ceiling rosette and collar,
		// bell, pad, closure band, a pull cord and a spinning five-blade rotor.
		public static void BalconyFan(TileBuildContext ctx, float x, float z, float ceilY, int style, float rod)
		{
			string housingMat;
			switch (style)
			{
				case 2: housingMat = "furn_metal"; break;
				case 1: housingMat = "home_fan_graphite"; break;
				default: housingMat = "home_fan_grey"; break;
			}
			string bladeMat = style == 1 ? "home_fan_greywash" : "home_fan_slate";
			MeshBuilder mc = ctx.Mesh(housingMat);
			MeshBuilder mw = ctx.Mesh("home_trim");
			Vector3 at = new Vector3(x, ceilY, z);
			// The downrod is never shorter than 0.35, whatever the caller passes.
			rod = Mathf.Max(0.35f, rod);
			// Ceiling rosette and the collar below it.
			mc.Lathe(at + Vector3.down * 0.07f,
				new Vector2[]
				{
					new Vector2(0.035f, 0f), new Vector2(0.09f, 0.008f), new Vector2(0.14f, 0.03f),
					new Vector2(0.175f, 0.058f), new Vector2(0.19f, 0.07f)
				}, 28);
			mc.Lathe(at + Vector3.down * 0.095f,
				new Vector2[] { new Vector2(0.03f, 0f), new Vector2(0.045f, 0.012f), new Vector2(0.045f, 0.022f), new Vector2(0.035f, 0.026f) }, 16);
			float collarTop = ceilY - 0.09f;
			// Each part is stacked from the one above: rodY, then bellBase = rodY − 0.1, padTop =
			// bellBase − 0.126 and closureTop = padTop − 0.09. With ceilY 3 and rod 0.35, these
			// are 2.56, 2.46, 2.334 and 2.244.
			float rodY = collarTop - rod;
			mc.Lathe(new Vector3(x, collarTop - 0.06f, z),
				new Vector2[]
				{
					new Vector2(0.012f, 0f), new Vector2(0.03f, 0.015f), new Vector2(0.034f, 0.035f),
					new Vector2(0.025f, 0.055f), new Vector2(0.014f, 0.06f)
				}, 14);
			mc.Tube(new Vector3(x, collarTop - 0.055f, z), new Vector3(x, rodY, z), 0.019f, 12);
			// Bell at the foot of the downrod.
			mc.Lathe(new Vector3(x, rodY - 0.1f, z), new Vector2[]
			{
				new Vector2(0.11f, 0f), new Vector2(0.095f, 0.03f), new Vector2(0.07f, 0.07f),
				new Vector2(0.04f, 0.1f), new Vector2(0.024f, 0.12f)
			}, 24);
			float bellBase = rodY - 0.1f;
			// Bearing pad below the bell.
			mc.Lathe(new Vector3(x, bellBase - 0.1f, z), new Vector2[]
			{
				new Vector2(0.25f, 0f), new Vector2(0.245f, 0.03f), new Vector2(0.22f, 0.06f),
				new Vector2(0.17f, 0.085f), new Vector2(0.11f, 0.1f)
			}, 32);
			// Dark band around the pad's outer edge, drawn into the shared black-metal builder
			// rather than the housing material.
			ctx.Mesh("furn_metal_black").Lathe(
				new Vector3(x, bellBase - 0.125f, z),
				new Vector2[] { new Vector2(0.247f, 0f), new Vector2(0.247f, 0.025f) }, 32);
			float padTop = bellBase - 0.126f;
			float closureTop = padTop - 0.09f;
			mc.Lathe(new Vector3(x, closureTop - 0.06f, z),
				new Vector2[]
				{
					new Vector2(0.13f, 0f), new Vector2(0.137f, 0.02f), new Vector2(0.13f, 0.045f),
					new Vector2(0.122f, 0.06f)
				}, 28);
			mw.Lathe(new Vector3(x, closureTop - 0.085f, z), new Vector2[]
			{
				new Vector2(0f, 0f), new Vector2(0.08f, 0.004f), new Vector2(0.12f, 0.014f),
				new Vector2(0.13f, 0.025f)
			}, 28);
			// One pull cord with a small bob.
			Vector3 wa = new Vector3(x + 0.1f, closureTop - 0.045f, z + 0.03f);
			mc.Tube(wa, wa + Vector3.down * 0.26f, 0.0035f, 5);
			mc.Lathe(wa + Vector3.down * 0.29f,
				new Vector2[] { new Vector2(0.004f, 0f), new Vector2(0.013f, 0.013f), new Vector2(0.006f, 0.032f) }, 8);
			// The rotor pivots at padTop. The hub lathe starts 0.09 below it, so the hub's top rim
			// reaches the pivot.
			GameObject rotor = ctx.Child("FanRotor", new Vector3(x, padTop, z));
			MeshBuilder mHub = new MeshBuilder(), mBl = new MeshBuilder();
			mHub.Lathe(new Vector3(0f, -0.09f, 0f), new Vector2[]
			{
				new Vector2(0.12f, 0f), new Vector2(0.19f, 0.02f), new Vector2(0.235f, 0.05f),
				new Vector2(0.25f, 0.075f), new Vector2(0.248f, 0.09f)
			}, 32);
			for (int i = 0; i < 5; i++)
			{
				// Five blades 72° apart with an 8° offset. Each gets a curved arm, a plate, two
				// rivets at 0.43 and 0.52 along the arm, and a paddle.
				float yaw = i * 72f + 8f;
				Quaternion q = Quaternion.Euler(0f, yaw, 0f);
				Vector3 LRot(Vector3 v) => q * v;
				// Curved blade arm, its mounting plate and two rivets.
				mHub.SweepTube(
					new[]
					{
						LRot(new Vector3(0.2f, -0.05f, 0f)), LRot(new Vector3(0.27f, -0.085f, 0f)),
						LRot(new Vector3(0.35f, -0.095f, 0f)), LRot(new Vector3(0.47f, -0.09f, 0f))
					},
					t => Mathf.Lerp(0.019f, 0.012f, t), 8, true, true);
				mHub.SolidBox(LRot(new Vector3(0.475f, -0.093f, 0f)), new Vector3(0.15f, 0.01f, 0.085f), yaw, 1f);
				foreach (float u in new[] { 0.43f, 0.52f })
					mHub.Cylinder(LRot(new Vector3(u, -0.072f, 0f)), 0.009f, 0.006f, 8, topCap: true, bottomCap: false, uvScale: 1f);
				Paddle(mBl, q, new Vector3(0.42f, -0.08f, 0f), 0.8f, 0.13f, 0.175f, 0.013f, 12f);
			}
			foreach (var (matName, mb) in new[] { (housingMat, mHub), (bladeMat, mBl) })
			{
				GameObject o = ctx.Child("Mesh_" + matName, Vector3.zero, rotor);
				var mesh = mb.ToMesh(ctx.Root.name + "_BalconyFanRotor_" + matName);
				o.AddComponent<MeshFilter>().sharedMesh = Plugin.Keep(mesh);
				o.AddComponent<MeshRenderer>();
			}
			var spin = rotor.AddComponent<CeilingFanSpin>();
			// Symmetry equals the blade spacing, 360/5.
			spin.Symmetry = 72f;
			spin.Speed = 195.5f;
		}

		// A flat blade of thickness t with a round-ended tip, pitched about
		// its span axis and rotated by q about the rotor axis.
		private static void Paddle(MeshBuilder mb, Quaternion q, Vector3 root, float len, float wRoot, float wTip, float t, float pitch)
		{
			// The outline lies in blade-local 2D: x runs along the span from the root and y across
			// the chord. The root edge is wRoot wide and the tip wTip wide.
			List<Vector2> ind = new List<Vector2>();
			// The rounded end has radius wTip/2 around tipX, so the blade reaches exactly len.
			float tipX = len - wTip / 2f;
			ind.Add(new Vector2(0f, -wRoot / 2f));
			ind.Add(new Vector2(tipX, -wTip / 2f));
			// The tip is a rounded end: a half-circle cap around the tip.
			for (int i = 1; i < 8; i++)
			{
				// i from 1 to 7 gives angles from −67.5° to 67.5° in steps of 22.5°. The ±90° ends
				// are the points added before and after this loop, giving 11 outline points in
				// total.
				float a = -90f + i * 180f / 8f;
				ind.Add(new Vector2(tipX + Mathf.Cos(a * Mathf.Deg2Rad) * wTip / 2f, Mathf.Sin(a * Mathf.Deg2Rad) * wTip / 2f));
			}
			ind.Add(new Vector2(tipX, wTip / 2f));
			ind.Add(new Vector2(0f, wRoot / 2f));
			// The pitch turns the blade about its span axis before q turns it about the rotor
			// axis.
			Quaternion tilt = q * Quaternion.Euler(pitch, 0f, 0f);
			// The root is moved by the rotor yaw only, while the outline is pitched too. The 2D y
			// becomes 3D z, and the y argument is the thickness offset.
			Vector3 P(Vector2 o, float y) => q * root + tilt * new Vector3(o.x, y, o.y);
			Vector3 up = tilt * Vector3.up;
			// Top and bottom faces are fanned from an inner point; edges close the sides.
			Vector2 hc = new Vector2(len * 0.45f, 0f);
			int n = ind.Count;
			for (int i = 0; i < n; i++)
			{
				Vector2 a = ind[i];
				Vector2 b = ind[(i + 1) % n];
				// Repeating b makes each quad a triangle from hc to the edge a→b. The underside
				// below uses the same outline with the normal reversed.
				mb.Quad(P(hc, t / 2f), P(a, t / 2f), P(b, t / 2f), P(b, t / 2f), up, hc, a, b, b);
				mb.Quad(P(hc, -t / 2f), P(a, -t / 2f), P(b, -t / 2f), P(b, -t / 2f), -up, hc, a, b, b);
				// e is perpendicular to edge a→b and is flipped to point away from hc, so each
				// side face's normal points outward.
				Vector2 e = new Vector2(b.y - a.y, -(b.x - a.x)).normalized;
				if (Vector2.Dot(e, (a + b) / 2f - hc) < 0f) e = -e;
				Vector3 eb = tilt * new Vector3(e.x, 0f, e.y);
				mb.Quad(P(a, -t / 2f), P(a, t / 2f), P(b, t / 2f), P(b, -t / 2f), eb, a, a + Vector2.up * t, b + Vector2.up * t, b);
			}
		}
		/// <summary>
		/// Five stacked tubes at the ground position of at, rising from y0 to y1. They cover 0–12%,
		/// 12–30%, 30–60%, 60–88% and 88–100% of the height, with radii 1.5r, r, 1.6r, r and 1.4r.
		/// With h = 1 the widest section runs from 0.3 to 0.6.
		/// </summary>
		public static void Spindle(MeshBuilder mb, Vector3 at, float y0, float y1, float r)
		{
			float h = y1 - y0;
			Vector3 c = new Vector3(at.x, y0, at.z);
			mb.Tube(c, c + Vector3.up * (h * 0.12f), r * 1.5f, 8);
			mb.Tube(c + Vector3.up * (h * 0.12f), c + Vector3.up * (h * 0.3f), r, 8);
			mb.Tube(c + Vector3.up * (h * 0.3f), c + Vector3.up * (h * 0.6f), r * 1.6f, 8);
			mb.Tube(c + Vector3.up * (h * 0.6f), c + Vector3.up * (h * 0.88f), r, 8);
			mb.Tube(c + Vector3.up * (h * 0.88f), c + Vector3.up * h, r * 1.4f, 8);
		}
	}
}
