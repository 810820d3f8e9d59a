/*
 * Bakes procedural wall, carpet, door and stop-sign textures and registers each one with
 * MaterialLibrary under a string key. Each key comes with a factory that builds its texture on the
 * first call and then returns the cached copy, held in a static field or a captured local.
 * Register is the entry point. Most wallpapers go through Chevron, which either draws its own
 * column-and-chevron pattern or blends background to ink using a print function from StripePrint,
 * DotPrint or FloralPrint. It then adds stains and mold, and can blur the result with Soften.
 * Field supplies wrapped, smoothly interpolated noise for stains, mold and mottling. Pixel row 0
 * is the texture's bottom, so v rises with wall height.
 */
using System;
using UnityEngine;

namespace BackroomsLevel0;

internal static class TeldavexTextures
{
	/// <summary>
	/// FloralKey derives the floral twin of any key that contains "_wallpaper", so this key's twin
	/// is "l0_floral_tall".
	/// </summary>
	public const string L0TallPaper = "l0_wallpaper_tall";

	public const string DarkTallPaper = "dark_wallpaper_tall";

	public const string L0Paper = "l0_wallpaper";

	public const string DarkPaper = "dark_wallpaper";

	private static Texture2D floral0;

	private static Texture2D floral0Tall;

	private static Texture2D floralD;

	private static Texture2D floralDTall;

	/// <summary>
	/// Luminance in 0..1 for each pixel of the floral image, row-major with floralW columns. It
	/// stays null until FloralPrint decodes the image, so a failed load is tried again on the next
	/// call.
	/// </summary>
	private static float[] floralLum;

	private static int floralW;

	private static int floralH;

	/// <summary>
	/// Luminance at the 62nd and 12th percentiles of the image. FloralPrint maps floralLight to no
	/// ink and floralDark to full ink.
	/// </summary>
	private static float floralLight;

	private static float floralDark;

	/// <summary>
	/// Wall height in world units covered by the tall textures. Chevron divides v by the height, so
	/// pattern size per unit stays the same as on the standard 4.2-unit paper.
	/// </summary>
	public const float TallPaperHeight = 7.6f;

	public const string L0BalconyPaper = "l0_wallpaper_balcony";

	public const string DarkBalconyPaper = "dark_wallpaper_balcony";

	public const float BalconyPaperHeight = 8.4f;

	private static Texture2D tallPaper;

	private static Texture2D darkTallPaper;

	private static Texture2D l0Carpet;

	private static Texture2D darkCarpet;

	private static Texture2D honeyDoor;

	private static Texture2D honeyDoorDark;

	private static Texture2D homeHoney;

	internal const string PaleL0Paper = "l0_paper_pale";

	internal const string PaleFloralPaper = "l0_floral_pale";

	internal const string GreyL0Carpet = "l0_carpet_grey";

	private static Texture2D door;

	private static Texture2D doorDark;

	private static Texture2D stop;

	private static Texture2D officeDoor;

	/// <summary>
	/// The generators multiply u by a literal 4 that matches this width.
	/// </summary>
	public const float WallpaperSpan = 4f;

	private const float WallpaperHeight = 4.2f;

	/// <summary>
	/// Chevron's pattern cell scale in full-palette mode. Two-tone mode replaces both values with
	/// smaller ones.
	/// </summary>
	private const float SX = 0.4f;

	private const float SY = 0.369f;

	internal const bool L0PaperSmaller = true;

	internal const string StripeL0 = "l0_stripes";

	internal const string StripeDark = "dark_stripes";

	internal const string DotsL0 = "l0_dots";

	internal const string DotsDark = "dark_dots";

	private static readonly Color L0CarpetColour = new Color(0.601f, 0.542f, 0.435f);

	/// <summary>
	/// Four 5x7 bitmaps for StopFace, 35 characters each, row-major, with '1' marking a lit cell.
	/// </summary>
	private static readonly string[] Glyphs = new string[4] { "01111100001000001110000010000111110", "11111001000010000100001000010000100", "01110100011000110001100011000101110", "11110100011000111110100001000010000" };

	private static readonly Color L0Bg = new Color(0.863f, 0.812f, 0.665f);

	private static readonly Color DarkBg = new Color(0.614f, 0.56f, 0.416f);

	/// <summary>
	/// Registers every key without baking anything. Each texture is built only when its factory is
	/// invoked, and later calls return the stored result.
	/// </summary>
	public static void Register()
	{
		Vector2 tiling = new Vector2(0.5f, 1f);
		// Variant v uses Tone(v), seed 400+13v and stain 0.06+0.04v, so "l0_wallpaper~2" gets seed
		// 426 and stain 0.14.
		Variants("l0_wallpaper", 0.12f, (string k, int v) => Chevron(k, new Color(0.863f, 0.812f, 0.665f) * Tone(v), 400 + v * 13, 0.06f + 0.04f * v, 0f, WallpaperHeight, 2048, soft: true, two: true), tiling);
		(string, Color, int, float, float, bool)[] printPapers = new(string, Color, int, float, float, bool)[4]
		{
			("l0_stripes", L0Bg, 470, 0.06f, 0f, true),
			("dark_stripes", DarkBg, 480, 0.35f, 0.5f, false),
			("l0_dots", L0Bg, 490, 0.06f, 0f, true),
			("dark_dots", DarkBg, 500, 0.35f, 0.5f, false)
		};
		// The locals are declared inside the loop body, so each factory closure captures its own
		// key, colour, seed and cache instead of the last entry's.
		for (int i = 0; i < printPapers.Length; i++)
		{
			(string, Color, int, float, float, bool) entry = printPapers[i];
			string key = entry.Item1;
			Color bg = entry.Item2;
			int seed = entry.Item3;
			float stain = entry.Item4;
			float mold = entry.Item5;
			bool soft = entry.Item6;
			bool stripes = key == "l0_stripes" || key == "dark_stripes";
			Texture2D cached = null;
			// For stripes, FadedGrey supplies the ink colour, which overrides the 2.6 ink factor.
			// Dots keep the derived ink, pushed 4.2 times further from the background: red 0.863
			// becomes 0.811 and then about 0.646.
			MaterialLibrary.Register(key, () => cached ?? (cached = Chevron("BR_" + key, bg, seed, stain, mold, WallpaperHeight, 2048, soft, two: true, stripes ? StripePrint() : DotPrint(), stripes ? 2.6f : 4.2f, stripes ? new Color?(FadedGrey(bg)) : null)), 0.12f);
			MaterialLibrary.Spec(key).Tiling = tiling;
		}
		// 3712 rows over 7.6 units is about 488 rows per unit, the same as 2048 rows over 4.2
		// units, so texel density matches the standard paper.
		MaterialLibrary.Register(L0TallPaper, () => tallPaper ?? (tallPaper = Chevron("BR_l0_wallpaper_tall", new Color(0.863f, 0.812f, 0.665f) * Tone(0), 400, 0.06f, 0f, TallPaperHeight, 3712, soft: true, two: true)), 0.12f);
		MaterialLibrary.Spec(L0TallPaper).Tiling = tiling;
		MaterialLibrary.Register(DarkTallPaper, () => darkTallPaper ?? (darkTallPaper = Chevron("BR_dark_wallpaper_tall", new Color(0.614f, 0.56f, 0.416f) * Tone(0), 420, 0.35f, 0.5f, TallPaperHeight, 3712, soft: false, two: true)), 0.12f);
		MaterialLibrary.Spec(DarkTallPaper).Tiling = tiling;
		// FloralPrint returns null if the image can't be loaded, and Chevron then draws its own
		// chevron pattern instead of the print.
		MaterialLibrary.Register(FloralKey("l0_wallpaper"), () => floral0 ?? (floral0 = Chevron("BR_" + FloralKey("l0_wallpaper"), new Color(0.863f, 0.812f, 0.665f) * Tone(0), 400, 0.06f, 0f, WallpaperHeight, 2048, soft: true, two: true, FloralPrint(WallpaperHeight))), 0.12f);
		MaterialLibrary.Spec(FloralKey("l0_wallpaper")).Tiling = tiling;
		MaterialLibrary.Register(FloralKey(L0TallPaper), () => floral0Tall ?? (floral0Tall = Chevron("BR_" + FloralKey(L0TallPaper), new Color(0.863f, 0.812f, 0.665f) * Tone(0), 400, 0.06f, 0f, TallPaperHeight, 3712, soft: true, two: true, FloralPrint(TallPaperHeight))), 0.12f);
		MaterialLibrary.Spec(FloralKey(L0TallPaper)).Tiling = tiling;
		MaterialLibrary.Register(FloralKey("dark_wallpaper"), () => floralD ?? (floralD = Chevron("BR_" + FloralKey("dark_wallpaper"), new Color(0.614f, 0.56f, 0.416f) * Tone(0), 420, 0.35f, 0.5f, WallpaperHeight, 2048, soft: false, two: true, FloralPrint(WallpaperHeight))), 0.12f);
		MaterialLibrary.Spec(FloralKey("dark_wallpaper")).Tiling = tiling;
		MaterialLibrary.Register(FloralKey(DarkTallPaper), () => floralDTall ?? (floralDTall = Chevron("BR_" + FloralKey(DarkTallPaper), new Color(0.614f, 0.56f, 0.416f) * Tone(0), 420, 0.35f, 0.5f, TallPaperHeight, 3712, soft: false, two: true, FloralPrint(TallPaperHeight))), 0.12f);
		MaterialLibrary.Spec(FloralKey(DarkTallPaper)).Tiling = tiling;
		(string, Color, int, float, float)[] balconyPapers = new(string, Color, int, float, float)[2]
		{
			("l0_wallpaper_balcony", new Color(0.863f, 0.812f, 0.665f), 400, 0.06f, 0f),
			("dark_wallpaper_balcony", new Color(0.614f, 0.56f, 0.416f), 420, 0.35f, 0.5f)
		};
		for (int i = 0; i < balconyPapers.Length; i++)
		{
			(string, Color, int, float, float) entry = balconyPapers[i];
			string baseKey = entry.Item1;
			Color col = entry.Item2;
			int seed = entry.Item3;
			float st = entry.Item4;
			float mo = entry.Item5;
			// Each balcony base is registered twice, plain and floral, so the dark base also
			// yields "dark_floral_balcony".
			bool[] floralChoices = new bool[2] { false, true };
			for (int j = 0; j < floralChoices.Length; j++)
			{
				bool floral = floralChoices[j];
				string key = (floral ? FloralKey(baseKey) : baseKey);
				bool soft = baseKey == "l0_wallpaper_balcony";
				Texture2D cache = null;
				// 4096 rows over 8.4 units keeps the same roughly 488 rows per unit as the other
				// papers.
				MaterialLibrary.Register(key, () => cache ?? (cache = Chevron("BR_" + key, col * Tone(0), seed, st, mo, BalconyPaperHeight, 4096, soft, two: true, floral ? FloralPrint(BalconyPaperHeight) : null)), 0.12f);
				MaterialLibrary.Spec(key).Tiling = tiling;
				MaterialLibrary.Spec(key).Offset = new Vector2(0f, 0.55f);
			}
		}
		// L0Carpet.Make is tried first. Carpet bakes a procedural texture only when Make returns
		// null, and the result is kept in l0Carpet.
		Variants("l0_carpet", 0.06f, (string k, int v) => l0Carpet ?? (l0Carpet = L0Carpet.Make("BR_l0_carpet_photo", L0CarpetColour, 1f, 6, patches: true) ?? Carpet(k, L0CarpetColour, 410, 0f)));
		Texture2D pale = null;
		Texture2D paleFloral = null;
		Texture2D greyCarpet = null;
		// The pale papers use a background 60% of the way from L0Bg toward a cool grey.
		Color paleBg = Color.Lerp(L0Bg, new Color(0.8f, 0.79f, 0.76f), 0.6f);
		MaterialLibrary.Register("l0_paper_pale", () => pale ?? (pale = Chevron("BR_l0_paper_pale", paleBg, 640, 0.08f, 0f, WallpaperHeight, 2048, soft: true, two: true)), 0.12f);
		MaterialLibrary.Spec("l0_paper_pale").Tiling = tiling;
		MaterialLibrary.Register("l0_floral_pale", () => paleFloral ?? (paleFloral = Chevron("BR_l0_floral_pale", paleBg * 0.97f, 650, 0.08f, 0f, WallpaperHeight, 2048, soft: true, two: true, FloralPrint(WallpaperHeight))), 0.12f);
		MaterialLibrary.Spec("l0_floral_pale").Tiling = tiling;
		Color greyCol = Color.Lerp(L0CarpetColour, new Color(0.52f, 0.51f, 0.49f), 0.65f);
		MaterialLibrary.Register("l0_carpet_grey", () => greyCarpet ?? (greyCarpet = L0Carpet.Make("BR_l0_carpet_grey", greyCol, 1f, 6, patches: true) ?? Carpet("l0_carpet_grey", greyCol, 660, 0f)), 0.06f);
		Variants("dark_wallpaper", 0.1f, (string k, int v) => Chevron(k, new Color(0.614f, 0.56f, 0.416f) * Tone(v), 420 + v * 13, 0.35f, 0.5f, WallpaperHeight, 2048, soft: false, two: true), tiling);
		Variants("dark_carpet", 0.12f, (string k, int v) => darkCarpet ?? (darkCarpet = L0Carpet.Make("BR_dark_carpet_photo", new Color(0.443f, 0.41f, 0.319f), 1.35f, 3, patches: true) ?? Carpet(k, new Color(0.443f, 0.41f, 0.319f), 430, 0f)));
		Variants("off_wall", 0.2f, (string k, int v) => Drywall(k, new Color(0.75f, 0.74f, 0.7f) * Tone(v), 440 + v * 13));
		Variants("off_carpettile", 0.06f, (string k, int v) => CarpetTiles(k, new Color(0.4f, 0.44f, 0.49f) * Tone(v), 450 + v * 13));
		// Door samples Veneer.At, so Veneer.Load is called before the door keys are registered.
		Veneer.Load();
		MaterialLibrary.Register("feat_door", () => door ?? (door = Door("BR_feat_door2", light: true)), 0.35f);
		MaterialLibrary.Register("feat_door_dark", () => doorDark ?? (doorDark = Door("BR_feat_door_dark2", light: false)), 0.35f);
		MaterialLibrary.Register("door_honey", () => honeyDoor ?? (honeyDoor = Door("BR_door_honey", light: true, twoPanel: true, new Color(0.67f, 0.49f, 0.3f))), 0.4f);
		MaterialLibrary.Register("door_honey_dark", () => honeyDoorDark ?? (honeyDoorDark = Door("BR_door_honey_dark", light: true, twoPanel: true, new Color(0.46f, 0.33f, 0.2f))), 0.3f);
		MaterialLibrary.Register("door_panel_white", () => homeHoney ?? (homeHoney = Door("BR_door_panel_white", light: true, twoPanel: true, new Color(0.9f, 0.89f, 0.85f), 0.55f)), 0.55f);
		// These keys use the longer Register form that takes two numbers, an emissive flag and a
		// tint colour. "office_fake_glass" passes no texture factory at all.
		MaterialLibrary.Register("door_frame_brown", GameWood.MapleDark, 0.3f, 0f, emissive: false, GameWood.Tint(new Color(0.5f, 0.44f, 0.4f)));
		MaterialLibrary.Register("door_honey_handle", () => FurnitureTextureGen.Metal, 0.55f, 0.2f, emissive: false, new Color(0.95f, 0.96f, 0.88f));
		MaterialLibrary.Register("door_greengrey", () => FurnitureTextureGen.Metal, 0.45f, 0.15f, emissive: false, new Color(0.55f, 0.62f, 0.5f));
		MaterialLibrary.Register("office_door", () => officeDoor ?? (officeDoor = OfficeDoor("BR_office_door")), 0.45f);
		MaterialLibrary.Register("office_fake_glass", null, 0.93f, 0.15f, emissive: false, new Color(0.11f, 0.13f, 0.14f));
		MaterialLibrary.Register("feat_stop", () => stop ?? (stop = StopFace("BR_feat_stop")), 0.4f);
	}

	/// <summary>
	/// Replaces every "_wallpaper" with "_floral", so "dark_wallpaper_balcony" becomes
	/// "dark_floral_balcony". A key without that substring is returned unchanged.
	/// </summary>
	public static string FloralKey(string paper)
	{
		return paper.Replace("_wallpaper", "_floral");
	}

	/// <summary>
	/// Returns an ink function of (u, v) for Chevron that samples a fixed window of the damask
	/// image. It returns null when the bytes are missing or don't decode. The image is decoded once
	/// into the static luminance fields, and the delegate copies them into locals.
	/// </summary>
	private static Func<float, float, float> FloralPrint(float height)
	{
		if (floralLum == null)
		{
			byte[] bytes = ModelLibrary.Bytes("floral_damask.png");
			Texture2D image = new Texture2D(2, 2);
			if (bytes == null || !ImageConversion.LoadImage(image, bytes))
			{
				return null;
			}
			Color32[] pixels = image.GetPixels32();
			floralW = image.width;
			floralH = image.height;
			// Only the luminance array is kept. The Texture2D is destroyed once its pixels have
			// been read.
			UnityEngine.Object.Destroy(image);
			floralLum = new float[pixels.Length];
			for (int i = 0; i < pixels.Length; i++)
			{
				floralLum[i] = (0.3f * pixels[i].r + 0.59f * pixels[i].g + 0.11f * pixels[i].b) / 255f;
			}
			float[] sorted = (float[])floralLum.Clone();
			Array.Sort(sorted);
			// For 100000 pixels, light is sorted[62000] and dark is sorted[12000].
			floralLight = sorted[(int)(sorted.Length * 0.62f)];
			floralDark = sorted[(int)(sorted.Length * 0.12f)];
		}
		float[] L = floralLum;
		int W = floralW;
		int H = floralH;
		float light = floralLight;
		float dark = floralDark;
		float PH = 0.75031316f;
		return delegate(float u, float v)
		{
			// u*4 repeats the window four times across the texture width. Within each repeat, x
			// runs from image column 100 to 339.5.
			float x = 100f + Mathf.Repeat(u * 4f / 1f, 1f) * 239.5f;
			// v*height is the height up the wall, and the window repeats every PH units. Together
			// with the flip on the next line, the bottom of each repeat samples about row H-281
			// and the top about row H-101, so the image appears upright.
			float y = 100f + (1f - Mathf.Repeat(v * height / PH, 1f)) * 179.7f;
			y = (H - 1) - y;
			int col = (int)x;
			int row = (int)y;
			float tx = x - col;
			float ty = y - row;
			// Bilinear reads touch column col+1 and row row+1, so the image must be at least 341
			// pixels wide and 281 tall.
			float lum0 = Mathf.Lerp(L[row * W + col], L[row * W + col + 1], tx);
			float lum1 = Mathf.Lerp(L[(row + 1) * W + col], L[(row + 1) * W + col + 1], tx);
			// Maps luminance so that light gives 0 and dark gives 1, then applies smoothstep
			// 3t²-2t³. A luminance halfway between them gives ink 0.5.
			float ink = Mathf.Clamp01((light - Mathf.Lerp(lum0, lum1, ty)) / (light - dark));
			return ink * ink * (3f - 2f * ink);
		};
	}

	/// <summary>
	/// "L0" maps to the plain tall paper and "L0D" to the dark one. Any other id, null included,
	/// gives null.
	/// </summary>
	public static string TallPaperFor(string biomeId)
	{
		if (!(biomeId == "L0"))
		{
			if (biomeId == "L0D")
			{
				return "dark_wallpaper_tall";
			}
			return null;
		}
		return "l0_wallpaper_tall";
	}

	/// <summary>
	/// Only the two plain tall keys match. Their floral twins, such as "l0_floral_tall", return
	/// false.
	/// </summary>
	public static bool IsTallPaper(string key)
	{
		if (!(key == "l0_wallpaper_tall"))
		{
			return key == "dark_wallpaper_tall";
		}
		return true;
	}

	/// <summary>
	/// Bakes a 512-square octagonal sign: a red face, a white rim, a four-glyph white word, and
	/// corners outside the octagon in dimmed white. Low-frequency mottling and per-pixel grain are
	/// applied on top. The result is mipmapped and left uncompressed.
	/// </summary>
	private static Texture2D StopFace(string name)
	{
		Texture2D tex = TextureFactory.NewTex(512, 512, name, linear: false);
		Color32[] px = new Color32[262144];
		Color red = new Color(0.62f, 0.07f, 0.06f);
		Color white = new Color(0.9f, 0.89f, 0.85f);
		Field low = new Field(32, 3, 3, 991);
		float textW = 0.525f;
		TexBake.Rows(512, delegate(int y)
		{
			for (int i = 0; i < 512; i++)
			{
				float u = (i + 0.5f) / 512f;
				float v = (y + 0.5f) / 512f;
				float cx = (u - 0.5f) * 2f;
				float cy = (0.5f - v) * 2f;
				// 0.9239 is cos 22.5°, so radius becomes the circumradius of the regular octagon
				// passing through the point. A vertex at 0.95 still fits inside the square.
				float radius = OctagonRadius(cx, cy) / 0.9239f;
				// Inside 0.86 is red, 0.86 to 0.95 is the white rim, and beyond 0.95 (the corners)
				// is white at 85%.
				Color color = ((radius > 0.86f && radius < 0.95f) ? white : red);
				if (radius >= 0.95f)
				{
					color = white * 0.85f;
				}
				// The text band is centred, spanning u 0.2375 to 0.7625 and v 0.35 to 0.65.
				float textX = u - (0.5f - textW / 2f);
				float textY = 0.65f - v;
				if (textX >= 0f && textX < textW && textY >= 0f && textY < 0.3f)
				{
					// Each glyph cell is 0.14 wide, and only its first 0.105 is drawn. The fourth
					// glyph ends exactly at textW = 3*0.14 + 0.105.
					int glyph = Mathf.FloorToInt(textX / 0.14f);
					float cellX = textX - glyph * 0.14f;
					if (glyph < 4 && cellX < 0.105f)
					{
						int col = Mathf.Clamp(Mathf.FloorToInt(cellX / 0.105f * 5f), 0, 4);
						int row = Mathf.Clamp(Mathf.FloorToInt(textY / 0.3f * 7f), 0, 6);
						// Glyph strings are row-major with 5 columns per row. Row 0 is the top of
						// the band, since textY grows downward.
						if (Glyphs[glyph][row * 5 + col] == '1')
						{
							color = white;
						}
					}
				}
				// Adds mottling of ±6% from the low field and ±1.5% per-pixel hash grain.
				color *= 1f + (low.At(u, v) - 0.5f) * 0.12f + (TextureFactory.Hash(i, y, 5) - 0.5f) * 0.03f;
				px[y * 512 + i] = TextureFactory.ToC32(color);
			}
		});
		tex.SetPixels32(px);
		tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
		return tex;
	}

	/// <summary>
	/// Brightness factor per variant index: 0 is unchanged, 1 is 2.5% darker, and any other value
	/// is 2.5% lighter.
	/// </summary>
	private static float Tone(int v)
	{
		return v switch
		{
			1 => 0.975f, 
			0 => 1f, 
			_ => 1.025f, 
		};
	}

	/// <summary>
	/// Registers key, key~1 and key~2, passing variant index 0, 1 or 2 to gen with the texture name
	/// "BR_" plus the key, for example "BR_dark_wallpaper~1". Each key gets its own lazily filled
	/// cache, and tiling is set only when one is given.
	/// </summary>
	private static void Variants(string key, float smooth, Func<string, int, Texture2D> gen, Vector2? tiling = null)
	{
		for (int v = 0; v < 3; v++)
		{
			string k = ((v == 0) ? key : (key + "~" + v));
			// A for-loop variable is shared by all closures, so without this copy every factory
			// would see v after the loop ended, which is 3.
			int vv = v;
			Texture2D cached = null;
			MaterialLibrary.Register(k, () => cached ?? (cached = gen("BR_" + k, vv)), smooth);
			if (tiling.HasValue)
			{
				MaterialLibrary.Spec(k).Tiling = tiling.Value;
			}
		}
	}

	/// <summary>
	/// Blurs px in place with a separable 7-tap box filter that wraps on both axes, so seams stay
	/// tileable. It then pulls every channel 15% toward the image mean, softening both edges and
	/// contrast.
	/// </summary>
	private static void Soften(Color32[] px, int w, int h)
	{
		Color32[] tmp = new Color32[px.Length];
		TexBake.Rows(h, delegate(int y)
		{
			for (int i = 0; i < w; i++)
			{
				float r = 0f;
				float g = 0f;
				float b = 0f;
				for (int k = -3; k <= 3; k++)
				{
					// Wraps column indices: at i = 0, k = -3 reads column w-3.
					Color32 color = px[y * w + ((i + k) % w + w) % w];
					float weight = BlurWeight(k);
					r += color.r * weight;
					g += color.g * weight;
					b += color.b * weight;
				}
				// Dividing by 5.5 normalises the weights, since five taps of 1 and two of 0.25 sum
				// to 5.5.
				tmp[y * w + i] = new Color32((byte)(r / 5.5f), (byte)(g / 5.5f), (byte)(b / 5.5f), byte.MaxValue);
			}
		});
		long sumR = 0L;
		long sumG = 0L;
		long sumB = 0L;
		// The mean is estimated from every seventh pixel of the horizontally blurred image.
		for (int i = 0; i < tmp.Length; i += 7)
		{
			sumR += tmp[i].r;
			sumG += tmp[i].g;
			sumB += tmp[i].b;
		}
		// This equals the number of indices the loop visited. For a length of 15, it visits 0, 7
		// and 14, and (15+6)/7 is 3.
		int count = (tmp.Length + 6) / 7;
		float mr = (float)sumR / count;
		float mg = (float)sumG / count;
		float mb = (float)sumB / count;
		TexBake.Rows(h, delegate(int y)
		{
			for (int j = 0; j < w; j++)
			{
				float r = 0f;
				float g = 0f;
				float b = 0f;
				for (int l = -3; l <= 3; l++)
				{
					Color32 color = tmp[((y + l) % h + h) % h * w + j];
					float weight = BlurWeight(l);
					r += color.r * weight;
					g += color.g * weight;
					b += color.b * weight;
				}
				float blurR = r / 5.5f;
				float blurG = g / 5.5f;
				float blurB = b / 5.5f;
				// Keeps 85% of each channel's distance from the mean, clamped to 0..255.
				px[y * w + j] = new Color32((byte)Mathf.Clamp(mr + (blurR - mr) * 0.85f, 0f, 255f), (byte)Mathf.Clamp(mg + (blurG - mg) * 0.85f, 0f, 255f), (byte)Mathf.Clamp(mb + (blurB - mb) * 0.85f, 0f, 255f), byte.MaxValue);
			}
		});
	}

	/// <summary>
	/// Mixes 65% of a luminance grey (scaled to 0.9) with 35% of the background darkened to 0.93.
	/// </summary>
	private static Color FadedGrey(Color bg)
	{
		float lum = 0.3f * bg.r + 0.59f * bg.g + 0.11f * bg.b;
		Color grey = new Color(lum, lum, lum) * 0.9f;
		return Color.Lerp(bg * 0.93f, grey, 0.65f);
	}

	/// <summary>
	/// Vertical stripes, with n = round(30.77) = 31 across the texture. Widths are given in wall
	/// units over the 4-unit span, so halfW is about 0.0736 of a cell and the edge about 0.0271.
	/// </summary>
	private static Func<float, float, float> StripePrint()
	{
		int n = Mathf.Max(1, Mathf.RoundToInt(120f / 3.9f));
		float halfW = 0.0095f / (4f / n);
		float edge = 0.0035f / (4f / n);
		// Full ink where the distance from the cell centre is at most halfW minus edge. Ink ramps
		// smoothly to 0 at halfW.
		return (float u, float v) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((halfW - Mathf.Abs(Mathf.Repeat(u * n, 1f) - 0.5f)) / edge));
	}

	/// <summary>
	/// Staggered dots, 44 across and 54 up, with radius 0.012 and a soft edge of 0.0035 in wall
	/// units.
	/// </summary>
	private static Func<float, float, float> DotPrint()
	{
		int nx = Mathf.Max(1, Mathf.RoundToInt(44.444443f));
		// Rounds 54 down to an even count. Odd rows shift half a cell, so an even count keeps the
		// stagger continuous where v wraps.
		int ny = Mathf.Max(2, Mathf.RoundToInt(53.84615f) / 2 * 2);
		return delegate(float u, float v)
		{
			float rowPos = v * ny;
			float row = Mathf.Floor(rowPos);
			float value = rowPos - row - 0.5f;
			// Offsets within the cell are converted to wall units using a width of 4 and a height
			// of 4.2, so the dots stay round despite the different cell proportions.
			float x = (Mathf.Repeat(u * nx + (((int)row % 2 != 0) ? 0.5f : 0f), 1f) - 0.5f) / nx * 4f;
			float y = value / ny * 4.2f;
			float dist = Mathf.Sqrt(x * x + y * y);
			return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.012f - dist) / 0.0035f));
		};
	}

	/// <summary>
	/// Bakes a 2048-wide paper h rows tall covering height wall units. The pattern is either
	/// vertical columns with hatched borders and stacked V strokes, or a blend from bg to ink by
	/// pat when pat is given. Each pixel is then pulled toward bg, given grain, and optionally
	/// stained, molded and blurred. In two-tone mode the palette collapses to just bg and ink.
	/// </summary>
	private static Texture2D Chevron(string name, Color bg, int seed, float stain, float mold, float height = WallpaperHeight, int h = 2048, bool soft = false, bool two = false, Func<float, float, float> pat = null, float inkK = 1f, Color? inkColour = default(Color?))
	{
		Texture2D tex = TextureFactory.NewTex(2048, h, name, linear: false);
		Color32[] px = new Color32[2048 * h];
		// Both fields derive from seed, so papers with different seeds get different stain and
		// mold layouts.
		Field damp = new Field(96, 6, 4, seed + 7);
		Field moldMask = new Field(96, 9, 3, seed + 11);
		float sx = (two ? 0.30769232f : SX);
		float sy = (two ? 0.28384614f : SY);
		// Divides the texture width in pattern units (4/sx: 13 in two-tone mode, 10 otherwise) by
		// a whole number of cells near 0.006, so hash columns keyed on the stroke cell line up at
		// the horizontal wrap. For two-tone: 13 / 2167 ≈ 0.0060.
		float strokeW = 4f / sx / Mathf.Round(4f / sx / 0.006f);
		// The default ink darkens bg slightly, more in blue. inkK scales that shift, and inkColour
		// replaces it entirely.
		Color ink = new Color(bg.r * 0.94f, bg.g * 0.925f, bg.b * 0.895f);
		ink = Color.LerpUnclamped(bg, ink, inkK);
		if (inkColour.HasValue)
		{
			ink = inkColour.Value;
		}
		Color darkLine = new Color(bg.r * 0.86f, bg.g * 0.8f, bg.b * 0.74f);
		Color lightLine = Color.Lerp(bg, Color.white, 0.22f);
		Color grey = Color.Lerp(bg, new Color(0.62f, 0.62f, 0.57f), 0.33f);
		Color rose = Color.Lerp(bg, new Color(bg.r * 0.92f, bg.g * 0.8f, bg.b * 0.74f), 0.75f);
		Color pale = Color.Lerp(bg, Color.white, 0.28f);
		if (two)
		{
			// In two-tone mode, darkLine, grey and rose become ink, and pale and lightLine become
			// bg.
			rose = (grey = (darkLine = (pale = (lightLine = ink))));
			pale = (lightLine = bg);
		}
		Color stainCol = new Color(bg.r * 0.8f, bg.g * 0.72f, bg.b * 0.56f);
		Color moldCol = new Color(0.22f, 0.24f, 0.16f);
		TexBake.Rows(h, delegate(int y)
		{
			float v = (y + 0.5f) / h;
			// patV counts pattern cells up the wall. Dividing v*height by sy keeps cell size fixed
			// in world units whatever the texture height.
			float patV = v * height / sy;
			// Rows are grouped into bands of 0.0065 pattern units. Each band-and-column pair gets
			// one jitter value, so line edges wobble in short steps.
			int band = Mathf.FloorToInt(patV / 0.0065f);
			for (int i = 0; i < 2048; i++)
			{
				float u = (i + 0.5f) / 2048f;
				float patU = u * 4f / sx;
				// Columns are 0.5 pattern units wide. dist is the distance to the nearer column
				// edge, from 0 to 0.25.
				int col = Mathf.FloorToInt(patU / 0.5f);
				int stroke = Mathf.FloorToInt(patU / strokeW);
				float value = patU - col * 0.5f;
				float dist = Mathf.Abs((!(value > 0.25f)) ? value : (value - 0.5f));
				float jitter = (TextureFactory.Hash(band, col, seed) - 0.5f) * 0.01f;
				Color color = bg;
				if (pat == null)
				{
					// The border zone, working inward from the column edge: a dark line beyond
					// about 0.052, a bg gap down to 0.042, a light line down to 0.031 (full
					// palette only), then diagonal hatching.
					if (dist < 0.062f)
					{
						if (dist + jitter * 0.3f > 0.052f)
						{
							color = darkLine;
						}
						else if (dist > 0.042f)
						{
							color = bg;
						}
						else if (!two && dist + jitter * 0.3f > 0.031f)
						{
							color = lightLine;
						}
						else if (two)
						{
							// Subtracting dist*1.3 slants the hatch lines. Because dist mirrors
							// across the edge, the slants form chevrons. In two-tone mode, a phase
							// below 0.16 of each 0.24 period is ink.
							color = ((!(Mathf.Repeat(patV - dist * 1.3f + jitter + (TextureFactory.Hash(stroke, col + 55, seed + 41) - 0.5f) * 0.028f, 0.24f) >= 0.16f)) ? ink : bg);
						}
						else
						{
							float shade = Mathf.Repeat(patV - dist * 1.3f + jitter + (TextureFactory.Hash(stroke, col + 55, seed + 41) - 0.5f) * 0.028f, 0.12f);
							color = ((shade < 0.05f) ? grey : ((!(shade < 0.1f)) ? pale : rose));
						}
					}
					else
					{
						// Outside the border zone, up to three V-shaped strokes are drawn around
						// the column centre. Their arms fall 1.7 units of v per unit of sideways
						// distance, and the motif repeats every 1.45.
						float centre = (col + 0.5f) * 0.5f;
						float dx = Mathf.Abs(patU - centre);
						// Odd columns are offset by half a period, 0.725, so the motifs alternate
						// between neighbouring columns.
						float motifV = Mathf.Repeat(patV + ((col & 1) == 0 ? 0f : 0.725f), 1.45f);
						float motifW = 0.165f + (TextureFactory.Hash(stroke, col + 977, seed) - 0.5f) * 0.06f;
						if (dx < motifW)
						{
							for (int j = 0; j < 3; j++)
							{
								float top = 1.12f;
								// The strokes sit 0, 0.13 and 0.26 below the top in full palette
								// mode, and 0, 0.115 and 0.285 in two-tone mode.
								float offset = ((!two) ? (j * 0.13f) : ((j == 1) ? 0.115f : ((j != 0) ? 0.285f : 0f)));
								float strokeV = top - offset - dx * 1.7f;
								float gap = motifV - strokeV + jitter + (TextureFactory.Hash(stroke, col * 7 + j, seed + 31) - 0.5f) * 0.035f;
								float thick = (two ? 0.062f : 0.048f) + ((j != 1 || two) ? 0f : 0.004f) + (TextureFactory.Hash(stroke, col * 5 + j, seed + 37) - 0.5f) * 0.018f;
								if (Mathf.Abs(gap) < thick)
								{
									color = ((j != 1) ? grey : rose);
									// In full palette mode, the core of the outer strokes (|gap| <
									// 0.012) is lightened halfway toward pale.
									if (!(Mathf.Abs(gap) < 0.012f) || j == 1 || two)
									{
										break;
									}
									color = Color.Lerp(color, pale, 0.5f);
									break;
								}
							}
						}
					}
				}
				// With a print function, the chevron branch is skipped and the colour becomes a
				// blend from bg to ink by pat(u, v).
				if (pat != null)
				{
					color = Color.Lerp(bg, ink, pat(u, v));
				}
				// Every paper keeps only 70% of its pattern contrast and gets ±1% per-pixel grain.
				color = Color.Lerp(color, bg, 0.3f);
				color *= 1f + (TextureFactory.Hash(i, y, seed) - 0.5f) * 0.02f;
				if (stain > 0f)
				{
					// bottomFade is 1 at the bottom and reaches 0 at 0.672 wall units up (0.16 of
					// the 4.2 standard height), so stains gather low on the wall.
					float bottomFade = Mathf.Clamp01(1f - v * height / 4.2f / 0.16f);
					// For example, at the very bottom with damp 0.5: 0.45 + 0.5 - 0.74 = 0.21,
					// times 3 gives 0.63, and smoothstep gives about 0.69 before scaling by stain.
					float stainAmt = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((damp.At(u, v) * 0.9f + bottomFade * 0.5f - 0.74f) * 3f));
					color = Color.Lerp(color, stainCol, stainAmt * stain);
				}
				if (mold > 0f)
				{
					// Mold is confined to the bottom 20% and top 15% of the texture, fading toward
					// the middle.
					float moldZone = Mathf.Max(Mathf.Clamp01(1f - v / 0.2f), Mathf.Clamp01((v - 0.85f) / 0.15f));
					float moldAmt = moldMask.At(u, v) * moldZone;
					// Hashing per 2x2 block makes mold speckles two pixels across. A speck appears
					// with probability (moldAmt-0.32)*2.2*mold.
					if (moldAmt > 0.32f && TextureFactory.Hash(i / 2, y / 2, seed + 3) < (moldAmt - 0.32f) * 2.2f * mold)
					{
						color = Color.Lerp(color, moldCol, 0.5f);
					}
				}
				px[y * 2048 + i] = TextureFactory.ToC32(color);
			}
		});
		// Softening runs after stains and mold, so it blurs them too.
		if (soft)
		{
			Soften(px, 2048, h);
		}
		tex.SetPixels32(px);
		tex.Apply(updateMipmaps: true);
		// Mipmaps are generated before Compress so the compressed texture has a full mip chain.
		// The final Apply frees the CPU copy.
		tex.Compress(highQuality: false);
		tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		return tex;
	}

	/// <summary>
	/// Distance metric for a regular octagon with apothem 1: the larger of the square distance and
	/// the diamond distance scaled by 1/√2.
	/// </summary>
	internal static float OctagonRadius(float x, float y)
	{
		return Mathf.Max(Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)), (Mathf.Abs(x) + Mathf.Abs(y)) / 1.4142f);
	}

	/// <summary>
	/// Kernel weights for Soften: 0.25 at the outer taps ±3 and 1 elsewhere.
	/// </summary>
	internal static float BlurWeight(int k)
	{
		if (k != -3 && k != 3)
		{
			return 1f;
		}
		return 0.25f;
	}

	/// <summary>
	/// A 1024-square carpet built from base colour with speckle, fine noise and low-frequency
	/// variation, darkened toward 68% where the wet field is high. The darkening is scaled by damp.
	/// </summary>
	private static Texture2D Carpet(string name, Color baseCol, int seed, float damp)
	{
		Texture2D tex = TextureFactory.NewTex(1024, 1024, name, linear: false);
		Color32[] px = new Color32[1048576];
		Field low = new Field(64, 3, 4, seed);
		Field wet = new Field(64, 5, 4, seed + 5);
		Color wetCol = baseCol * 0.68f;
		TexBake.Rows(1024, delegate(int y)
		{
			float v = (y + 0.5f) / 1024f;
			for (int i = 0; i < 1024; i++)
			{
				float u = (i + 0.5f) / 1024f;
				float speck = TextureFactory.Hash(i, y, seed) - 0.5f;
				float noise = TextureFactory.Noise(u, v, 256, 256, seed + 2) - 0.5f;
				Color color = baseCol * (1f + speck * 0.09f + noise * 0.06f + (low.At(u, v) - 0.5f) * 0.1f);
				float t = wet.At(u, v);
				// Every call in Register passes damp 0, so this blend leaves the colour unchanged
				// there.
				color = Color.Lerp(color, wetCol, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.56f) * 4f)) * damp);
				px[y * 1024 + i] = TextureFactory.ToC32(color);
			}
		});
		tex.SetPixels32(px);
		tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
		return tex;
	}

	/// <summary>
	/// A 256x512 wall texture with faint mottling and grain. The bottom 2.5% (about 13 rows) is
	/// darkened by 10%.
	/// </summary>
	private static Texture2D Drywall(string name, Color baseCol, int seed)
	{
		Texture2D tex = TextureFactory.NewTex(256, 512, name, linear: false);
		Color32[] px = new Color32[131072];
		Field low = new Field(32, 2, 3, seed);
		TexBake.Rows(512, delegate(int y)
		{
			float v = (y + 0.5f) / 512f;
			for (int i = 0; i < 256; i++)
			{
				float u = (i + 0.5f) / 256f;
				Color color = baseCol * (1f + (low.At(u, v) - 0.5f) * 0.04f + (TextureFactory.Hash(i, y, seed) - 0.5f) * 0.015f);
				if (v < 0.025f)
				{
					color *= 0.9f;
				}
				px[y * 256 + i] = TextureFactory.ToC32(color);
			}
		});
		tex.SetPixels32(px);
		tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
		return tex;
	}

	/// <summary>
	/// A 512-square floor of 4x4 carpet tiles, 128 pixels each, with per-tile tone variation.
	/// </summary>
	private static Texture2D CarpetTiles(string name, Color baseCol, int seed)
	{
		Texture2D tex = TextureFactory.NewTex(512, 512, name, linear: false);
		Color32[] px = new Color32[262144];
		TexBake.Rows(512, delegate(int y)
		{
			float v = (y + 0.5f) / 512f;
			for (int i = 0; i < 512; i++)
			{
				float u = (i + 0.5f) / 512f;
				int tileX = i / 128;
				int tileY = y / 128;
				// Tiles alternate in a checkerboard between horizontally and vertically stretched
				// noise, so neighbouring tiles show their pile turned 90°.
				float value = ((tileX + tileY) % 2 == 0) ? TextureFactory.Noise(u, v, 256, 24, seed) : TextureFactory.Noise(u, v, 24, 256, seed);
				float tileTone = 1f + (TextureFactory.Hash(tileX, tileY, seed + 1) - 0.5f) * 0.04f;
				Color color = baseCol * tileTone * (1f + (value - 0.5f) * 0.08f + (TextureFactory.Hash(i, y, seed) - 0.5f) * 0.06f);
				// The first row and column of each tile are darkened to mark seams. Because 512 is
				// a multiple of 128, the seams continue across the texture wrap.
				if (i % 128 == 0 || y % 128 == 0)
				{
					color *= 0.9f;
				}
				px[y * 512 + i] = TextureFactory.ToC32(color);
			}
		});
		tex.SetPixels32(px);
		tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
		return tex;
	}

	/// <summary>
	/// A 512x1024 wood door with veneer grain scaled by grain. It has six panels, or two when
	/// twoPanel is set, plus a border, a shaded spot near the right edge and a darkened bottom
	/// strip.
	/// </summary>
	private static Texture2D Door(string name, bool light, bool twoPanel = false, Color? colour = default(Color?), float grain = 1f)
	{
		Texture2D tex = TextureFactory.NewTex(512, 1024, name, linear: false);
		Color32[] px = new Color32[524288];
		// With no colour given, a light or dark brown is chosen according to light.
		Color value = colour ?? (light ? new Color(0.66f, 0.43f, 0.25f) : new Color(0.4f, 0.24f, 0.13f));
		// Rects are (x, y, width, height) in UV with y measured from the bottom. The six panels
		// form three rows of two, and the two-panel layout has one upper and one lower panel.
		Rect[] panels = ((!twoPanel) ? new Rect[6]
		{
			new Rect(0.14f, 0.73f, 0.3f, 0.17f),
			new Rect(0.56f, 0.73f, 0.3f, 0.17f),
			new Rect(0.14f, 0.36f, 0.3f, 0.32f),
			new Rect(0.56f, 0.36f, 0.3f, 0.32f),
			new Rect(0.14f, 0.08f, 0.3f, 0.23f),
			new Rect(0.56f, 0.08f, 0.3f, 0.23f)
		} : new Rect[2]
		{
			new Rect(0.14f, 0.5f, 0.72f, 0.39f),
			new Rect(0.14f, 0.08f, 0.72f, 0.31f)
		});
		TexBake.Rows(1024, delegate(int y)
		{
			float v = (y + 0.5f) / 1024f;
			for (int i = 0; i < 512; i++)
			{
				float u = (i + 0.5f) / 512f;
				float streak = TextureFactory.Hash(i, y / 3, 7) - 0.5f;
				Color color = value * (1f + Veneer.At(u * 1.5f, v * 3.3f) * 1.6f * grain + streak * 0.01f * grain);
				foreach (Rect rect in panels)
				{
					if (rect.Contains(new Vector2(u, v)))
					{
						// Bevel widths are 0.025 in u and 0.0125 in v, both 12.8 pixels on this
						// 512x1024 texture.
						float left = (u - rect.xMin) / 0.025f;
						float right = (rect.xMax - u) / 0.025f;
						float bottom = (v - rect.yMin) / 0.0125f;
						float top = (rect.yMax - v) / 0.0125f;
						float nearest = Mathf.Min(Mathf.Min(left, right), Mathf.Min(bottom, top));
						if (nearest < 1f)
						{
							// Top and left bevels are lit (×1.12) and the others shaded (×0.72).
							// When two distances tie, top or left wins.
							bool lit = top == nearest || left == nearest;
							color *= ((!lit) ? 0.72f : 1.12f);
						}
						else
						{
							color *= 0.94f;
						}
						break;
					}
				}
				// A thin darkened groove runs down the middle of the six-panel door.
				if (!twoPanel && Mathf.Abs(u - 0.5f) < 0.004f && v > 0.08f && v < 0.9f)
				{
					color *= 0.85f;
				}
				// u is doubled before comparing, so the border is about 3 pixels wide at the sides
				// and about 12 at the top and bottom.
				if (Mathf.Min(Mathf.Min(u, 1f - u) * 2f, Mathf.Min(v, 1f - v)) < 0.012f)
				{
					color *= 0.8f;
				}
				// A soft shading spot that grows from u 0.78 to 0.9 and fades within 0.09 of v
				// 0.415, darkening by up to 5%.
				float shade = Mathf.Clamp01((u - 0.78f) / 0.12f) * Mathf.Clamp01(1f - Mathf.Abs(v - 0.415f) / 0.09f);
				color *= 1f - 0.05f * shade * shade;
				color *= 1f - 0.08f * Mathf.Clamp01(1f - v / 0.06f);
				px[y * 512 + i] = TextureFactory.ToC32(color);
			}
		});
		tex.SetPixels32(px);
		tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
		return tex;
	}

	internal static float WoodGrain(float u, float v, float aspect, int seed)
	{
		// Vertical noise frequency follows the aspect, rounded and at least 1. There are 26 rings
		// across u, their spacing varied along u by pitch and bent by warp.
		int vFreq = Mathf.Max(1, Mathf.RoundToInt(aspect));
		float warp = (TextureFactory.Noise(u, v, 2, vFreq, seed) - 0.5f) * 0.9f + (TextureFactory.Noise(u, v, 3, 2 * vFreq, seed + 7) - 0.5f) * 0.35f;
		float pitch = 0.75f + 0.5f * TextureFactory.Noise(u, 0f, 4, 1, seed + 13);
		float ring = u * 26f * pitch + warp * 4f;
		float ringPos = ring - Mathf.Floor(ring);
		float edgeDist = Mathf.Min(ringPos, 1f - ringPos);
		float line = Mathf.SmoothStep(1f, 0f, edgeDist / 0.06f);
		float falloff = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - ringPos / 0.35f));
		float tone = 0.75f + 0.25f * TextureFactory.Noise(Mathf.Floor(ring) / 64f, v, 64, vFreq, seed + 21);
		float fibre = TextureFactory.Noise(u, v, 256, 6 * vFreq, seed + 31) - 0.5f;
		// Returns about -1 at ring edges and near 0 between them, scaled by tone and plus ±0.04
		// fibre, for callers to add as a darkening term.
		return (0f - (line * 0.75f + falloff * 0.25f)) * tone + fibre * 0.08f;
	}

	/// <summary>
	/// A 256x512 dark oak door with wavy grain. The bottom 7% is steel-coloured, and a thin border
	/// is darkened by 15%.
	/// </summary>
	private static Texture2D OfficeDoor(string name)
	{
		Texture2D tex = TextureFactory.NewTex(256, 512, name, linear: false);
		Color32[] px = new Color32[131072];
		Color oak = new Color(0.24f, 0.18f, 0.14f);
		Color steel = new Color(0.6f, 0.61f, 0.62f);
		TexBake.Rows(512, delegate(int y)
		{
			float v = (y + 0.5f) / 512f;
			for (int i = 0; i < 256; i++)
			{
				float u = (i + 0.5f) / 256f;
				float value = TextureFactory.Noise(u + 0.01f * Mathf.Sin(v * 25f), v, 64, 3, 41) - 0.5f;
				Color color = oak * (1f + value * 0.14f + (TextureFactory.Hash(i, y / 4, 3) - 0.5f) * 0.03f);
				if (v < 0.07f)
				{
					color = steel * (1f + (TextureFactory.Hash(i / 6, y, 5) - 0.5f) * 0.08f);
				}
				if (Mathf.Min(Mathf.Min(u, 1f - u) * 2f, Mathf.Min(v, 1f - v)) < 0.01f)
				{
					color *= 0.85f;
				}
				px[y * 256 + i] = TextureFactory.ToC32(color);
			}
		});
		tex.SetPixels32(px);
		tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
		return tex;
	}

	/// <summary>
	/// An n by n grid of precomputed fBm values, sampled bilinearly with wrap-around on both axes
	/// so textures built from it tile seamlessly.
	/// </summary>
	private sealed class Field
	{
		private readonly float[] values;

		private readonly int size;

		public Field(int n, int lattice, int octaves, int seed)
		{
			size = n;
			values = new float[n * n];
			for (int row = 0; row < n; row++)
			{
				for (int col = 0; col < n; col++)
				{
					// Samples at cell centres, matching the -0.5 offset in At.
					values[row * n + col] = TextureFactory.Fbm((col + 0.5f) / n, (row + 0.5f) / n, lattice, lattice, octaves, seed);
				}
			}
		}

		/// <summary>
		/// At u = 0 with size 96: x is -0.5, ix is -1, so x0 = 95, x1 = 0 and tx = 0.5, which gives
		/// the average of the last and first columns across the seam.
		/// </summary>
		public float At(float u, float v)
		{
			float x = u * size - 0.5f;
			float y = v * size - 0.5f;
			int ix = Mathf.FloorToInt(x);
			int iy = Mathf.FloorToInt(y);
			float tx = x - ix;
			float ty = y - iy;
			int x0 = (ix % size + size) % size;
			int x1 = (x0 + 1) % size;
			int y0 = (iy % size + size) % size;
			int y1 = (y0 + 1) % size;
			float a = values[y0 * size + x0];
			float b = values[y0 * size + x1];
			float c = values[y1 * size + x0];
			float d = values[y1 * size + x1];
			return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
		}
	}
}
