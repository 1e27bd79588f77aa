/*
 * Builds a random level out of the child maps. Layout sorts each map's worldspawn by its rngbucket
 * property: an empty bucket marks the single root, and any other name puts the room in a named
 * pool. TrySpawnConnectors then fills the root's connector nodes from those pools, forced
 * connectors first, and recurses into each room it places. After the navigation mesh is baked, the
 * rooms left unused in the pools are freed, the kept maps get Inherit process mode, and
 * ShufflingDone is emitted.
 */
using Godot;
using System.Collections.Generic;

namespace Roguethief;

public partial class WorldLayoutShuffler : NavigationRegion3D{
    [Signal]
    public delegate void ShufflingDoneEventHandler();

    public void Layout(){
		var rng = new RandomNumberGenerator();
		Worldspawn root = null;
		Godot.Collections.Array<Worldspawn> bag = new();
		Godot.Collections.Dictionary<string,Godot.Collections.Array<Worldspawn>> buckets = new();
		foreach (var map in GetChildren()){
			// With recursive and owned both false, only direct children whose names end in
			// "worldspawn" match.
			var spawn = map.FindChild("*worldspawn", false, false) as Worldspawn;
			if(spawn == null){
				GD.PrintErr("could not find worldspawn for godot map: ", map.Get("map_name"));
				continue;
			}
			if(spawn.Get("properties").AsGodotDictionary<string, string>().TryGetValue("rngbucket", out string bucket)){
				if(bucket == ""){
					// can't have two entities be the root
					if(root != null){
						GD.PrintErr("multiple roots build, removing: ", root.GetParent());
						// The earlier root's whole map is freed at once, so the last map with an
						// empty bucket becomes the root.
						bag.Remove(root);
						root.GetParent().Free();
					}
					root = spawn;
				}
                else
                {
                    if(!buckets.TryGetValue(bucket, out var arr)){
                        arr = new Godot.Collections.Array<Worldspawn>();
                        buckets.Add(bucket, arr);
                    }
					arr.Add(spawn);

                }
				// The bag keeps every sorted room, root included; pooled rooms leave it below only
				// if they were never placed.
				bag.Add(spawn);
			}
			else{
				GD.PrintErr("Map ", spawn.GetParent().Get("map_name"), " does not have an rngbucket so it will not be used");
				map.QueueFree();
			}
		}
		if(root == null){
			GD.PrintErr("no map has an empty rngbucket, so there is no root to lay out from");
		}
		else{
			TrySpawnConnectors(rng, root, buckets);
		}
		BakeNavigationMesh();

		// Placed rooms were taken out of their pools, so only unused rooms remain here to be
		// freed.
		foreach (var (_, arr) in buckets){
			foreach (var spawn in arr){
				bag.Remove(spawn);
				spawn.GetParent().Free();
			}
		}

		foreach(var spawn in bag){
			spawn.GetParent().ProcessMode = ProcessModeEnum.Inherit;
		}
		EmitSignal(SignalName.ShufflingDone);
    }

	static private void TrySpawnConnectors(
		RandomNumberGenerator rng, Worldspawn root,
		Godot.Collections.Dictionary<string,Godot.Collections.Array<Worldspawn>> buckets
	){
		// Without max_connectors, this room places nothing and frees none of its replacers.
		if(root.properties.TryGetValue("max_connectors", out var max_connectors_a)){
			var max_connectors = max_connectors_a.AsInt32();
			var origins = root.GetParent().FindChildren("*RoomConnector", "", false, false);
			// Every connector starts out unplaced, forced ones included; an origin leaves this
			// list only when a room is snapped onto it.
			var unplaced = origins.Duplicate();
			Godot.Collections.Array<ConnectingRoomOrigin> forced = new();

			foreach(ConnectingRoomOrigin origin in origins){
				if(origin.properties.TryGetValue("forced_connector", out var connector) && connector.AsString() == "true"){
					forced.Add(origin);
				}
			}

			// make sure to not double select from both forced and origins
			var amount_of_forced = forced.Count;
			foreach(var origin in forced){
				origins.Remove(origin);
			}


			for(int i = 0; i < max_connectors; i++){
				if(origins.Count == 0 && forced.Count == 0){
					GD.PrintErr("Ran out of RoomConnectors in ", root);
					break;
				}

				// Masking the sign bit keeps the roll non-negative, so the modulo gives a valid
				// index; e.g. 0xFFFFFFFF becomes 2147483647, and % 3 gives 1.
				var roll = (int)(rng.Randi() & int.MaxValue);
				ConnectingRoomOrigin o;
				// Forced connectors are used up before any ordinary one is drawn, and each pick is
				// removed so no connector is chosen twice.
				if(forced.Count > 0){
					var selection = roll % forced.Count;
					o = forced[selection];
					forced.RemoveAt(selection);
				}
				else{
					var selection = roll % origins.Count;
					o = (ConnectingRoomOrigin)origins[selection];
					origins.RemoveAt(selection);
				}
				// A connector without a bucket still uses up one of max_connectors and stays
				// unplaced.
				if(o.properties.TryGetValue("spawn_from_rngbucket", out var bucket_name)){
					if(buckets.TryGetValue(bucket_name.AsString(), out var spawns)){
						if(spawns.Count > 0){
							bool spawned = false;
							while(!spawned){
								var selection = (int)(rng.Randi() & int.MaxValue) % spawns.Count;
								var spawn = spawns[selection];
								// The chosen room leaves the shared pool before recursing, so no
								// room is placed twice anywhere in the tree.
								spawns.RemoveAt(selection);
								spawn.GetParent<Node3D>().GlobalTransform = o.GlobalTransform;

								TrySpawnConnectors(rng, spawn, buckets);
								spawned = true;
								unplaced.Remove(o);
							}
							if(!spawned){
								GD.PrintErr("could not fit any room from bucket ", bucket_name);
							}
						}
						else{
							GD.PrintErr("no rooms left in bucket ", bucket_name);
						}
					}
					else{
						GD.PrintErr("no rooms for bucket ", bucket_name, ", typo?");
					}
				}
				else{
					GD.PrintErr("origin ", o, " does not have spawn_from_rngbucket set");
				}
			}
			// The loop only stops early when both lists are empty, so forced leftovers mean
			// max_connectors was below the forced count; e.g. 3 forced with max 2 leaves one.
			if(forced.Count > 0){
				GD.PrintErr($"did not spawn a room at all the required origins ({amount_of_forced} needed), max_connectors ({max_connectors}) is too low");
			}

			// Only a replacer whose target matches the targetname of a connector that got no room
			// survives; each such connector keeps only its first match.
			var replacers = root.GetParent().FindChildren("*RoomConnectorReplacer", "", false, false);
			var used_replacers = new Godot.Collections.Array<Node>();
			foreach(var origin in unplaced){
				if(((ConnectingRoomOrigin)origin)
					.properties.TryGetValue("targetname", out var targetname)){
					var targetname_s = targetname.AsString();
					foreach(var replacer in replacers){
						if(replacer.Get("properties").AsGodotDictionary().TryGetValue("target", out var target)
						   && target.AsString() == targetname_s){
							used_replacers.Add(replacer);
							break;
						}
					}
				}
			}
			// remove the unused replacers
			foreach(var replacer in replacers){
				if(!used_replacers.Contains(replacer)){
					replacer.Free();
				}
			}
		}
	}
}
