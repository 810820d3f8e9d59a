/*
 * Maps a room theme name to a freshly built list of Kind entries, each made from a label, a
 * number, a Place value and a builder lambda that takes a TileBuildContext and calls a piece
 * factory. Building the list creates no pieces; a piece is only made when a caller runs a stored
 * builder with a context. Many themes reuse the same builders with different numbers and Place
 * values, and some entries are also passed through Clock or Berthed. A few builders branch on the
 * context's biome id or call c.Chance when they run, so one list can yield different pieces from
 * call to call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BackroomsLevel0;

internal static partial class FurnitureFactory
{
	/// <summary>
	/// Every matching case allocates a new List, so a caller can reorder or trim the result without
	/// affecting later calls; entries keep their source order. Matching is an exact, case-sensitive
	/// string comparison, so "Office" does not match "office". An unknown theme or a null theme
	/// falls to the discard arm and gets an empty list, which callers have to handle as "nothing to
	/// place".
	/// </summary>
	private static List<Kind> ThemeKinds(string theme)
	{
		// Each lambda uses only its parameter c, so the biome tests and c.Chance(0.6f) are
		// evaluated each time a builder runs, not once when the list is built. For example, the
		// couch in "lounge" and "home" picks HomeSeating.Couch when c.Biome.Id is "HOME",
		// OldPieces.OldCouch when it is "L0D", and LoungePieces.Couch for any other id; the
		// armchair tests only for "HOME". CardboardStack gets 1 for "box", 3 in "vacated" and
		// "storage", and 2 elsewhere. Only entries that pass small: true set that flag; the rest
		// keep K's default.
		return theme switch
		{
			"office" => new List<Kind>
			{
				K("bench desk", 2.4f, Place.Free, (TileBuildContext c) => OpenOfficePieces.BenchDesk(c)),
				K("mesh chair", 1.6f, Place.Free, (TileBuildContext c) => OpenOfficePieces.MeshChair(c)),
				K("wire shelf", 1.3f, Place.Either, (TileBuildContext c) => OpenOfficePieces.WireShelf(c)),
				K("dark board", 0.9f, Place.Mount, (TileBuildContext c) => OpenOfficePieces.DarkBoard(c)),
				K("low cabinet", 0.8f, Place.Wall, (TileBuildContext c) => OpenOfficePieces.LowCabinet(c)),
				K("l desk", 0.8f, Place.Either, (TileBuildContext c) => OfficeMore.LDesk(c)),
				K("tanker desk", 0.6f, Place.Either, (TileBuildContext c) => OfficeMore.TankerDesk(c)),
				K("paper litter", 0.7f, Place.Free, (TileBuildContext c) => OfficePieces.PaperLitter(c), small: true),
				K("desk", 0.5f, Place.Either, (TileBuildContext c) => OfficePieces.DeskUnit(c)),
				K("filing cabinet", 0.8f, Place.Wall, (TileBuildContext c) => OfficePieces.FilingCabinet(c)),
				K("water dispenser", 0.5f, Place.Either, (TileBuildContext c) => OfficeMore.WaterDispenser(c)),
				K("trash can", 0.55f, Place.Wall, (TileBuildContext c) => OfficeMore.TrashCan(c)),
				K("photocopier", 0.5f, Place.Wall, (TileBuildContext c) => OfficeExtras.Photocopier(c)),
				K("potted plant", 0.6f, Place.Either, (TileBuildContext c) => OfficeExtras.PottedPlant(c)),
				K("stacked chairs", RoadSignHomeShare, Place.Wall, (TileBuildContext c) => OfficeExtras.StackedChairs(c)),
				Clock(K("wall clock", 0.5f, Place.Mount, (TileBuildContext c) => OfficeAdditions.WallClock(c))),
				K("pin board", 0.6f, Place.Mount, (TileBuildContext c) => OfficeAdditions.PinBoard(c)),
				K("cubicle pod", 0.8f, Place.Free, (TileBuildContext c) => OfficeAdditions.CubiclePod(c)),
				K("lateral cabinet", 0.9f, Place.Wall, (TileBuildContext c) => OfficeAdditions.LateralCabinet(c, c.Chance(0.6f))),
				K("waiting chairs", 0.6f, Place.Wall, (TileBuildContext c) => OfficeAdditions.WaitingChairs(c)),
				K("file boxes", 0.6f, Place.Either, (TileBuildContext c) => OfficeAdditions.FileBoxes(c), small: true)
			},
			"openplan" => new List<Kind>
			{
				K("bench desk", 2.6f, Place.Free, (TileBuildContext c) => OpenOfficePieces.BenchDesk(c)),
				K("mesh chair", 1.6f, Place.Free, (TileBuildContext c) => OpenOfficePieces.MeshChair(c)),
				K("cubicle pod", 0.9f, Place.Free, (TileBuildContext c) => OfficeAdditions.CubiclePod(c)),
				K("low cabinet", 0.9f, Place.Wall, (TileBuildContext c) => OpenOfficePieces.LowCabinet(c)),
				K("wire shelf", 0.7f, Place.Either, (TileBuildContext c) => OpenOfficePieces.WireShelf(c)),
				K("dark board", 0.6f, Place.Mount, (TileBuildContext c) => OpenOfficePieces.DarkBoard(c)),
				K("water dispenser", 0.4f, Place.Either, (TileBuildContext c) => OfficeMore.WaterDispenser(c)),
				K("trash can", 0.5f, Place.Wall, (TileBuildContext c) => OfficeMore.TrashCan(c)),
				K("potted plant", 0.5f, Place.Either, (TileBuildContext c) => OfficeExtras.PottedPlant(c)),
				K("paper litter", 0.5f, Place.Free, (TileBuildContext c) => OfficePieces.PaperLitter(c), small: true),
				K("filing group", 0.7f, Place.Wall, (TileBuildContext c) => OfficeReferencePieces.FilingGroup(c)),
				K("whiteboard", 0.5f, Place.Mount, (TileBuildContext c) => OfficePieces.Whiteboard(c)),
				Clock(K("wall clock", 0.4f, Place.Mount, (TileBuildContext c) => OfficeAdditions.WallClock(c))),
				K("cardboard", 0.35f, Place.Wall, (TileBuildContext c) => StoragePieces.CardboardStack(c, 2), small: true),
				K("partition panel", RoadSignHomeShare, Place.Wall, (TileBuildContext c) => OfficeUnfinishedPieces.PartitionPanel(c))
			},
			"cubicles" => new List<Kind>
			{
				K("cubicle", 2.2f, Place.Wall, (TileBuildContext c) => OfficeExtras.Cubicle(c)),
				K("open cubicle", 1.6f, Place.Free, (TileBuildContext c) => OfficePieces.Cubicle(c)),
				K("filing group", 1f, Place.Wall, (TileBuildContext c) => OfficeReferencePieces.FilingGroup(c)),
				K("filing cabinet", 0.6f, Place.Wall, (TileBuildContext c) => OfficePieces.FilingCabinet(c)),
				Clock(K("wall clock", 0.4f, Place.Mount, (TileBuildContext c) => OfficeAdditions.WallClock(c))),
				K("lateral cabinet", 0.7f, Place.Wall, (TileBuildContext c) => OfficeAdditions.LateralCabinet(c, c.Chance(0.6f))),
				K("wastebasket", 0.6f, Place.Wall, (TileBuildContext c) => OfficePieces.Wastebasket(c), small: true),
				K("whiteboard", 0.5f, Place.Mount, (TileBuildContext c) => OfficePieces.Whiteboard(c)),
				K("coat rack", 0.4f, Place.Wall, (TileBuildContext c) => OfficeExtras.CoatRack(c)),
				K("partition panel", 0.5f, Place.Wall, (TileBuildContext c) => OfficeUnfinishedPieces.PartitionPanel(c)),
				K("pin board", 0.5f, Place.Mount, (TileBuildContext c) => OfficeAdditions.PinBoard(c))
			},
			"management" => new List<Kind>
			{
				K("l desk", 1.4f, Place.Either, (TileBuildContext c) => OfficeMore.LDesk(c)),
				K("tanker desk", 1f, Place.Either, (TileBuildContext c) => OfficeMore.TankerDesk(c)),
				K("desk", 0.8f, Place.Either, (TileBuildContext c) => OfficePieces.DeskUnit(c)),
				K("bookcase", 1f, Place.Wall, (TileBuildContext c) => OfficeReferencePieces.Bookcase(c)),
				K("lateral cabinet", 0.9f, Place.Wall, (TileBuildContext c) => OfficeAdditions.LateralCabinet(c, c.Chance(0.6f))),
				K("filing group", 0.6f, Place.Wall, (TileBuildContext c) => OfficeReferencePieces.FilingGroup(c)),
				K("potted plant", 0.8f, Place.Either, (TileBuildContext c) => OfficeExtras.PottedPlant(c)),
				K("coat rack", 0.6f, Place.Wall, (TileBuildContext c) => OfficeExtras.CoatRack(c)),
				K("wastebasket", 0.5f, Place.Wall, (TileBuildContext c) => OfficePieces.Wastebasket(c), small: true),
				Clock(K("wall clock", 0.4f, Place.Mount, (TileBuildContext c) => OfficeAdditions.WallClock(c)))
			},
			"meeting" => new List<Kind>
			{
				K("whiteboard", 1f, Place.Mount, (TileBuildContext c) => OfficePieces.Whiteboard(c)),
				K("bookcase", 0.5f, Place.Wall, (TileBuildContext c) => OfficeReferencePieces.Bookcase(c)),
				K("dark board", 0.5f, Place.Mount, (TileBuildContext c) => OpenOfficePieces.DarkBoard(c)),
				K("stacked chairs", 0.8f, Place.Wall, (TileBuildContext c) => OfficeExtras.StackedChairs(c)),
				K("water cooler", 0.6f, Place.Wall, (TileBuildContext c) => OfficePieces.WaterCooler(c)),
				K("potted plant", 0.5f, Place.Either, (TileBuildContext c) => OfficeExtras.PottedPlant(c)),
				Clock(K("wall clock", 0.5f, Place.Mount, (TileBuildContext c) => OfficeAdditions.WallClock(c)))
			},
			"supply" => new List<Kind>
			{
				K("photocopier", 1.4f, Place.Wall, (TileBuildContext c) => OfficeExtras.Photocopier(c)),
				K("filing cabinet", 0.7f, Place.Wall, (TileBuildContext c) => OfficePieces.FilingCabinet(c)),
				K("filing group", 1f, Place.Wall, (TileBuildContext c) => OfficeReferencePieces.FilingGroup(c)),
				K("bookcase", 0.4f, Place.Wall, (TileBuildContext c) => OfficeReferencePieces.Bookcase(c)),
				K("lateral cabinet", 0.8f, Place.Wall, (TileBuildContext c) => OfficeAdditions.LateralCabinet(c, c.Chance(0.6f))),
				K("file boxes", 1f, Place.Either, (TileBuildContext c) => OfficeAdditions.FileBoxes(c), small: true),
				K("cardboard", 0.9f, Place.Either, (TileBuildContext c) => StoragePieces.CardboardStack(c, 2), small: true),
				K("water cooler", 0.4f, Place.Wall, (TileBuildContext c) => OfficePieces.WaterCooler(c)),
				K("trash can", 0.5f, Place.Wall, (TileBuildContext c) => OfficeMore.TrashCan(c)),
				K("crates", RoadSignHomeShare, Place.Either, (TileBuildContext c) => StoragePieces.WoodenCrates(c)),
				K("oil drums", CrtCandidateMax, Place.Either, (TileBuildContext c) => StoragePieces.OilDrums(c)),
				K("pallet", CrtCandidateMax, Place.Free, (TileBuildContext c) => StoragePieces.Pallet(c))
			},
			"vacated" => new List<Kind>
			{
				K("cardboard", 2f, Place.Either, (TileBuildContext c) => StoragePieces.CardboardStack(c, 3), small: true),
				K("file boxes", 1.2f, Place.Either, (TileBuildContext c) => OfficeAdditions.FileBoxes(c), small: true),
				K("stacked chairs", 0.9f, Place.Wall, (TileBuildContext c) => OfficeExtras.StackedChairs(c)),
				K("partition panel", 1f, Place.Wall, (TileBuildContext c) => OfficeUnfinishedPieces.PartitionPanel(c)),
				K("office chair", 0.7f, Place.Free, (TileBuildContext c) => OfficePieces.Chair(c)),
				K("desk", 0.5f, Place.Either, (TileBuildContext c) => OfficePieces.DeskUnit(c)),
				K("waiting chairs", 0.4f, Place.Wall, (TileBuildContext c) => OfficeAdditions.WaitingChairs(c)),
				K("paper litter", 0.8f, Place.Free, (TileBuildContext c) => OfficePieces.PaperLitter(c), small: true),
				K("wastebasket", 0.4f, Place.Wall, (TileBuildContext c) => OfficePieces.Wastebasket(c), small: true)
			},
			"storage" => new List<Kind>
			{
				K("shelving", 2.2f, Place.Wall, (TileBuildContext c) => StoragePieces.Shelving(c)),
				K("cardboard", 3f, Place.Either, (TileBuildContext c) => StoragePieces.CardboardStack(c, 3), small: true),
				K("crates", 2f, Place.Either, (TileBuildContext c) => StoragePieces.WoodenCrates(c)),
				K("oil drums", 1.4f, Place.Either, (TileBuildContext c) => StoragePieces.OilDrums(c)),
				K("pallet", 1f, Place.Free, (TileBuildContext c) => StoragePieces.Pallet(c))
			},
			"poolrooms" => new List<Kind>
			{
				K("plastic chair", 1.2f, Place.Either, (TileBuildContext c) => PoolroomsPieces.PlasticChair(c)),
				K("pool plant", 1f, Place.Wall, (TileBuildContext c) => PoolroomsPieces.Plant(c)),
				K("stool", 0.7f, Place.Either, (TileBuildContext c) => PoolroomsPieces.Stool(c)),
				K("drum", 0.6f, Place.Wall, (TileBuildContext c) => PoolroomsPieces.Drum(c)),
				K("wicker vase", 0.5f, Place.Wall, (TileBuildContext c) => PoolroomsPieces.WickerVase(c)),
				K("wood chair", 0.4f, Place.Either, (TileBuildContext c) => PoolroomsPieces.WoodChair(c))
			},
			"lounge" => new List<Kind>
			{
				K("couch", RoadSignL0Share, Place.Wall, (TileBuildContext c) => c.Biome.Id == "HOME" ? HomeSeating.Couch(c) : c.Biome.Id == "L0D" ? OldPieces.OldCouch(c) : LoungePieces.Couch(c)),
				K("armchair", 1.2f, Place.Either, (TileBuildContext c) => c.Biome.Id == "HOME" ? HomeSeating.Armchair(c) : LoungePieces.Armchair(c)),
				K("coffee table", 1.2f, Place.Free, (TileBuildContext c) => LoungePieces.CoffeeTable(c)),
				K("floor lamp", 0.8f, Place.Either, (TileBuildContext c) => LoungePieces.FloorLamp(c, false)),
				K("paper litter", 0.5f, Place.Free, (TileBuildContext c) => OfficePieces.PaperLitter(c), small: true)
			},
			"lab" => new List<Kind>
			{
				K("lab bench", 2f, Place.Either, (TileBuildContext c) => LabPieces.Bench(c)),
				K("lab stool", 1.2f, Place.Free, (TileBuildContext c) => LabPieces.Stool(c)),
				K("lab cabinet", 1.4f, Place.Wall, (TileBuildContext c) => LabPieces.Cabinet(c)),
				K("lab cart", 1f, Place.Either, (TileBuildContext c) => LabPieces.Cart(c)),
				K("cardboard", 0.5f, Place.Either, (TileBuildContext c) => StoragePieces.CardboardStack(c, 2), small: true)
			},
			"debris" => new List<Kind>
			{
				K("fallen chair", RoadSignL0Share, Place.Free, (TileBuildContext c) => DebrisPieces.FallenChair(c)),
				K("scattered boxes", RoadSignL0Share, Place.Free, (TileBuildContext c) => DebrisPieces.ScatteredBoxes(c), small: true),
				K("ceiling tiles", 1.2f, Place.Free, (TileBuildContext c) => DebrisPieces.CeilingTiles(c), small: true),
				K("lone chair", 1f, Place.FaceWall, (TileBuildContext c) => OfficePieces.Chair(c)),
				K("paper litter", 1f, Place.Free, (TileBuildContext c) => OfficePieces.PaperLitter(c), small: true)
			},
			"home" => new List<Kind>
			{
				K("couch", RoadSignL0Share, Place.Wall, (TileBuildContext c) => c.Biome.Id == "HOME" ? HomeSeating.Couch(c) : c.Biome.Id == "L0D" ? OldPieces.OldCouch(c) : LoungePieces.Couch(c)),
				K("armchair", 1f, Place.Either, (TileBuildContext c) => c.Biome.Id == "HOME" ? HomeSeating.Armchair(c) : LoungePieces.Armchair(c)),
				K("coffee table", 1f, Place.Free, (TileBuildContext c) => LoungePieces.CoffeeTable(c)),
				K("floor lamp", 0.7f, Place.Either, (TileBuildContext c) => LoungePieces.FloorLamp(c, false)),
				K("recliner", 0.6f, Place.Either, (TileBuildContext c) => HomeSeating.Recliner(c)),
				K("tv stand", RoadSignHomeShare, Place.Wall, (TileBuildContext c) => HomePieces.TvStand(c)),
				K("bookshelf", 1f, Place.Wall, (TileBuildContext c) => HomePieces.Bookshelf(c)),
				K("totes", 0.8f, Place.Wall, (TileBuildContext c) => HomePieces.Totes(c), small: true),
				K("cardboard", 0.5f, Place.Wall, (TileBuildContext c) => StoragePieces.CardboardStack(c, 2), small: true)
			},
			"kitchen" => new List<Kind>
			{
				K("kitchen counter", 2f, Place.Wall, (TileBuildContext c) => HomeExtras.KitchenCounter(c)),
				K("fridge", 1.2f, Place.Wall, (TileBuildContext c) => HomeExtras.Fridge(c)),
				K("dining set", 1.4f, Place.Free, (TileBuildContext c) => HomeExtras.DiningSet(c))
			},
			"bedroom" => new List<Kind>
			{
				K("bed", 2f, Place.Wall, (TileBuildContext c) => HomeExtras.VanillaBed(c)),
				K("dresser", 1.4f, Place.Wall, (TileBuildContext c) => HomeExtras.Dresser(c)),
				K("floor lamp", 0.6f, Place.Either, (TileBuildContext c) => LoungePieces.FloorLamp(c, false)),
				K("armchair", 0.5f, Place.Either, (TileBuildContext c) => c.Biome.Id == "HOME" ? HomeSeating.Armchair(c) : LoungePieces.Armchair(c)),
				K("totes", 0.6f, Place.Wall, (TileBuildContext c) => HomePieces.Totes(c), small: true)
			},
			"gym" => new List<Kind>
			{
				K("weight bench", RoadSignL0Share, Place.Free, (TileBuildContext c) => HomeExtras.WeightBench(c)),
				K("treadmill", 1.4f, Place.Wall, (TileBuildContext c) => HomeExtras.Treadmill(c)),
				K("totes", 0.5f, Place.Wall, (TileBuildContext c) => HomePieces.Totes(c), small: true)
			},
			"play" => new List<Kind>
			{
				K("toy chest", 1.4f, Place.Wall, (TileBuildContext c) => HomeExtras.ToyChest(c)),
				K("bookshelf", 0.8f, Place.Wall, (TileBuildContext c) => HomePieces.Bookshelf(c)),
				K("totes", 1f, Place.Wall, (TileBuildContext c) => HomePieces.Totes(c), small: true)
			},
			"workshop" => new List<Kind>
			{
				K("workbench", 2f, Place.Wall, (TileBuildContext c) => HomeExtras.Workbench(c)),
				K("shelving", 1.4f, Place.Wall, (TileBuildContext c) => StoragePieces.Shelving(c)),
				K("cardboard", 1f, Place.Either, (TileBuildContext c) => StoragePieces.CardboardStack(c, 2), small: true),
				K("totes", 0.8f, Place.Wall, (TileBuildContext c) => HomePieces.Totes(c), small: true)
			},
			"bath" => new List<Kind>
			{
				K("vanity", 2f, Place.Wall, (TileBuildContext c) => HomeExtras.Vanity(c)),
				K("toilet", 2f, Place.Wall, (TileBuildContext c) => HomeExtras.Toilet(c))
			},
			"pool" => new List<Kind>
			{
				K("lounger", 2f, Place.Either, (TileBuildContext c) => PoolPieces.Lounger(c)),
				Berthed(K("lifeguard chair", 0.5f, Place.Wall, (TileBuildContext c) => PoolPieces.LifeguardChair(c)), 2f),
				K("towel bench", 1f, Place.Wall, (TileBuildContext c) => PoolPieces.TowelBench(c)),
				K("palm", 0.8f, Place.Either, (TileBuildContext c) => PoolPieces.Palm(c)),
				K("stacked chairs", 0.5f, Place.Wall, (TileBuildContext c) => OfficeExtras.StackedChairs(c))
			},
			"wine" => new List<Kind>
			{
				K("wine rack", 3f, Place.Wall, (TileBuildContext c) => HomeExtras.WineRack(c)),
				K("crates", 1f, Place.Either, (TileBuildContext c) => StoragePieces.WoodenCrates(c))
			},
			"utility" => new List<Kind>
			{
				K("laundry", RoadSignL0Share, Place.Wall, (TileBuildContext c) => HomePieces.LaundryPair(c)),
				K("water heater", 1.2f, Place.Wall, (TileBuildContext c) => HomePieces.WaterHeater(c)),
				K("totes", RoadSignL0Share, Place.Wall, (TileBuildContext c) => HomePieces.Totes(c), small: true),
				K("shelving", 1.2f, Place.Wall, (TileBuildContext c) => StoragePieces.Shelving(c)),
				K("cardboard", 1f, Place.Either, (TileBuildContext c) => StoragePieces.CardboardStack(c, 2), small: true)
			},
			"blocks" => new List<Kind>
			{
				K("lone chair", 1.2f, Place.FaceWall, (TileBuildContext c) => OfficePieces.Chair(c)),
				K("l0 chair", 1f, Place.FaceWall, (TileBuildContext c) => Level0Pieces.Chair(c)),
				K("l0 couch red", 0.5f, Place.Wall, (TileBuildContext c) => Level0Pieces.Couch(c, true)),
				K("l0 couch green", 0.5f, Place.Wall, (TileBuildContext c) => Level0Pieces.Couch(c, false)),
				K("box", 1.2f, Place.Free, (TileBuildContext c) => StoragePieces.CardboardStack(c, 1), small: true),
				K("boxes", 0.8f, Place.Either, (TileBuildContext c) => StoragePieces.CardboardStack(c, 2), small: true)
			},
			_ => new List<Kind>()
		};
	}
}
