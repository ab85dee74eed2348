/*
 * Builds a procedural quayside gym: pier, railings and hall shell, a skinned shower figure read
 * from an embedded binary resource, and an espresso cup whose break sound and visibility follow
 * times held by the plugin. Construction goes through Group, Part and Box, so pieces are parented
 * under hall or under a passed-in transform, and BuildHall must create hall before any Part or
 * Rail call. Each frame, the player's level and perk reshape and animate the figure, with a
 * two-bone solve for each arm. The same per-frame work shows, hides or re-seats the cup based on
 * coffee occupancy. Stations are placed by zone and bay, and camera points come from
 * sphere-casting candidate offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GameNetcodeStuff;

namespace CompanyGym
{
	internal sealed partial class GymWorld : IDisposable
	{
		/// <summary>
		/// Bones of the shower figure in resource order; a bone's parent index always points to an
		/// earlier entry, and the animation reads entries 1, 3, 7 and 13 plus the shoulder, elbow
		/// and wrist indices.
		/// </summary>
		Transform[] washRig;
		/// <summary>
		/// Eye position in the figure's unscaled local space, read after the bones; its x is
		/// mirrored to place both eyes.
		/// </summary>
		Vector3 eyeCentre;
		SkinnedMeshRenderer bathSkin;
		Transform cupTray;
		AudioSource cupBreak;
		AudioClip cupBreakClip;
		/// <summary>
		/// Timestamp of the last cup break already handled, so each break plays at most once; zero
		/// or less means none has been heard.
		/// </summary>
		double heardBreak;
		Texture2D posterAtlas;
		Material posterPaper;
		Transform hall;
		Material shell, concrete, porcelain;
		Transform tapLever, basinStream, streamGlint;
		AudioSource tapSound;
		AudioClip washClip;
		Transform fridgeDoor;
		TMP_Text trackScreen, trackNumber, volumeScreen;
		Transform trackMarker;
		Material maple, enamel, leaf, amber;
		const float MirrorWidth = 3.24f, MirrorHeight = 2.53f;
		Camera mirrorCamera;
		RenderTexture reflection;
		Transform glass;
		Renderer mirrorBody, mirrorArms;
		bool wasBodyEnabled;
		ShadowCastingMode oldShadows;
		int oldBodyLayer;
		float nextReflection;
		GameObject coveredContainer;
		BoxCollider originalBarrier;
		Transform desk, clerk, clerkHead;
		Quaternion clerkHeadRest;
		bool visitorNear;
		Transform reportView;
		TMP_Text terminalTitle, reportScope, reportEmpty;
		Transform reportTiles, emptyView, slideFill;
		TMP_Text tabLabel;
		int period, person;
		ReportPage reportPage;
		Material displayInk;
		Texture2D displayPalette;
		Transform spray, bather;
		/// <summary>
		/// TrayHeight is the height at which the figure's lowest vertex rests after scaling.
		/// </summary>
		const float TrayHeight = .076f, ShowerHeadHeight = 3.23f;
		PlayerControllerB bathingPlayer;
		Texture2D mosaic;
		InteractTrigger statsButton;
		Transform statsIdle, statsDetails;
		TMP_Text statsSummary, statsBonuses, statsMachines, statsHealth, statsTripsLeft;
		Transform healthFill, rankFill;
		float nextStatsRead;
		AudioSource toiletSound, flushSound;
		double playedFlush;
		readonly GymPlugin plugin;
		internal readonly GameObject Root;
		readonly Material steel, rubber, yellow, dark, red, chrome;
		Transform rowCable;
		TMP_Text treadmillSteps;
		GameObject strideScreen;
		internal readonly GymMusic Music;
		/// <summary>
		/// Target height of the shower figure; BuildBather scales the loaded mesh so its bounds are
		/// exactly this tall.
		/// </summary>
		internal const float CrewStandingHeight = 2.56f;
		const float HallHalfWidth = 12.75f;
		internal const float Width = 28.5f;
		internal const float Depth = 17f;
		internal const float DefaultYaw = 90f;

		/// <summary>
		/// C# evaluates arguments left to right, so the three floats are read as x, y, z in stream
		/// order.
		/// </summary>
		static Vector3 ReadPoint(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

		void BuildBather(Transform shower, bool female = false)
		{
			// Bones are placed while this group still has unit scale, so the bind poses below are
			// taken in unscaled space; the final scale is applied only at the end.
			bather = Group(shower, "Bather", Vector3.zero);
			Material skin = Mat(new Color(.58f, .375f, .27f), 0f, .16f), hair = Mat(new Color(.065f, .045f, .035f), 0f, .1f);
			Material mosaicMaterial = Mat(Color.white, 0f, .1f);
			mosaic = new Texture2D(32, 32, TextureFormat.RGB24, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
			// The fixed seed makes the 32x32 mosaic identical on every run and on every client.
			var random = new System.Random(317);
			for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
					mosaic.SetPixel(x, y, Color.Lerp(new Color(.43f, .3f, .25f), new Color(.83f, .63f, .49f), (float)random.NextDouble()));
			// Passing true as the second argument makes the texture non-readable after upload, so
			// no further SetPixel calls can follow.
			mosaic.Apply(false, true);
			mosaicMaterial.SetTexture("_BaseColorMap", mosaic);
			using (var stream = typeof(GymWorld).Assembly.GetManifestResourceStream(female ? "CompanyGym.BatherFemale" : "CompanyGym.Bather")) using (var reader = new BinaryReader(stream))
			{
				// The resource layout is: bone count, then for each bone a length-prefixed ASCII
				// name, a signed parent index and a position, then the eye point, vertices and
				// three index lists.
				washRig = new Transform[reader.ReadInt32()];
				var bindings = new Matrix4x4[washRig.Length];
				for (int i = 0; i < washRig.Length; i++)
				{
					string boneName = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
					int boneParent = reader.ReadSByte();
					Vector3 bonePoint = ReadPoint(reader);
					// A negative parent attaches the bone to the figure root; otherwise the parent
					// must already exist, which is why parents precede children.
					Transform bone = washRig[i] = Group(boneParent < 0 ? bather : washRig[boneParent], boneName, Vector3.zero);
					bone.position = bather.TransformPoint(bonePoint);
					// The bind pose maps figure space into the bone's space at rest, so a bone
					// that has not moved leaves its vertices in place.
					bindings[i] = bone.worldToLocalMatrix * bather.localToWorldMatrix;
				}
				eyeCentre = ReadPoint(reader);
				int vertexCount = reader.ReadInt32();
				var vertices = new Vector3[vertexCount];
				var uvs = new Vector2[vertexCount];
				var weights = new BoneWeight[vertexCount];
				for (int i = 0; i < vertexCount; i++)
				{
					vertices[i] = ReadPoint(reader);
					uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
					int b0 = reader.ReadByte(), b1 = reader.ReadByte(), b2 = reader.ReadByte(), b3 = reader.ReadByte();
					// Weights are stored as integers and divided by their sum; for example 30000,
					// 10000, 0 and 0 become .75, .25, 0 and 0.
					float w0 = reader.ReadUInt16(), w1 = reader.ReadUInt16(), w2 = reader.ReadUInt16(), w3 = reader.ReadUInt16();
					float sum = w0 + w1 + w2 + w3;
					weights[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3, weight0 = w0 / sum, weight1 = w1 / sum, weight2 = w2 / sum, weight3 = w3 / sum };
				}
				// The three submeshes match the material order set below: skin, mosaic, then hair.
				Mesh mesh = new Mesh { name = "Crew bathing skin", vertices = vertices, uv = uvs, bindposes = bindings, boneWeights = weights, subMeshCount = 3 };
				temporaryMeshes.Add(mesh);
				for (int part = 0; part < 3; part++)
				{
					var indices = new int[reader.ReadInt32()];
					// Indices are stored as 16-bit values, so each part addresses at most 65536
					// vertices.
					for (int i = 0; i < indices.Length; i++) indices[i] = reader.ReadUInt16();
					mesh.SetTriangles(indices, part, false);
				}
				mesh.RecalculateNormals(); mesh.RecalculateBounds();
				bathSkin = bather.gameObject.AddComponent<SkinnedMeshRenderer>();
				bathSkin.sharedMaterials = new[] { skin, mosaicMaterial, hair };
				bathSkin.bones = washRig; bathSkin.rootBone = washRig[0]; bathSkin.sharedMesh = mesh; bathSkin.updateWhenOffscreen = true;
				// Fixed local bounds, together with updateWhenOffscreen, stop the raised arms from
				// being culled when the posed mesh leaves the bind-pose bounds.
				bathSkin.localBounds = new Bounds(Vector3.up * .96f, new Vector3(1.8f, 2.25f, 1.5f));
			}
			// Only the default figure gets the cylindrical cover; the female variant relies on its
			// own mosaic submesh.
			if (!female) ModestyCover(mosaicMaterial);
			ShowerMosaic.Attach(bather, washRig[0], washRig[1]);
			Material eyeWhite = Mat(new Color(.72f, .68f, .57f), 0f, .32f);
			for (int side = -1; side <= 1; side += 2)
			{
				Vector3 eyePosition = eyeCentre; eyePosition.x *= side;
				// The eye is converted from figure space into bone 3's space, so the eyes follow
				// that bone's sway.
				Vector3 localEye = washRig[3].InverseTransformPoint(bather.TransformPoint(eyePosition));
				Primitive(washRig[3], "Eye", PrimitiveType.Sphere, localEye, new Vector3(.031f, .03f, .031f), eyeWhite, false);
				Primitive(washRig[3], "Iris", PrimitiveType.Sphere, localEye + Vector3.forward * .014f, new Vector3(.014f, .014f, .004f), hair, false);
			}
			Bounds sculptureBounds = bathSkin.sharedMesh.bounds;
			// For example, a mesh 1.8 tall gives a scale of 2.56 / 1.8 ≈ 1.42, and with min.y = 0
			// the figure sits at y = .076.
			float scale = CrewStandingHeight / sculptureBounds.size.y;
			bather.localScale = Vector3.one * scale;
			bather.localPosition = Vector3.up * (TrayHeight - sculptureBounds.min.y * scale);
		}

		void ModestyCover(Material cover)
		{
			// Five rings from bottom to top, each with its own half-width and half-depth, form a
			// slightly bulging band.
			float[] heights = { .731f, .75f, .87f, 1.005f, 1.045f };
			float[] halfWidths = { .224f, .243f, .25f, .216f, .2f };
			float[] halfDepths = { .135f, .165f, .17f, .155f, .139f };
			const int segments = 32;
			// Each ring has segments + 1 vertices because the seam is duplicated for UVs; the two
			// extra vertices are the top and bottom cap centres, for 167 vertices in total.
			int rings = heights.Length, ringVertexCount = rings * (segments + 1);
			Vector3[] vertices = new Vector3[ringVertexCount + 2];
			Vector2[] uvs = new Vector2[vertices.Length];
			List<int> triangles = new List<int>();
			for (int r = 0; r < rings; r++) for (int s = 0; s <= segments; s++)
			{
				float angle = Mathf.PI * 2 * s / segments, cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
				int index = r * (segments + 1) + s;
				// Raising |cos| and |sin| to the power .7 pushes the circle toward a rounded
				// rectangle, and the .021 shifts the band forward.
				vertices[index] = new Vector3(Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), .7f) * halfWidths[r], heights[r], .021f + Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), .7f) * halfDepths[r]);
				uvs[index] = new Vector2((float)s / segments, (heights[r] - .73f) * .73f);
				// The duplicated seam vertex only closes the last quad and starts no triangles
				// itself.
				if (s == segments) continue;
				// The bottom ring fans to the bottom centre vertex (ringVertexCount + 1); it still
				// falls through to the else branch and builds quads to the ring above.
				if (r == 0) triangles.AddRange(new[] { ringVertexCount + 1, index, index + 1 });
				// The top ring fans to the top centre with reversed winding so that cap faces
				// upward.
				if (r == rings - 1) triangles.AddRange(new[] { ringVertexCount, index + 1, index });
				else { int above = index + segments + 1; triangles.AddRange(new[] { index, above, index + 1, index + 1, above, above + 1 }); }
			}
			vertices[ringVertexCount] = new Vector3(0, heights[rings - 1], .02f);
			vertices[ringVertexCount + 1] = new Vector3(0, heights[0], .02f);
			Mesh mesh = new Mesh { name = "Opaque pixel cover", vertices = vertices, uv = uvs, triangles = triangles.ToArray() };
			mesh.RecalculateNormals(); mesh.RecalculateBounds(); temporaryMeshes.Add(mesh);
			GameObject cylinder = Group(bather, "Privacy mosaic", Vector3.zero).gameObject;
			cylinder.AddComponent<MeshFilter>().sharedMesh = mesh;
			cylinder.AddComponent<MeshRenderer>().sharedMaterial = cover;
		}

		void AnimateBather(float time, PlayerControllerB player)
		{
			// Level scales the perk's effect; for example Strongman at level 4 gives torso .208
			// and limbs .1, so bone 1 becomes (1.208, 1, 1.146) and bones 7 and 13 become 1.1
			// wide.
			int level = plugin.LevelOf(player.actualClientId);
			GymPerk perk = plugin.PerkOf(player.actualClientId);
			float torso = perk == GymPerk.Agile ? -.025f * level : perk == GymPerk.Distance ? .03f * level : perk == GymPerk.Strongman ? .052f * level : 0f;
			float limbs = perk == GymPerk.Runner ? .052f * level : perk == GymPerk.Strongman ? .025f * level : 0f;
			washRig[1].localScale = new Vector3(1 + torso, 1, 1 + torso * .7f);
			Transform upperBack = washRig[7], chest = washRig[13];
			chest.localScale = upperBack.localScale = new Vector3(1 + limbs, 1, 1 + limbs);
			washRig[1].localRotation = Quaternion.Euler(3 + 2 * Mathf.Sin(time * 1.6f), 4 * Mathf.Sin(time * 1.3f), 0);
			washRig[3].localRotation = Quaternion.Euler(10 + 5 * Mathf.Sin(time * 1.7f), 7 * Mathf.Sin(time * 1.2f), 0);
			for (int side = 0; side < 2; side++)
			{
				float direction = side == 0 ? 1 : -1;
				Transform shoulder = washRig[shoulders[side]], elbow = washRig[elbows[side]], wrist = washRig[wrists[side]];
				// Rotations are reset to rest each frame because the FromToRotation steps below
				// are relative to the current pose and would otherwise accumulate.
				elbow.localRotation = wrist.localRotation = shoulder.localRotation = Quaternion.identity;
				// Reach swings between 0 and 1; the 2.87 radian offset keeps the two arms out of
				// step.
				float reach = .5f + .5f * Mathf.Sin(time * 1.45f + side * 2.87f);
				Vector3 hand = bather.TransformPoint(new Vector3(direction * Mathf.Lerp(.01f, .123f, reach),
					Mathf.Lerp(1.4f, 1.805f, reach) + .017f * Mathf.Sin(time * 6f + side), Mathf.Lerp(.199f, .155f, reach)));
				Vector3 away = (hand - shoulder.position).normalized;
				float upper = (elbow.position - shoulder.position).magnitude, lower = (wrist.position - elbow.position).magnitude;
				// Clamping keeps the target reachable, just short of full extension, so the square
				// root below stays real; the lower bound avoids dividing by zero.
				float distance = Mathf.Clamp((hand - shoulder.position).magnitude, .05f, upper + lower - .002f);
				// Law of cosines: distance from the shoulder, along the line to the hand, to the
				// foot of the elbow; for upper .3, lower .25 and distance .4 this gives .234, with
				// the elbow offset sqrt(.09 − .055) ≈ .187 outward.
				float along = (upper * upper - lower * lower + distance * distance) / (2 * distance);
				// The bend direction is taken perpendicular to the shoulder-to-hand line, so
				// elbows point out, down and slightly forward.
				Vector3 outward = Vector3.ProjectOnPlane(bather.TransformDirection(new Vector3(direction * .85f, -.7f, .3f)), away).normalized;
				Vector3 bent = shoulder.position + away * along + outward * Mathf.Sqrt(Mathf.Max(0, upper * upper - along * along));
				// The shoulder turns first so the elbow reaches the solved point, and only then
				// does the elbow turn the wrist onto the hand target; reversing the order would
				// use stale positions.
				shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulder.position, bent - shoulder.position) * shoulder.rotation;
				elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position, hand - elbow.position) * elbow.rotation;
				Vector3 fromFinger = bather.TransformDirection(new Vector3(direction * .36f, -.46f, .81f));
				Vector3 toFinger = bather.TransformDirection(new Vector3(-direction * .84f, Mathf.Lerp(.55f, .32f, reach), -.38f));
				// Wrist rotation is set absolutely from the figure's rotation, not from the
				// forearm.
				wrist.rotation = Quaternion.FromToRotation(fromFinger, toFinger) * bather.rotation;
			}
		}

		internal Transform Cup { get; private set; }
		internal Vector3 CupOnTray => cupTray.position;

		void BuildCoffeeCup(Transform machine, Transform counter)
		{
			Transform spot = Group(counter, "Espresso standing mark", new Vector3(1.09f, .025f, -.78f));
			anchors[(int)Facility.Coffee] = spot;
			cupTray = Group(machine, "Cup on tray", new Vector3(0f, .09f, -.235f));
			// The cup shares the tray's parent and local position, so it starts exactly on the
			// tray.
			Cup = Group(machine, "Espresso cup", cupTray.localPosition);
			Material porcelain = Mat(new Color(.95f, .86f, .66f), .03f, .72f);
			Primitive(Cup, "Ceramic", PrimitiveType.Cylinder, new Vector3(0, .074f, 0), new Vector3(.17f, .073f, .17f), porcelain, false);
			Primitive(Cup, "Glazed stripe", PrimitiveType.Cylinder, new Vector3(0, .105f, 0), new Vector3(.172f, .009f, .172f), red, false);
			Primitive(Cup, "Espresso", PrimitiveType.Cylinder, new Vector3(0, .148f, 0), new Vector3(.146f, .0012f, .146f), dark, false);
			Vector3 topAttach = new Vector3(-.067f, .119f, 0), upperBend = new Vector3(-.123f, .112f, 0), lowerBend = new Vector3(-.115f, .046f, 0), bottomAttach = new Vector3(-.068f, .041f, 0);
			Pipe(Cup, topAttach, upperBend, .013f, enamel, false);
			Pipe(Cup, upperBend, lowerBend, .013f, enamel, false);
			Pipe(Cup, lowerBend, bottomAttach, .013f, enamel, false);
			cupBreak = BathroomSource(spot, "Ceramic impact", .73f);
			cupBreak.transform.localPosition = new Vector3(.21f, .085f, .25f);
			cupBreakClip = GymAudio.Load("Ceramic", "Ceramic cup shatter");
			cupBreak.clip = cupBreakClip;
		}

		void UpdateCup(double now)
		{
			// A break is handled once it is newer than the last one heard and its time has
			// arrived; a break stamped in the future waits.
			if (plugin.LastCupBreak > heardBreak && now >= plugin.LastCupBreak)
			{
				heardBreak = plugin.LastCupBreak;
				double heardTime = now - heardBreak;
				if (heardTime < cupBreakClip.length)
				{
					cupBreak.outputAudioMixerGroup = Music.Source.outputAudioMixerGroup;
					// Playback starts partway in by the time already elapsed, so a late frame or
					// late arrival still hears the sound in sync; once the clip would have ended,
					// nothing plays.
					cupBreak.time = Mathf.Max(0f, (float)heardTime);
					cupBreak.Play();
				}
			}
			bool busy = plugin.Occupant(Facility.Coffee) != ulong.MaxValue;
			// Occupant returns ulong.MaxValue when nobody is using the machine; while it is in use
			// the cup shows only for the first 1.64 seconds, and when idle it stays hidden for .85
			// seconds after a heard break.
			bool visible = busy ? now - plugin.CoffeeStarted < 1.64 : heardBreak <= 0 || now - heardBreak > .85;
			Cup.gameObject.SetActive(visible);
			// The cup is only re-seated on the tray when idle, so this method never moves it while
			// the machine is occupied.
			if (!busy) Cup.SetPositionAndRotation(cupTray.position, cupTray.rotation);
		}

		/// <summary>
		/// Zones are perk types counted from Strongman, so zone types must follow Strongman in
		/// order.
		/// </summary>
		static int ZoneOf(int station) => (int)GymRules.Types[station] - (int)GymPerk.Strongman;

		void PlaceStation(int station)
		{
			int zone = ZoneOf(station);
			// Linear search of the zone's bay row for this station.
			int bay = 0;
			while (GymRules.Bays[zone, bay] != station) bay++;
			// Even zones sit left of centre and odd zones right, with bay 1 in the middle of each
			// group; for example zone 1, bay 2 gives 6 + 3.2 = 9.2.
			float slot = (zone % 2 == 0 ? -6f : 6f) + (bay - 1) * 3.2f;
			Transform equipment = Stations[station];
			// Zones 0 and 1 line the south side and zones 2 and 3 the north side, turned 180
			// degrees so all equipment faces the centre aisle.
			equipment.localPosition = new Vector3(slot, .005f, zone < 2 ? -3.95f : 3.95f);
			equipment.localRotation = Quaternion.Euler(0f, zone < 2 ? 0f : 180f, 0f);
		}

		internal Vector3 CameraPoint(int station, float height)
		{
			Transform equipment = Stations[station];
			// Side is +1 when the gym root lies along the equipment's right axis, mirroring the
			// candidate offsets toward the hall's middle.
			float side = Vector3.Dot(Root.transform.position - equipment.position, equipment.right) > 0f ? 1f : -1f;
			Vector3 origin = equipment.position + Vector3.up * height, best = origin;
			float bestDistance = 0f;
			for (int i = 0; i < CameraAngles.Length; i++)
			{
				// Stations 10 and 8 replace their first candidate angle; station 7 uses a higher
				// offset with its depth scaled by −.72.
				Vector2 angle = station == 10 && i == 0 ? new Vector2(1.98f, 2.3f) :
					station == 8 && i == 0 ? new Vector2(-.85f, 3.45f) : CameraAngles[i];
				Vector3 offset = station == 7 ? new Vector3(angle.x * side, 2.2f, -angle.y * .72f) : new Vector3(angle.x * side, .95f, angle.y);
				Vector3 direction = equipment.TransformDirection(offset);
				float length = direction.magnitude;
				// The first candidate whose sphere cast is unobstructed is returned at full
				// length.
				if (!Physics.SphereCast(origin, .1f, direction / length, out RaycastHit hit, length, cameraLayers, QueryTriggerInteraction.Ignore))
					return origin + direction;
				// Otherwise the point stops .14 short of the hit, but no closer than .04; for
				// example a hit at .5 gives .36, and the farthest such point among all candidates
				// is kept.
				float clear = Mathf.Max(.04f, hit.distance - .14f);
				if (clear > bestDistance) { bestDistance = clear; best = origin + direction.normalized * clear; }
			}
			// Returns the bare origin only when there are no candidate angles.
			return best;
		}

		Transform Group(Transform parent, string name, Vector3 position)
		{
			GameObject child = new GameObject(name);
			Transform transform = child.transform;
			// Passing false keeps the new child's local transform unchanged, so the position set
			// next is relative to the parent.
			transform.SetParent(parent, false);
			transform.localPosition = position;
			return transform;
		}

		Transform Part(string name, float x, float y, float z, float w, float h, float d, Material material, bool collider = true)
		{
			// Coordinates are local to hall, so this may only be called after BuildHall creates
			// it.
			return Box(hall, name, new Vector3(x, y, z), new Vector3(w, h, d), material, collider);
		}

		Material Luminous(Color color, float glow)
		{
			Material material = Mat(color, 0f, .25f);
			// Emission is set only on shaders that expose _EmissiveColor; glow multiplies the
			// colour, so 4 turns (.99, .87, .62) into (3.96, 3.48, 2.48).
			if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", color * glow);
			return material;
		}

		void BuildHall(Scene scene)
		{
			// hall must exist before the materials and Part calls below.
			hall = Group(Root.transform, "Quayside training hall", Vector3.zero);
			shell = Mat(new Color(.32f, .35f, .34f), .18f, .24f);
			shell.SetColor("_EmissiveColor", new Color(.058f, .068f, .065f));
			concrete = Mat(new Color(.33f, .36f, .34f), .04f, .22f);
			porcelain = Luminous(new Color(.99f, .87f, .62f), 4f);
			for (int i = 0; i < 4; i++) zonePaint[i] = Mat(Ink[i], .12f, .3f);
			BuildPier();
			// Seven floor joints at x = −12, −8 … 12.
			for (float x = -12; x <= 12; x += 4) Part("Concrete joint", x, .002f, 0, .013f, .002f, 13.88f, steel, false);
			BuildShell();
			LoadPosters();
			for (int z = 0; z < 4; z++) BuildBay(z);
			AdaptQuay(scene);
		}

		void BuildPier()
		{
			Part("Pier slab", 0, -.26f, -.75f, Width, .52f, 15.5f, concrete);
			foreach (float pierEnd in new[] { -1f, 1f })
			{
				Part("Dock shoulder", pierEnd * 10.05f, -.26f, 7.75f, 8.4f, .52f, 1.5f, concrete);
				Part("Annex side walk", pierEnd * 6.675f, -.26f, 11.31f, 1.65f, .52f, 5.62f, concrete);
				Part("Walkway edge beam", pierEnd * 7.3f, -.73f, 12.16f, .32f, .46f, 7.41f, steel, false);
				// Piles are 93 tall and centred at −47, so they run from −93.5 up to −.5, just
				// under the slab.
				Part("Outer marine pile", pierEnd * 7.18f, -47f, 15.42f, .56f, 93f, .56f, steel, false);
			}
			Part("Rear walk", 0, -.26f, 14.995f, 15f, .52f, 1.75f, concrete);
			foreach (float x in new[] { -13.4f, 0f, 13.4f })
			{
				Part("Pier cap beam", x, -.74f, 0, .55f, .52f, 16.6f, steel, false);
				foreach (float pileZ in new[] { .95f, 7.65f }) Part("Marine pile", x, -47f, pileZ, .68f, 93f, .68f, steel, false);
			}
			foreach (float girderZ in new[] { .95f, 7.65f }) Part("Edge girder", 0, -1.05f, girderZ, Width - .6f, .65f, .34f, dark, false);
			Vector3 northWest = new Vector3(-14.07f, 0f, 8.31f), northEast = new Vector3(14.07f, 0f, 8.31f);
			Vector3 southWest = new Vector3(-14.07f, 0f, -8.31f), southEast = new Vector3(14.07f, 0f, -8.31f);
			Vector3 annexCorner = new Vector3(7.33f, 0f, 8.31f), railEnd = new Vector3(7.33f, 0f, 15.7f), flipX = new Vector3(-1f, 1f, 1f);
			Vector3 mirroredCorner = Vector3.Scale(annexCorner, flipX), mirroredEnd = Vector3.Scale(railEnd, flipX);
			// The north edge follows the annex notch: from the west corner in to the mirrored
			// annex corner, back to the rear walk, across it, and out again to the east corner.
			EdgeRail(northWest, mirroredCorner); EdgeRail(mirroredCorner, mirroredEnd); EdgeRail(mirroredEnd, railEnd); EdgeRail(railEnd, annexCorner); EdgeRail(annexCorner, northEast);
			// The south edge is railed only on the harbour site.
			EdgeRail(southWest, northWest); EdgeRail(southEast, northEast); if (IsHarbourSite()) EdgeRail(southWest, southEast);
		}

		void EdgeRail(Vector3 from, Vector3 to)
		{
			if (IsHarbourSite())
			{
				// On the harbour site, only rail lying at world x of 16.17 or more is kept; a
				// segment entirely below that is dropped.
				float fromX = hall.TransformPoint(from).x - 16.17f, toX = hall.TransformPoint(to).x - 16.17f;
				if (fromX <= 0 && toX <= 0) return;
				if (fromX < 0 || toX < 0)
				{
					// Interpolates to where world x equals 16.17; for example fromX = −2 and toX =
					// 6 give t = .25, and the negative end is moved there.
					Vector3 wall = Vector3.Lerp(from, to, fromX / (fromX - toX));
					if (fromX < 0) from = wall; else to = wall;
				}
			}
			Rail(from, to);
		}

		void Rail(Vector3 from, Vector3 to)
		{
			float length = (to - from).magnitude;
			if (length < .08f) return;
			const float maximumPostGap = 2.45f;
			// Posts are spread evenly with no gap over 2.45; a 5-long rail gives 3 segments and 4
			// posts about 1.67 apart.
			int segments = Mathf.CeilToInt(length / maximumPostGap);
			for (int i = 0; i <= segments; i++)
			{
				Vector3 post = Vector3.Lerp(from, to, (float)i / segments);
				// Positions rounded to millimetres are de-duplicated, so rails meeting at a corner
				// share one upright.
				if (!railPosts.Add(Vector3Int.RoundToInt(post * 1000f))) continue;
				Box(hall, "Quay railing upright", post + Vector3.up * .61f, new Vector3(.07f, 1.22f, .07f), steel, false);
			}
			foreach (float height in new[] { .53f, 1.2f })
			{
				// The extra .06 length makes bars overlap at corners; only the upper bar is
				// yellow.
				Transform bar = Box(hall, "Quay railing", (from + to) * .5f + Vector3.up * height, new Vector3(.075f, .07f, length + .06f), height > 1f ? yellow : steel, false);
				bar.localRotation = Quaternion.LookRotation(to - from);
			}
			Transform guard = Group(hall, "Quay edge guard", (from + to) * .5f + Vector3.up * .61f);
			guard.localRotation = Quaternion.LookRotation(to - from);
			guard.gameObject.layer = LayerMask.NameToLayer("Room");
			// An invisible collider on the Room layer spans the full rail length and height, since
			// the visual parts have no colliders.
			guard.gameObject.AddComponent<BoxCollider>().size = new Vector3(.09f, 1.22f, length);
		}
	}
}
