/*
 * Builds the gym's station area inside a scene and animates it every frame. The constructor
 * creates the materials and the hall, then gives each station its safety mat, stripes, machine,
 * instruction plate, hidden lamp and screen, and an interaction trigger. If any step throws, it
 * disposes what was built and rethrows. Render reads the local player's progress and rewrites
 * lights, screens, status text and hover tips only when that progress changes. It also poses every
 * moving part, every frame, from the station's session through Repetition, Grip and the GymMotion
 * helpers. UpdateAudio ticks the lounge, the music and the effort sounds.
 */
#pragma warning disable CA1416
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
#nullable disable
namespace CompanyGym;

sealed internal partial class GymWorld : System.IDisposable
{
	readonly int[] shoulders = new[] { 4, 10 }, elbows = new[] { 5, 11 }, wrists = new[] { 6, 12 };
	readonly Material[] zonePaint = new Material[4];
	readonly int cameraLayers = LayerMask.GetMask("Room", "Default", "Colliders", "Terrain", "MiscLevelGeometry");
	readonly HashSet<Vector3Int> railPosts = new();
	double soundedWash = -1;
	readonly Transform[] anchors = new Transform[12];
	readonly InteractTrigger[] amenities = new InteractTrigger[12];
	int displayedVolume = -1, displayedTrack = -1;
	int reflectionLayer = -1;
	readonly int mirrorHiddenLayers = LayerMask.GetMask("UI", "HUD", "Visor", "HelmetVisor", "MapRadar");
	int reflectionFrame = -1;
	readonly Dictionary<MeshFilter, Mesh> originalMeshes = new();
	readonly List<Mesh> temporaryMeshes = new();
	readonly InteractTrigger[] passButtons = new InteractTrigger[3];
	readonly TMP_Text[] passPrices = new TMP_Text[3];
	readonly Transform[] upperArms = new Transform[2],forearms=new Transform[2],hands=new Transform[2];
	double greetedAt = -20;
	readonly TMP_Text[] metricHeadings = new TMP_Text[4], metricValues = new TMP_Text[4], metricDetails = new TMP_Text[4];
	readonly InteractTrigger[] reportKeys = new InteractTrigger[3];
	readonly List<Mesh> screenMeshes=new();
	readonly Transform[] drops = new Transform[32];
	readonly Dictionary<Renderer, bool> hiddenSuit = new();
	int statsMask = -1, statsTrips=-1, statsHp = -1, statsMaxHp = -1;
	readonly AudioClip[] bathroomClips = new AudioClip[3];
	double lastVisit = -1;

internal readonly Transform[] Stations = new Transform[GymRules.StationCount];
	readonly Transform[] soundOrigins = new Transform[GymRules.StationCount];
	readonly Transform[] equipment = new Transform[GymRules.StationCount];
	/// <summary>
	/// Second index is a side, 0 or 1. Besides dumbbells, these slots hold the rowing handle
	/// (station 9, side 0), the bike pedals (station 10) and the elliptical foot plates (station
	/// 11), and Render moves them all.
	/// </summary>
	readonly Transform[,] dumbbells = new Transform[GymRules.StationCount, 2];
	readonly Transform[] beltTreads = new Transform[12];
	readonly Transform[] crankArms = new Transform[2];
	/// <summary>
	/// NaN never equals any float, so the first RenderBelt call always lays out the treads.
	/// </summary>
	float lastBeltTravel = float.NaN;
	/// <summary>
	/// -1 cannot equal a floored step count from a non-negative stride, so the first frame writes
	/// the counter text.
	/// </summary>
	int shownSteps = -1;
	readonly Transform[] ellipticalSleeves = new Transform[2], ellipticalArms = new Transform[2];
	readonly InteractTrigger[] triggers=new InteractTrigger[GymRules.StationCount];
	readonly TMP_Text[] stationStatus = new TMP_Text[GymRules.StationCount];
	readonly Transform[] stationProgress = new Transform[GymRules.StationCount];
	readonly GameObject[] stationLights = new GameObject[GymRules.StationCount];
	readonly GameObject[] stationScreens = new GameObject[GymRules.StationCount];
	/// <summary>
	/// Sets last shown per station. Render redraws a station's sign when its set count differs from
	/// this value.
	/// </summary>
	readonly int[] lastSets = new int[GymRules.StationCount];
	readonly List<Material> materials = new();
	readonly GymEffortAudio effort = new();
	readonly string[] personalTips = new string[GymRules.StationCount];
	/// <summary>
	/// With a starting value of -1, the first Render counts as a change unless the plugin also
	/// reports -1.
	/// </summary>
	int lastCompleted = -1, lastPass = -1, lastTrips = -1;

internal GymWorld(GymPlugin owner, Scene scene, Vector3 position, float yaw)
	{
		plugin = owner;
		Root = new GameObject("CompanyGym");
		// Building can fail partway, for example when Mat finds neither a shader nor a player
		// material. Dispose then releases what exists before the exception goes on.
		try
		{
			SceneManager.MoveGameObjectToScene(Root, scene);
			Root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
			steel = Mat(new Color(0.26f, 0.32f, 0.34f), 0.7f, 0.45f);
			rubber = Mat(new Color(0.075f, 0.1f, 0.105f), 0.05f, 0.12f);
			yellow = Mat(new Color(0.93f, 0.58f, 0.12f), 0.5f, 0.35f);
			dark = Mat(new Color(0.035f, 0.045f, 0.05f), 0.4f, 0.25f);
			Material screenGlow = Mat(new Color(0.009f, 0.011f, 0.013f), 0.04f, 0.22f);
			red = Mat(new Color(0.51f, 0.12f, 0.08f), 0.1f, 0.22f);
			chrome = Mat(new Color(0.67f, 0.73f, 0.73f), 0.85f, 0.65f);
			BuildHall(scene);
			for (int s = 0; s < Stations.Length; s++)
			{
				Stations[s] = new GameObject("Station_" + s).transform;
				Stations[s].SetParent(Root.transform, false);
				PlaceStation(s);
				stationLights[s] = BuildStationLamp(Stations[s]);
				stationLights[s].SetActive(false);
				Box(Stations[s], "Rubber safety mat", new Vector3(0f, 0.015f, 0f), new Vector3(2.6f, 0.03f, 3.3f), rubber);
				// One stripe on each long edge of the 2.6 m mat, at x ±1.27. They read zonePaint,
				// so its entries must be assigned before this loop runs.
				for (int side = -1; side <= 1; side += 2) Box(Stations[s], "Safety stripe", new Vector3(side * 1.27f, 0.033f, 0f), new Vector3(0.035f, 0.005f, 3.22f), zonePaint[ZoneOf(s)], collider: false);
				Build(s);
				// A sound origin that Build has already set wins. Otherwise the origin is the main
				// equipment, then the first dumbbell slot, then the station root, tested with
				// Unity's object truthiness.
				if (!soundOrigins[s]) soundOrigins[s] = equipment[s] ? equipment[s] : dumbbells[s, 0] ? dumbbells[s, 0] : Stations[s];
				Transform sign = Box(Stations[s], "Instruction plate", new Vector3(-1.15f, 1.02f, 1.15f), new Vector3(0.86f, 0.4f, 0.07f), steel, collider: false);
				Transform panel = Group(Stations[s], "Personal station sign", sign.localPosition);
				// The plate is 0.07 deep, so its front face is at +0.035. This 0.005-thick screen
				// centred at +0.038 spans 0.0355 to 0.0405, just clear of that face.
				Box(Stations[s], "Unlit station screen", sign.localPosition + Vector3.forward * 0.038f, new Vector3(0.845f, 0.382f, 0.005f), screenGlow, collider: false);
				BuildStationDisplay(panel, s);
				stationScreens[s] = panel.gameObject;
				// Hidden until Render finds the player's pass high enough for this station.
				stationScreens[s].SetActive(false);
				// The post reaches 0.83, just past the plate's lower edge at 1.02 − 0.2 = 0.82.
				Pipe(Stations[s], new Vector3(-1.15f, 0.05f, 1.15f), new Vector3(-1.15f, 0.83f, 1.15f), 0.025f, steel);
				Interaction(s);
			}
			BuildLounge();
			BuildReception();
			BuildMirror();
			// Two speakers, at sides -1 and 1, feed the music player.
			Music = new GymMusic(plugin, BuildSpeaker(-1), BuildSpeaker(1));
		}
		catch
		{
			Dispose();
			throw;
		}
	}

internal void UpdateAudio(double now, float dt)
	{
		TickLounge(now, dt);
		Music.Tick(now, dt);
		effort.Tick(plugin, soundOrigins, Music.Source ? Music.Source.outputAudioMixerGroup : null, now);
	}

internal Vector3 Feet(int station) => Stations[station].position + Vector3.up * 0.04f;
	internal Vector3 InteractAt(int station) => Stations[station].TransformPoint(new Vector3(-1.1f, 0.7f, 1.15f));
	internal Vector3 ExitAt(int station) => InteractAt(station) + Stations[station].forward * 0.8f - Vector3.up * 0.66f;

internal Vector3 Point(int station, Vector3 local) => Stations[station].TransformPoint(local);
	internal Quaternion Facing(int station) => Stations[station].rotation;

/// <summary>
/// Makes a flat-coloured material. It uses HDRP/Lit when that shader exists. Otherwise it copies
/// the local player's model material, and it throws when there is no player or material.
/// </summary>
Material Mat(Color color, float metallic, float smooth)
	{
		bool hdrp = Shader.Find("HDRP/Lit");
		Material m;
		if (hdrp) m = new Material(Shader.Find("HDRP/Lit"));
		else
		{
			PlayerControllerB local = GymPlugin.LocalPlayer;
			Material playerMaterial = (local && local.thisPlayerModel) ? local.thisPlayerModel.sharedMaterial : null;
			if (!playerMaterial) throw new System.InvalidOperationException("No shader or player material available for the gym.");
			m = new Material(playerMaterial);
		}
		// Every material created here goes into materials and is named by its index there.
		int id = materials.Count;
		materials.Add(m);
		m.name = "CompanyGym_" + id;
		// Clearing the texture maps lets the flat colour show and drops anything the copied player
		// material carried.
		foreach (string name in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap" })
			if (m.HasProperty(name)) m.SetTexture(name, null);
		// Each property is set only if present, so the same code serves both the HDRP shader and a
		// copied material.
		if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
		if (m.HasProperty("_Color")) m.SetColor("_Color", color);
		if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
		if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
		if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
		return m;
	}

/// <summary>
/// Primitives go on the Room layer. Without a collider request, the collider is disabled first,
/// because Destroy takes effect only at the end of the frame.
/// </summary>
Transform Primitive(Transform parent, string name, PrimitiveType type, Vector3 position, Vector3 scale, Material mat, bool collider = false)
	{
		GameObject g = GameObject.CreatePrimitive(type);
		g.name = name;
		g.transform.SetParent(parent, false);
		g.transform.localPosition = position;
		g.transform.localScale = scale;
		g.layer = LayerMask.NameToLayer("Room");
		g.GetComponent<Renderer>().sharedMaterial = mat;
		if (!collider)
		{
			Collider c = g.GetComponent<Collider>();
			c.enabled = false;
			Object.Destroy(c);
		}
		return g.transform;
	}

Transform Box(Transform parent, string name, Vector3 position, Vector3 size, Material mat, bool collider = true)
		=> Primitive(parent, name, PrimitiveType.Cube, position, size, mat, collider);

Transform Pipe(Transform parent, Vector3 from, Vector3 to, float radius, Material mat, bool collider = true)
	{
		// Unity's cylinder is 2 units tall with diameter 1. So the y scale is half the length and
		// x/z are the diameter. A tube from y 0.05 to 0.83 gets scale y 0.39.
		Transform pipe = Primitive(parent, "Welded tube", PrimitiveType.Cylinder, (from + to) * 0.5f, new Vector3(radius * 2f, (to - from).magnitude * 0.5f, radius * 2f), mat, collider);
		pipe.localRotation = Quaternion.FromToRotation(Vector3.up, (to - from).normalized);
		return pipe;
	}

	TextMeshPro Text(Transform parent, string label, Vector3 position, float size, Color color, bool facesYard = true, float maxWidth = float.PositiveInfinity)
	{
		// World text needs one explicit size chain: TMP bounds, authored plate
		// width and any nested game container scale. Recompute every label
		// instead of relying on inherited layout scale.
		GameObject gameObject = new("Label " + label + " XUAIGNORE", typeof(RectTransform));
		Transform t = gameObject.transform;
		t.SetParent(parent, false);
		t.localRotation = Quaternion.Euler(0f, facesYard ? 180f : 0f, 0f);
		// The position is divided by the parent's scale so the offset is not stretched by that
		// scale.
		t.localPosition = new Vector3(position.x / parent.localScale.x, position.y / parent.localScale.y, position.z / parent.localScale.z);
		TextMeshPro text = gameObject.AddComponent<TextMeshPro>();
		text.font = TMP_Settings.defaultFontAsset;
		text.fontSize = 4f;
		text.text = label;
		text.color = color;
		text.alignment = TextAlignmentOptions.Center;
		// Wrapping is off so that textBounds measures the label as one line.
		text.enableWordWrapping = false;
		text.isOverlay = false;  // render in the world, not drawn over it
		text.rectTransform.sizeDelta = new Vector2(14, 2);
		text.ForceMeshUpdate();
		// Fit is the scale at which the label's height equals size, lowered if its width would
		// pass maxWidth. The 0.01 floor avoids dividing by zero for empty bounds. For example,
		// bounds of 2 × 0.5 with size 0.08 and no width limit give fit 0.16.
		float fit = Mathf.Min(size / Mathf.Max(0.01f, text.textBounds.size.y), maxWidth / Mathf.Max(0.01f, text.textBounds.size.x));
		// Dividing by the parent's scale cancels it, so the world size is the fit alone.
		t.localScale = new Vector3(fit / parent.localScale.x, fit / parent.localScale.y, fit / parent.localScale.z);
		return text;
	}

Transform Barbell(Transform parent, float length = 1.85f)
	{
		Transform bar = new GameObject("Olympic barbell").transform;
		bar.SetParent(parent, false);
		Pipe(bar, new Vector3(-length / 2f, 0f, 0f), new Vector3(length / 2f, 0f, 0f), 0.018f, chrome, collider: false);
		// Two plates per side. For a 2 m bar the plates sit at x ±0.84 and ±0.895, and the yellow
		// hubs at ±0.9 and ±0.955.
		for (int side = -1; side <= 1; side += 2)
			for (int plate = 0; plate < 2; plate++)
			{
				Transform weight = Primitive(bar, "Weight plate 20 kg", PrimitiveType.Cylinder, new Vector3(side * (length / 2f - 0.16f + plate * 0.055f), 0f, 0f), new Vector3(0.38f, 0.025f, 0.38f), dark, false);
				// A 90° turn about z lays the cylinder's axis along the bar. The y scale of 0.025
				// gives a 0.05-thick plate.
				weight.localRotation = Quaternion.Euler(0f, 0f, 90f);
				Transform hub = Primitive(bar, "Plate hub", PrimitiveType.Cylinder, new Vector3(side * (length / 2f - 0.1f + plate * 0.055f), 0f, 0f), new Vector3(0.095f, 0.008f, 0.095f), yellow, false);
				hub.localRotation = Quaternion.Euler(0f, 0f, 90f);
			}
		return bar;
	}

	Transform Dumbbell(Transform parent)
	{
		Transform h = new GameObject("Dumbbell").transform; h.SetParent(parent, false);
		Pipe(h, new Vector3(-0.17f, 0, 0), new Vector3(0.17f, 0, 0), 0.022f, chrome, false);
		// The hex weights at x ±0.15 overlap the 0.34 m handle's ends.
		for (int s = -1; s <= 1; s += 2) Box(h, "Hexagonal weight", new Vector3(s * 0.15f, 0, 0), new Vector3(0.12f, 0.19f, 0.19f), dark, false);
		return h;
	}

void Bench(Transform t, bool back)
	{
	// With back set, the seat is a flat cushion plus an upright seat back. Without it, the seat is
	// the reclined shell below.
	if (back)
		{
		Box(t, "Bench cushion", new Vector3(0f, 0.56f, 0f), new Vector3(0.48f, 0.13f, 0.65f), red);
		}
		else
		{
		// Reclined shell, head higher than hips, padded sides and a clear
		// tank recess.
		Box(t, "Hip cushion", new Vector3(0f, 0.56f, -0.42f), new Vector3(0.78f, 0.13f, 0.58f), red);
		Box(t, "Head cushion", new Vector3(0f, 0.6f, 0.98f), new Vector3(0.68f, 0.13f, 0.45f), red);
		foreach (float x in new[] { -0.36f, 0.36f }) Box(t, "Tank recess side cushion", new Vector3(x, 0.56f, 0.32f), new Vector3(0.14f, 0.13f, 0.9f), red);
		Box(t, "Oxygen tank recess", new Vector3(0f, 0.39f, 0.34f), new Vector3(0.62f, 0.05f, 0.95f), rubber);
		}
		// Both versions stand on the same two steel legs at z ±0.53.
		foreach (float z in new[] { -0.53f, 0.53f })
		{
		Pipe(t, new Vector3(0f, 0.05f, z), new Vector3(0f, 0.5f, z), 0.045f, steel);
		Pipe(t, new Vector3(-0.36f, 0.06f, z), new Vector3(0.36f, 0.06f, z), 0.035f, steel);
		}
		if (back) Box(t, "Seat back", new Vector3(0f, 1.03f, -0.3f), new Vector3(0.5f, 0.95f, 0.14f), red);
	}

void Rack(Transform t, float height, float z)
	{
		// One upright per side at x ±0.98. Each has six holes on its -z face, 0.17 apart from
		// 0.55, and a yellow hook 0.1 below the top that reaches 0.18 toward -z.
		foreach (float x in new[] { -0.98f, 0.98f })
		{
			Pipe(t, new Vector3(x, 0.05f, z - 0.45f), new Vector3(x, 0.05f, z + 0.45f), 0.055f, steel);
			Box(t, "Rack upright", new Vector3(x, height / 2f, z), new Vector3(0.09f, height, 0.09f), steel);
			for (int h = 0; h < 6; h++) Box(t, "Adjustment hole", new Vector3(x, 0.55f + h * 0.17f, z - 0.048f), new Vector3(0.027f, 0.027f, 0.004f), dark, false);
			Pipe(t, new Vector3(x, height - 0.1f, z), new Vector3(x, height - 0.1f, z - 0.18f), 0.035f, yellow, false);
		}
	}

/// <summary>
/// Builds a station's machine in its frame: x across, +z toward the aisle. Moving parts sit
/// directly under the station, because Render writes their localPosition there.
/// </summary>
void Build(int station)
	{
		// Moving parts are stored in equipment, dumbbells, crankArms, ellipticalArms/Sleeves,
		// beltTreads or rowCable so Render can pose them.
		Transform t = Stations[station];
		switch (station)
		{
			case 0:
				// The bench is pushed 0.2 toward the head so the hips (z -0.16) lie on the hip cushion
				// and the feet (z -0.55) reach the floor past it. Racked bars are 2 m long so their
				// ends lie on the hooks, which reach 0.18 toward -z: each rack stands 0.09 toward +z
				// of the bar's rest spot, its hooks 0.053 under it (1.23 here for the bar at 1.28).
				Bench(Group(t, "Press bench", new Vector3(0f, 0f, 0.2f)), false);
				Rack(t, 1.33f, 0.99f);
				equipment[station] = Barbell(t, 2f);
				break;
			case 1:
				// The platform top is at 0.09, where the deadlift feet stand.
				Box(t, "Lifting platform", new Vector3(0f, 0.06f, 0.1f), new Vector3(2.2f, 0.06f, 1.2f), dark);
				equipment[station] = Barbell(t);
				break;
			case 2:
				// The rack stands at z 0.33, 0.09 past the bar's rest spot z 0.24. Its hooks at
				// 1.19 lie 0.05 under the racked bar at 1.24.
				Bench(t, true);
				Rack(t, 1.29f, 0.33f);
				equipment[station] = Barbell(t, 2f);
				break;
			case 3:
				// The shelf top at 0.76 carries the dumbbells at their 0.86 rest spot.
				Box(t, "Dumbbell shelf", new Vector3(0f, 0.395f, -0.8f), new Vector3(1.2f, 0.73f, 0.42f), steel);
				for (int side = 0; side < 2; side++) dumbbells[station, side] = Dumbbell(t);
				break;
			case 4:
				// The hooks at 1.9 lie 0.05 under the bar's rest height of 1.95. The rack's z of
				// -0.53 is 0.09 past the rest spot at -0.62.
				Rack(t, 2f, -0.53f);
				equipment[station] = Barbell(t, 2f);
				break;
			case 5:
				// The bar runs through the grip points at 2.48.
				foreach (float x in new[] { -0.8f, 0.8f })
				{
					Pipe(t, new Vector3(x, 0.03f, -0.45f), new Vector3(x, 2.56f, -0.45f), 0.045f, steel);
					Pipe(t, new Vector3(x, 0.05f, -0.95f), new Vector3(x, 0.05f, 0.05f), 0.045f, steel);
				}
				soundOrigins[station] = Pipe(t, new Vector3(-0.8f, 2.48f, -0.45f), new Vector3(0.8f, 2.48f, -0.45f), 0.018f, chrome);
				break;
			case 6:
				// RenderBelt runs the treads at 0.253 over the deck; the running feet land at 0.38.
				soundOrigins[station] = Box(t, "Treadmill deck", new Vector3(0f, 0.19f, 0f), new Vector3(0.72f, 0.1f, 2.05f), dark);
				// Twelve treads 0.16 apart start at z -0.96 … 0.80, which is one 1.92 m loop of
				// belt.
				for (int i = 0; i < beltTreads.Length; i++) beltTreads[i] = Box(t, "Belt tread", new Vector3(0f, 0.253f, i * 0.16f - 0.96f), new Vector3(0.62f, 0.02f, 0.15f), rubber, false);
				foreach (float x in new[] { -0.41f, 0.41f })
				{
					Box(t, "Side rail", new Vector3(x, 0.2f, 0f), new Vector3(0.1f, 0.14f, 2.1f), steel);
					Pipe(t, new Vector3(x, 0.27f, 0.98f), new Vector3(x, 1.3f, 0.85f), 0.035f, steel);
					Pipe(t, new Vector3(x, 1.05f, 0.2f), new Vector3(x, 1.05f, 0.88f), 0.025f, chrome);
				}
				Box(t, "Treadmill console", new Vector3(0f, 1.32f, 0.85f), new Vector3(0.9f, 0.14f, 0.3f), dark);
				Transform screen = Group(t, "Stride screen", new Vector3(0f, 1.32f, 0.695f));
				Box(screen, "Step counter glass", Vector3.zero, new Vector3(0.32f, 0.12f, 0.01f), rubber, false);
				treadmillSteps = Text(screen, "00", new Vector3(0f, 0f, -0.008f), 0.08f, ScreenAccent, false);
				strideScreen = screen.gameObject;
				break;
			case 7:
				// The beam runs across the station with its top at 0.41, under the feet at 0.51.
				soundOrigins[station] = Box(t, "Balance beam", new Vector3(0f, 0.35f, 0.06f), new Vector3(2.1f, 0.12f, 0.14f), red);
				foreach (float x in new[] { -0.8f, 0.8f }) Box(t, "Beam support", new Vector3(x, 0.16f, 0.06f), new Vector3(0.1f, 0.26f, 0.5f), steel);
				break;
			case 8:
				// The jump lands with the feet at 0.58 and z 0.43, so the box top is at 0.48.
				soundOrigins[station] = Box(t, "Plyometric box", new Vector3(0f, 0.255f, 0.45f), new Vector3(0.8f, 0.45f, 0.6f), red);
				break;
			case 9:
				// Render slides the seat along the rail and pulls the handle on a cable from the
				// flywheel housing at (0, 0.71, 0.75).
				Box(t, "Seat rail", new Vector3(0f, 0.33f, -0.1f), new Vector3(0.14f, 0.06f, 1.7f), chrome);
				foreach (float z in new[] { -0.9f, 0.62f }) Box(t, "Rail leg", new Vector3(0f, 0.165f, z), new Vector3(0.5f, 0.27f, 0.08f), steel);
				Box(t, "Foot stretcher", new Vector3(0f, 0.285f, 0.52f), new Vector3(0.62f, 0.03f, 0.3f), rubber);
				Box(t, "Flywheel housing", new Vector3(0f, 0.5f, 0.9f), new Vector3(0.5f, 0.6f, 0.3f), dark);
				// The seat fills the equipment slot and the handle fills dumbbell slot 0. Render
				// slides the first and moves the second, then relinks the cable between housing
				// and handle.
				equipment[station] = Box(t, "Sliding seat", new Vector3(0f, 0.44f, -0.13f), new Vector3(0.36f, 0.08f, 0.32f), red, false);
				dumbbells[station, 0] = Pipe(t, new Vector3(-0.33f, 0.98f, 0.55f), new Vector3(0.33f, 0.98f, 0.55f), 0.02f, dark, false);
				rowCable = Pipe(t, new Vector3(0f, 0.71f, 0.75f), new Vector3(0f, 0.98f, 0.55f), 0.006f, dark, false);
				break;
			case 10:
				// The crank turns about (0, 0.46, 0.12); the saddle sits under the hips and the bar
				// under the grips at 1.53.
				Primitive(t, "Flywheel housing", PrimitiveType.Cylinder, new Vector3(0f, 0.46f, 0.12f), new Vector3(0.36f, 0.2f, 0.36f), dark, true).localRotation = Quaternion.Euler(0f, 0f, 90f);
				Pipe(t, new Vector3(0f, 0.06f, -0.45f), new Vector3(0f, 0.06f, 0.55f), 0.04f, steel);
				foreach (float z in new[] { -0.45f, 0.55f }) Pipe(t, new Vector3(-0.3f, 0.06f, z), new Vector3(0.3f, 0.06f, z), 0.04f, steel);
				Pipe(t, new Vector3(0f, 0.06f, 0.12f), new Vector3(0f, 1.08f, -0.22f), 0.035f, steel);
				Pipe(t, new Vector3(0f, 0.46f, 0.12f), new Vector3(0f, 1.53f, 0.43f), 0.035f, steel);
				Box(t, "Saddle", new Vector3(0f, 1.11f, -0.24f), new Vector3(0.24f, 0.07f, 0.3f), red);
				Pipe(t, new Vector3(-0.38f, 1.53f, 0.43f), new Vector3(0.38f, 1.53f, 0.43f), 0.018f, chrome);
				for (int side = 0; side < 2; side++)
				{
					float x = side == 0 ? -0.21f : 0.21f;
					// Each crank arm starts hanging 0.2 below the axle, with its pedal at its
					// lower end.
					crankArms[side] = Pipe(t, new Vector3(x, 0.46f, 0.12f), new Vector3(x, 0.26f, 0.12f), 0.015f, chrome, false);
					dumbbells[station, side] = Box(t, "Pedal", new Vector3(x, 0.26f, 0.12f), new Vector3(0.1f, 0.025f, 0.12f), dark, false);
				}
				break;
			case 11:
				// The foot plates ride an ellipse about (0, 0.3, 0.12); the arms rock under the
				// grips at 1.71.
				Box(t, "Base rail", new Vector3(0f, 0.08f, 0.15f), new Vector3(0.16f, 0.1f, 1.6f), steel);
				Box(t, "Drive housing", new Vector3(0f, 0.42f, 0.12f), new Vector3(0.2f, 0.5f, 0.5f), dark);
				Pipe(t, new Vector3(0f, 0.13f, 0.9f), new Vector3(0f, 1.45f, 0.66f), 0.04f, steel);
				Box(t, "Console", new Vector3(0f, 1.5f, 0.66f), new Vector3(0.36f, 0.2f, 0.08f), dark);
				for (int side = 0; side < 2; side++)
				{
					float x = side == 0 ? -0.36f : 0.36f;
					ellipticalArms[side] = Pipe(t, new Vector3(x, 0.3f, 0.28f), new Vector3(x, 1.6f, 0.41f), 0.022f, steel, false);
					ellipticalSleeves[side] = Pipe(t, new Vector3(x, 1.59f, 0.41f), new Vector3(x, 1.83f, 0.41f), 0.028f, rubber, false);
					// The foot plates sit inboard of the arms, at x ±0.24.
					dumbbells[station, side] = Box(t, "Foot plate", new Vector3(x * 0.67f, 0.3f, 0.12f), new Vector3(0.13f, 0.03f, 0.32f), dark, false);
				}
				break;
		}
	}

void Interaction(int station)
	{
		var gameObject = new GameObject($"Workout interaction {station}");
		gameObject.transform.SetParent(Stations[station], false);
		// Easy to walk in: the instruction plate is the marker on every station.
		gameObject.transform.localPosition = new Vector3(-1.08f, 0.85f, 1.15f);
		gameObject.layer = LayerMask.NameToLayer("InteractableObject");
		gameObject.tag = "InteractTrigger";
		var box = gameObject.AddComponent<BoxCollider>();
		box.size = new Vector3(0.9f, 1.1f, 0.5f);
		box.isTrigger = true;
		var trigger = gameObject.AddComponent<InteractTrigger>();
		triggers[station] = trigger;
		// Starts disabled. Render sets it to plugin.Ready every frame.
		trigger.interactable = false;
		trigger.twoHandedItemAllowed = true;
		trigger.interactCooldown = false;
		trigger.onInteract = new InteractEvent();
		// Each listener captures its own station parameter. Only the local player's interaction
		// starts an exercise.
		trigger.onInteract.AddListener(delegate (PlayerControllerB player)
		{
			if (player == GymPlugin.LocalPlayer) plugin.StartExercise(station);
		});
	}

/// <summary>
/// Stations 4 and 5 use 3 repetitions per set; all others use 4.
/// </summary>
internal static int RepetitionsPerSet(int station) => station is 4 or 5 ? 3 : 4;

	// Single source of truth for repetition parameter, used by every animated
	// part so limbs stay mutually coherent.
	internal static float Repetition(GymSession s, double now)
	{
		// A null session yields 0. Render swaps in its own resting poses for idle equipment.
		if (s == null) return 0f;
		// t is the fractional part of the repetition count: 0 at the start of each repetition and
		// just under 1 at its end.
		float t = Mathf.Repeat(GymMotion.RepCycles(s, now), 1f);
		if (s.Station == 4 || s.Station == 5)
		{
			if (s.Station == 4)
			{
				// Station 4 starts standing at 1. It descends over the first half, holds at the
				// bottom until 0.56, rises until 0.91 and then holds at the top.
				if (t < 0.5f) return 1f - Mathf.SmoothStep(0f, 1f, t / 0.5f);
				if (t < 0.56f) return 0f;
				if (t < 0.91f) return Mathf.SmoothStep(0f, 1f, (t - 0.56f) / 0.35f);
				return 1f;
			}
			// Station 5 rises over the first 0.34, holds until 0.44, lowers over 0.5 and rests at
			// 0 for the last 0.06.
			if (t < 0.34f) return Mathf.SmoothStep(0f, 1f, t / 0.34f);
			if (t < 0.44f) return 1f;
			if (t < 0.94f) return 1f - Mathf.SmoothStep(0f, 1f, (t - 0.44f) / 0.5f);
			return 0f;
		}
		if (s.Station == 8)
		{
			// Side raise: arms hang, lift to shoulder height, brief hold, lower
			// slowly and completely before the next rep.
			if (t < 0.15f || t >= 0.88f) return 0f;
			if (t < 0.42f) return Mathf.SmoothStep(0f, 1f, (t - 0.15f) / 0.27f);
			if (t < 0.63f) return 1f;
			return 1f - Mathf.SmoothStep(0f, 1f, (t - 0.63f) / 0.25f);
		}
		if (s.Station == 9)
		{
			// Rowing pull: fast drive to the chest, slow reach home.
			return t < 0.4f ? Mathf.SmoothStep(0f, 1f, t / 0.4f) : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.4f) / 0.6f);
		}
		// A cosine wave that runs 0 → 1 → 0 over one repetition. At t 0.25 it is 0.5. Station 0
		// inverts it, so its bar starts at the top (1.0 at t 0).
		float phase = 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI * 2f);
		return s.Station == 0 || s.Station == 4 ? 1f - phase : phase;
	}

/// <summary>
/// Stretches a 2-unit-tall primitive between two points: centred at the midpoint, turned from up to
/// the delta, and y-scaled to half the length. The x and z scale are kept.
/// </summary>
static void SetLink(Transform link, Vector3 start, Vector3 end)
	{
		Vector3 delta = end - start;
		link.localPosition = (start + end) * 0.5f;
		link.localRotation = Quaternion.FromToRotation(Vector3.up, delta);
		Vector3 size = link.localScale; size.y = delta.magnitude * 0.5f; link.localScale = size;
	}

void RenderBelt(float travel)
	{
		// Skips the rewrite when the travel has not moved since the last frame.
		if (travel == lastBeltTravel) return;
		lastBeltTravel = travel;
		float period = 0.16f * beltTreads.Length;
		// Each tread's z wraps within the 1.92 loop and is centred on 0. For travel 0.1, tread 0
		// gets Repeat(-0.1, 1.92) − 0.96 = 0.86, so it reappears at the far end.
		for (int i = 0; i < beltTreads.Length; i++) beltTreads[i].localPosition = new Vector3(0f, 0.253f, Mathf.Repeat(i * 0.16f - travel, period) - period * 0.5f);
	}

	/// <summary>
	/// At t 0 the hip is low and back at (0.74, -0.27). At t 1 it stands at (1.31, 0.02).
	/// </summary>
	internal static Vector3 SquatHip(float t) => new(0f, Mathf.Lerp(0.74f, 1.31f, t), Mathf.Lerp(-0.27f, 0.02f, t));

	// The reference's lean: vertical at the stand, forward on the way down.
	internal static float SquatLean(float t) => Mathf.Lerp(28f, 3f, t);

	/// <summary>
	/// The bar sits 0.72 above and 0.08 behind the hip, turned about x by the lean. At t 1 that
	/// puts it near 2.03.
	/// </summary>
	internal static Vector3 SquatBar(float t) => SquatHip(t) + Quaternion.Euler(SquatLean(t), 0, 0) * new Vector3(0f, 0.72f, -0.08f);

	// Grip points for the 2 visible human hands on each machine.
	internal static Vector3 Grip(int station, int side, float t)
	{
		// Side is -1 or +1. Every case except 3 uses t only for height, or for the squat bar's
		// path.
		switch (station)
		{
			case 0: return new Vector3(side * 0.42f, Mathf.Lerp(0.95f, 1.32f, t), 0.6f);
			case 1: return new Vector3(side * 0.34f, Mathf.Lerp(0.31f, 1.24f, t), 0.28f);
			case 2: return new Vector3(side * 0.45f, Mathf.Lerp(1.24f, 2.08f, t), 0.24f);
			// Station 3 arcs forward, with z peaking where sin(0.8πt) is 1, near t 0.63.
			case 3: return new Vector3(side * 0.36f, Mathf.Lerp(1.19f, 1.74f, t), Mathf.Lerp(0.1f, 0.32f, Mathf.Sin(t * Mathf.PI * 0.8f)));
			case 4:
				Vector3 lifter = SquatBar(t);
				lifter.x = side * 0.63f;
				return lifter;
			// Stations 5 and up hold the chin-up bar at its fixed 2.48 height and z -0.45.
			default: return new Vector3(side * 0.55f, 2.48f, -0.45f);
		}
	}

	internal void Render(GymSession[] sessions, double now)
	{
		bool ready = plugin.Ready;
		PlayerControllerB me = GymPlugin.LocalPlayer;
		// Done is a bit mask of completed stations, with bit s for station s. Pass is taken as 0
		// until the plugin is ready.
		int done = me ? plugin.CompletedOf(me.actualClientId) : 0, pass = ready && me ? plugin.PassOf(me.actualClientId) : 0, meTrips = me ? plugin.TripsOf(me.actualClientId) : 0;
		TickReception(me, pass, now);
		// Signs are rebuilt only when the player's completions, pass or trips change, or when one
		// station's set count changes.
		bool changed = done != lastCompleted || pass != lastPass || !(meTrips == lastTrips);
		lastCompleted = done; lastPass = pass; lastTrips = meTrips;
		for (int s = 0; s < Stations.Length; s++)
		{
			int setsNow = me ? plugin.SetsOf(me.actualClientId, s) : 0;
			if (changed || setsNow != lastSets[s])
			{
				lastSets[s] = setsNow;
				int tier = GymRules.StationTier(s);
				bool complete = (done & (1 << s)) != 0;
				// Progress is sets done over GymRules.SeriesCount, forced full once the station's
				// bit is set.
				FillMeter(stationProgress[s], complete ? 1f : setsNow / (float)GymRules.SeriesCount);
				// A station opens when the player's pass reaches its tier. The lamp then marks
				// open stations that are not finished yet.
				bool open = pass >= tier;
				stationLights[s].SetActive(open && !complete);
				stationScreens[s].SetActive(open);
				if (s == 6) strideScreen.SetActive(open);
				GymPerk mine = me ? plugin.PerkOf(me.actualClientId) : default;
				bool next = mine == GymRules.Types[s] && s == GymRules.NextStation(mine, done);
				TMP_Text status = stationStatus[s];
				status.color = complete ? ScreenAccent : new Color(1f, 0.72f, 0.25f);
				// Labels are checked in order: completed, resume at the next set, next in the
				// perk's route, START for an open tier-1 station, otherwise the name of the pass
				// the tier needs.
				status.text = complete ? plugin.T("[x] ZALICZONE", "[x] COMPLETED") : setsNow > 0 ? plugin.T("WZNÓW ", "RESUME ") + (setsNow + 1) + "/3" : next ? plugin.T("NASTĘPNA", "NEXT") : pass >= tier && tier == 1 ? "START" : GymRules.PassName(tier, plugin.Polish);
				// Stored here and shown later as the hover tip whenever the station is free.
				personalTips[s] = (plugin.Polish ? GymRules.NamesPl : GymRules.NamesEn)[s] + " [E]\n" + plugin.StationGuide(s, mine, done, pass, meTrips, setsNow);
			}
		}
		// Poses run every frame, whether or not the signs changed. Sessions must have an entry per
		// station, with null meaning idle.
		for (int s = 0; s < Stations.Length; s++)
		{
			GymSession session = sessions[s];
			float phase = Repetition(session, now);
			bool sessionLive = session != null;
			if (s == 6)
			{
				float stride = GymMotion.RunCycles(session, now);
				RenderBelt(GymMotion.BeltTravel(stride));
				// Two steps per stride cycle, floored. The count is written only when it changes,
				// padded to two digits.
				int steps = Mathf.FloorToInt(2f * stride);
				if (steps != shownSteps) { shownSteps = steps; treadmillSteps.text = steps.ToString("00"); }
			}
			if (s == 9)
			{
				// The seat slides from -0.13 to -0.63 as RowSlide runs from 0 to 1.
				equipment[s].localPosition = new Vector3(0, 0.44f, Mathf.Lerp(-0.13f, -0.63f, GymMotion.RowSlide(phase)));
				dumbbells[s, 0].localPosition = GymMotion.RowHandle(phase);
				SetLink(rowCable, new Vector3(0, 0.71f, 0.75f), dumbbells[s, 0].localPosition);
			}
			if (s == 10 || s == 11)
			{
				// Hands on the handles and feet on the pedals at every phase.
				for (int side = 0; side < 2; side++)
				{
					int sign = side == 0 ? -1 : 1;
					float crank = GymMotion.PedalAngle(session, now);
					// Foot points lie 0.1 above the pedal or plate, so the part is placed that far
					// below.
					Vector3 pedal = GymMotion.PedalFoot(s, sign, crank) - Vector3.up * 0.1f;
					dumbbells[s, side].localPosition = pedal;
					if (s == 10)
						SetLink(crankArms[side], new Vector3(sign * 0.21f, 0.46f, 0.12f), pedal);
					else
					{
						Vector3 shoulder = pedal + new Vector3(sign * 0.12f, 0, 0.16f);
						Vector3 handle = GymMotion.EllipticalGrip(sign, crank);
						SetLink(ellipticalArms[side], shoulder, handle - Vector3.up * 0.11f);
						SetLink(ellipticalSleeves[side], handle - Vector3.up * 0.12f, handle + Vector3.up * 0.12f);
					}
				}
			}
			// Station 9 is excluded because its equipment slot holds the rowing seat posed above.
			if (equipment[s] && s != 9)
			{
				Vector3 hand = Grip(s, 1, phase);
				// The bar's centre is set on x 0 between the two hands.
				hand.x = 0f;
				// Idle bars rest on their supports. Station 4's sits on the hooks at 1.95, z
				// -0.62. Station 1's sits at 0.29, just over the 0.09 platform top plus the 0.19
				// plate radius. Station 0's sits at 1.28, z 0.9. Station 2's sits at 1.24, z 0.24.
				if (!sessionLive) hand = s == 4 ? new Vector3(0f, 1.95f, -0.62f) : s == 1 ? new Vector3(0f, 0.29f, 0.28f) : s == 0 ? new Vector3(0f, 1.28f, 0.9f) : new Vector3(0f, 1.24f, 0.24f);
				equipment[s].localPosition = hand;
			}
			if (s == 3)
				for (int side = 0; side < 2; side++)
					dumbbells[s, side].localPosition = sessionLive ? Grip(s, side == 0 ? -1 : 1, phase) : new Vector3(side == 0 ? -0.35f : 0.35f, 0.86f, -0.8f);
			// The trigger stays interactable even when the station is occupied; the hover tip then
			// reports that it is taken.
			triggers[s].interactable = ready;
			triggers[s].hoverTip = session != null ? plugin.T("Stanowisko zajęte", "Station occupied") : personalTips[s];
		}
	}

}
#pragma warning restore CA1416
