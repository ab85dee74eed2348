/*
 * Builds the gym hall's shell, bay posters, lights, loudspeakers, seats and the lounge annex, and
 * runs the washbasin tap's lever, water and sound. Interactive fixtures go through Control, which
 * stores each trigger in amenities under its Facility index; Seat and BuildHandWash also record a
 * standing anchor in anchors, and Anchor and UsePoint read both arrays back. BuildBay reads
 * posterAtlas and posterPaper, which LoadPosters creates, so LoadPosters has to run first.
 * UpdateBasin relies on tapLever, basinStream, streamGlint and tapSound from BuildHandWash, and it
 * shares soundedWash and washClip with UpdateTapSound so each wash's clip starts only once.
 */
using System;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace CompanyGym
{
	internal sealed partial class GymWorld : IDisposable
	{
		/// <summary>
		/// World position of the stream group at the spout point; it stays valid while the stream
		/// is hidden.
		/// </summary>
		internal Vector3 Spout => basinStream.position;

		/// <summary>
		/// A point 0.068 along the lever's local back axis, so it follows the lever as UpdateBasin
		/// tilts it.
		/// </summary>
		internal Vector3 TapHandle => tapLever.TransformPoint(Vector3.back * 0.068f);

		private void BuildShell()
		{
			// The X positions of the structural frame are symmetric about the centre; the same
			// four values place the frame columns on both long sides and the roof beams.
			float[] frameX = new float[4] { -12.57f, -3.65f, 3.65f, 12.57f };
			Part("Roof", 0f, 4.58f, 0f, 26.05f, 0.23f, 14.5f, shell, collider: true);
			// Each step mirrors one side: side is −1 or +1.
			foreach (float side in new float[2] { -1f, 1f })
			{
				// Offsets of the form wallX - side * d move a part toward the hall's centre on
				// either side, and wallX + side * d move it outward. For side -1, wallX is
				// -HallHalfWidth and -side * 0.11 is +0.11, so the kick plate sits just inside the
				// wall.
				float wallX = side * HallHalfWidth;
				Part("Gable wall", wallX, 2.23f, 0f, 0.19f, 4.46f, 14.15f, shell, collider: true);
				Part("Gable kick plate", wallX - side * 0.11f, 0.48f, 0f, 0.065f, 0.96f, 14f, dark);
				Part("Gable service rail", wallX - side * 0.14f, 1.43f, 0f, 0.07f, 0.13f, 13.92f, steel);
				// Steps of 2 from -6 to 6 give seven ribs, and the next loop gives thirteen seams,
				// one per whole unit of Z.
				for (int j = -6; j <= 6; j += 2)
				{
					Part("Internal wall rib", wallX - side * 0.12f, 2.62f, j, 0.1f, 3.55f, 0.075f, steel);
				}
				for (int k = -6; k <= 6; k++)
				{
					Part("Folded seam", wallX + side * 0.115f, 2.2f, k, 0.08f, 4.42f, 0.047f, steel);
				}
				// The wing centre is side * 7.175, and with width 11.3 each wing covers 1.525 to
				// 12.825 from the centre line. This leaves an entrance gap of about 3.05, which
				// the portal jambs at ±1.6 frame.
				float wingX = side * 14.35f * 0.5f;
				Part("Entrance wing", wingX, 2.23f, -7f, 11.3f, 4.46f, 0.18f, shell, collider: true);
				Part("Facade belt", wingX, 2.29f, -7.145f, 11.28f, 0.125f, 0.075f, zonePaint[0]);
				for (int l = 0; l < 3; l++)
				{
					Part("Louver blade", wingX, 3.28f + l * 0.13f, -7.19f, 2.42f, 0.065f, 0.12f, steel);
				}
				Part("Facade marker", side * 4.4f, 2.35f, -7.19f, 0.1f, 0.86f, 0.09f, porcelain);
				Part("Entrance dado", wingX, 0.51f, -7.12f, 11.3f, 1.02f, 0.09f, steel);
				// One front seam per whole unit from 2 up to below HallHalfWidth, so their count
				// follows that constant.
				for (int m = 2; m < HallHalfWidth; m++)
				{
					Part("Front seam", side * m, 2.5f, -7.12f, 0.035f, 3.94f, 0.06f, steel);
				}
				Part("Portal jamb", side * 1.6f, 1.6f, -7.08f, 0.17f, 3.2f, 0.42f, yellow, collider: true);
				// Z is ±7.21, so inside this loop the fascia is placed along both the front and
				// the back edge.
				Part("Roof fascia", 0f, 4.56f, side * 7.21f, 26.05f, 0.36f, 0.12f, dark);
				foreach (float x in frameX)
				{
					Part("Frame column", x, 2.22f, side * 6.83f, 0.15f, 4.44f, 0.19f, steel);
				}
			}
			foreach (float x in frameX)
			{
				Part("Roof beam", x, 4.33f, 0f, 0.17f, 0.25f, 13.8f, steel);
			}
			Part("Rear weather band", 0f, 2.86f, 7.13f, 25.68f, 0.16f, 0.075f, steel);
			foreach (float x in new float[2] { -8.8f, 8.8f })
			{
				Part("Quay guide lamp", x, 3.15f, 7.14f, 0.42f, 0.14f, 0.11f, porcelain);
				// The light sits at Z 7.75, beyond the lamp face at 7.14, and hangs from the hall
				// because no parent is passed.
				AddLight(new Vector3(x, 3f, 7.75f), 420f, 5f, fill: false, null);
			}
			foreach (float side in new float[2] { -1f, 1f })
			{
				// The sills are centred at ±7.055 and are 11.39 wide, so they stop at ±1.36. The
				// 2.72-wide lintel spans exactly that gap over the service door.
				Part("Clerestory sill", side * (14.11f * 0.5f), 1.57f, 7f, 11.39f, 3.14f, 0.2f, shell, collider: true);
			}
			Part("Service door lintel", 0f, 2.96f, 7f, 2.72f, 0.36f, 0.2f, shell, collider: true);
			Part("Clerestory head", 0f, 4.28f, 7f, 25.5f, 0.38f, 0.2f, shell, collider: true);
			for (int i = -6; i <= 6; i++)
			{
				// i * 12.45 / 6 spaces 13 mullions 2.075 apart, from -12.45 to 12.45.
				Part("Window mullion", i * 12.45f / 6f, 3.61f, 7f, 0.095f, 0.98f, 0.21f, steel, collider: true);
			}
			// The glazing group gets only a thin box collider on the Room layer and no mesh, so
			// the clerestory opening blocks movement but stays see-through.
			Transform glazing = Group(hall, "Clerestory glazing", new Vector3(0f, 3.61f, 7f));
			glazing.gameObject.layer = LayerMask.NameToLayer("Room");
			glazing.gameObject.AddComponent<BoxCollider>().size = new Vector3(25.5f, 0.97f, 0.08f);
			Part("Portal header", 0f, 3.79f, -7f, 3.14f, 1.34f, 0.2f, shell, collider: true);
			Part("Door canopy", 0f, 3.2f, -7.57f, 4.35f, 0.15f, 1.34f, steel, collider: true);
			Part("Entry light strip", 0f, 3.11f, -7.68f, 3.1f, 0.03f, 0.09f, porcelain);
			Transform sign = Part("Company Gym sign", 0f, 3.86f, -7.18f, 6.55f, 0.94f, 0.16f, dark);
			Text(sign, "COMPANY GYM", new Vector3(0f, 0.02f, -0.093f), 0.62f, new Color(1f, 0.84f, 0.49f), false);
			foreach (float x in new float[2] { -1.25f, 1.25f })
			{
				Part("Entrance lane", x, 0.012f, -7.62f, 0.08f, 0.017f, 1.72f, yellow);
			}
			AddLight(new Vector3(0f, 3.02f, -7.81f), 1250f, 7f, fill: false, null);
			foreach (float x in new float[2] { -5.75f, 5.75f })
			{
				// fill: true makes these point lights, so the downward rotation in AddLight has no
				// effect on them.
				AddLight(new Vector3(x, 2.53f, 0f), 625f, 9f, fill: true, null);
			}
		}

		/// <summary>
		/// Returns only the child that holds the glowing lens and the light, so a caller can toggle
		/// both together while the housing and the unlit lens stay visible.
		/// </summary>
		private GameObject BuildStationLamp(Transform station)
		{
			Transform lamp = Group(station, "Overhead work lamp", new Vector3(0f, 4.14f, 0.14f));
			foreach (float x in new float[2] { -0.45f, 0.45f })
			{
				Box(lamp, "Mounting bracket", new Vector3(x, 0.18f, 0f), new Vector3(0.06f, 0.34f, 0.1f), steel);
			}
			Box(lamp, "Lamp housing", Vector3.zero, new Vector3(1.32f, 0.17f, 0.46f), dark);
			Box(lamp, "Lens frame", new Vector3(0f, -0.09f, 0f), new Vector3(1.22f, 0.045f, 0.38f), steel);
			Box(lamp, "Unlit lens", new Vector3(0f, -0.116f, 0f), new Vector3(1.14f, 0.015f, 0.3f), rubber);
			Transform lit = Group(lamp, "Light and diffuser", new Vector3(0f, -0.13f, 0f));
			Box(lit, "Illuminated lens", Vector3.zero, new Vector3(1.14f, 0.012f, 0.3f), porcelain);
			AddLight(new Vector3(0f, -0.04f, 0f), 2200f, 5.7f, fill: false, lit, 56f);
			return lit.gameObject;
		}

		/// <summary>
		/// Adds a light under parent, or under hall when parent is null. Euler(90, 0, 0) turns the
		/// local forward axis straight down, so spot lights point at the floor. spotAngle is also
		/// set on point lights, where it has no effect. HDRP intensity is given in lumens, shadows
		/// are off, and volumetricDimmer 0 removes the light from volumetric fog.
		/// </summary>
		private void AddLight(Vector3 location, float lumens, float range, bool fill = false, Transform parent = null, float spotAngle = 135f)
		{
			Transform lamp = Group((parent != null) ? parent : hall, "Work light", location);
			Light light = lamp.gameObject.AddComponent<Light>();
			lamp.localRotation = Quaternion.Euler(90f, 0f, 0f);
			light.type = fill ? LightType.Point : LightType.Spot;
			light.spotAngle = spotAngle;
			light.color = new Color(1f, 0.94f, 0.85f);
			light.range = range;
			light.shadows = LightShadows.None;
			HDAdditionalLightData lightData = lamp.gameObject.AddComponent<HDAdditionalLightData>();
			lightData.SetIntensity(lumens, LightUnit.Lumen);
			lightData.volumetricDimmer = 0f;
			lightData.innerSpotPercent = 67f;
		}

		/// <summary>
		/// Reads the whole embedded resource into memory and decodes it into posterAtlas. LoadImage
		/// replaces the 2x2 placeholder size, and its third argument marks the texture non-readable
		/// after upload. Clamp stops sampling at the atlas border from wrapping onto the opposite
		/// edge.
		/// </summary>
		private void LoadPosters()
		{
			using (Stream stream = typeof(GymWorld).Assembly.GetManifestResourceStream("CompanyGym.Hall.Posters"))
			{
				using (BinaryReader binaryReader = new BinaryReader(stream))
				{
					posterAtlas = new Texture2D(2, 2, TextureFormat.RGB24, true);
					posterAtlas.name = "Company Gym screen prints";
					ImageConversion.LoadImage(posterAtlas, binaryReader.ReadBytes((int)stream.Length), true);
					posterAtlas.wrapMode = TextureWrapMode.Clamp;
					posterAtlas.anisoLevel = 4;
				}
			}
			// Backing material for every poster. When HDRP/Unlit is found, it switches to that
			// shader with the same colour so that scene lights do not shade it; otherwise it keeps
			// whatever Mat returned.
			Color paperColor = new Color(0.1f, 0.15f, 0.16f);
			posterPaper = Mat(paperColor, 0f, 0.12f);
			Shader unlit = Shader.Find("HDRP/Unlit");
			if (unlit != null)
			{
				posterPaper.shader = unlit;
				posterPaper.SetColor("_UnlitColor", paperColor);
			}
		}

		/// <summary>
		/// zone selects one of four bays. Even zones go to -X and odd zones to +X, while zones 2
		/// and 3 go to +Z. Zone 0 is centred at (-6, -4) and zone 3 at (6, 4).
		/// </summary>
		private void BuildBay(int zone)
		{
			int xSign = ((zone % 2 == 0) ? (-1) : 1);
			int zSign = ((zone >= 2) ? 1 : (-1));
			float centerX = xSign * 6f;
			float centerZ = zSign * 4f;
			Material material = zonePaint[zone];
			Part("Bay floor border", xSign * 6.875f, 0.006f, centerZ - zSign * 1.84f, 11.15f, 0.008f, 0.085f, material);
			// Zone 1's divider is shorter and closer to the centre (length 2.22 at Z ±4.34) than
			// the other bays' dividers (3.22 at ±4.84).
			Part("Low bay divider", xSign * 1.42f, 0.32f, zSign * ((zone == 1) ? 4.34f : 4.84f), 0.14f, 0.64f, (zone == 1) ? 2.22f : 3.22f, steel, collider: true);
			Part("Divider coping", xSign * 1.42f, 0.67f, zSign * ((zone == 1) ? 4.34f : 4.84f), 0.2f, 0.06f, (zone == 1) ? 2.24f : 3.24f, material);
			// Front-row posters (zSign < 0) hang higher and are turned 180° so that both rows face
			// into the hall.
			float posterHeight = ((zSign < 0) ? 3f : 2.54f);
			Transform poster = Group(hall, "Training poster " + zone.ToString(), new Vector3(centerX, posterHeight, zSign * 6.67f));
			poster.localRotation = Quaternion.Euler(0f, (zSign < 0) ? 180 : 0, 0f);
			Box(poster, "Poster frame", Vector3.zero, new Vector3(7.42f, 2.38f, 0.075f), dark);
			// Each bay needs its own print material because each one samples a different atlas
			// region.
			Material print = Mat(Color.white, 0f, 0.18f);
			Shader unlit = Shader.Find("HDRP/Unlit");
			bool hasUnlit = unlit != null;
			if (hasUnlit)
			{
				print.shader = unlit;
				print.SetColor("_UnlitColor", Color.white);
			}
			// The unlit and lit shaders name their colour map property differently, so the texture
			// is bound to whichever shader was kept.
			string mapName = (hasUnlit ? "_UnlitColorMap" : "_BaseColorMap");
			print.SetTexture(mapName, posterAtlas);
			print.SetTextureScale(mapName, new Vector2(0.15886134f, 0.499f));
			// zone % 2 chooses the left or right half of the atlas, and zone < 2 chooses the upper
			// half. The scale covers 0.15886 of the width and 0.499 of the height of that
			// quadrant. The 0.0005 inset together with the 0.499 height keeps sampling inside the
			// quadrant. Zone 3 gets offset (0.5005, 0.0005).
			print.SetTextureOffset(mapName, new Vector2((zone % 2) * 0.5f + 0.0005f, ((zone < 2) ? 0.5f : 0f) + 0.0005f));
			if (hasUnlit)
			{
				print.EnableKeyword("_UNLIT_COLOR_MAP");
			}
			Primitive(poster, "Poster paper", PrimitiveType.Quad, new Vector3(0f, 0f, -0.041f), new Vector3(7.3f, 2.28f, 1f), posterPaper);
			// The print covers -3.65 to about -1.326, flush with the paper's left edge. The table
			// (centre 1.162, width 4.676) covers about -1.176 to 3.5, which leaves a 0.15 gutter
			// between the two and a 0.15 margin on the right. The print sits slightly in front of
			// the paper, at -0.046 against -0.041.
			Primitive(poster, "Screen print", PrimitiveType.Quad, new Vector3(-2.4879885f, 0f, -0.046f), new Vector3(2.3240235f, 2.28f, 1f), print);
			float tableCenter = 1.1620117f;
			float tableWidth = 4.6759768f;
			BuildPosterTable(poster, zone, tableCenter, tableWidth);
		}

		/// <summary>
		/// Sets up the washbasin. The stand anchor is 0.74 in front of the basin, Control registers
		/// the interaction trigger, and the lever, pipe, audio source and water stream are built.
		/// The stream starts hidden until UpdateBasin opens the tap.
		/// </summary>
		private void BuildHandWash(Transform basin, Material water)
		{
			anchors[(int)Facility.Washbasin] = Group(basin, "Standing at basin", Vector3.back * 0.74f);
			Control(Facility.Washbasin, basin, new Vector3(0f, 1.18f, -0.19f), new Vector3(0.88f, 0.48f, 0.43f), "Umyj ręce", "Wash hands");
			tapLever = Group(basin, "Mixer lever", new Vector3(0.16f, 1.2f, 0.075f));
			// The pipe runs from the basin's top up to the lever's own local position, so the two
			// stay joined.
			Pipe(basin, new Vector3(0.16f, 1.11f, 0.075f), tapLever.localPosition, 0.032f, chrome);
			Box(tapLever, "Tap handle", new Vector3(0f, 0f, -0.043f), new Vector3(0.047f, 0.028f, 0.125f), chrome);
			Vector3 spout = new Vector3(0f, 1.375f, 0.015f);
			tapSound = BathroomSource(basin, "Tap audio", 0.39f);
			tapSound.transform.localPosition = spout;
			tapSound.minDistance = 1.45f;
			tapSound.maxDistance = 7f;
			basinStream = Group(basin, "Running tap", spout);
			Primitive(basinStream, "Water column", PrimitiveType.Cylinder, Vector3.down * 0.127f, new Vector3(0.017f, 0.127f, 0.017f), water);
			streamGlint = Primitive(basinStream, "Falling bead", PrimitiveType.Sphere, Vector3.zero, new Vector3(0.025f, 0.045f, 0.025f), water);
			basinStream.gameObject.SetActive(false);
		}

		private void UpdateBasin(double now)
		{
			// An occupant of ulong.MaxValue means nobody is washing.
			bool washing = plugin.Occupant(Facility.Washbasin) != ulong.MaxValue;
			float elapsed = (float)(now - plugin.HandWashStarted);
			UpdateTapSound(washing, elapsed);
			// This keeps running for one extra pass after a wash ends. That pass uses open = 0 to
			// put the lever back to identity and hide the stream, and later frames are then
			// skipped.
			if (washing || basinStream.gameObject.activeSelf || tapLever.localRotation != Quaternion.identity)
			{
				// The tap opens smoothly between 0.47 and 0.67 after the wash starts and closes
				// between 3.67 and 3.89. At elapsed 0.57 the first factor is 0.5 and the second is
				// 1, giving open 0.5 and a 13.5° lever tilt. After 3.89, open is 0 even while the
				// occupant is still set.
				float open = (washing ? (Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.47f, 0.67f, elapsed)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3.67f, 3.89f, elapsed)))) : 0f);
				tapLever.localRotation = Quaternion.Euler(27f * open, 0f, 0f);
				// Below 0.015 the stream is hidden instead of being drawn at a near-zero width.
				bool flowing = open > 0.015f;
				if (basinStream.gameObject.activeSelf != flowing)
				{
					basinStream.gameObject.SetActive(flowing);
				}
				if (flowing)
				{
					// Only X and Z scale with open, so the column thins as the tap closes without
					// getting shorter.
					basinStream.localScale = new Vector3(open, 1f, open);
					// The bead falls from 0.027 to 0.224 below the spout 4.7 times per unit of
					// elapsed and then snaps back. At elapsed 0.1, Repeat gives 0.47, which puts
					// the bead at about 0.12 down.
					streamGlint.localPosition = Vector3.down * Mathf.Lerp(0.027f, 0.224f, Mathf.Repeat(elapsed * 4.7f, 1f));
				}
			}
		}

		/// <summary>
		/// soundedWash holds the HandWashStarted value whose clip has already been started, and -1
		/// means none. When washing stops, playback ends and the marker resets. A new start value
		/// starts the clip once, and only when elapsed is not negative.
		/// </summary>
		private void UpdateTapSound(bool washing, float elapsed)
		{
			if (!washing)
			{
				if (soundedWash >= 0.0)
				{
					tapSound.Stop();
					soundedWash = -1.0;
				}
			}
			else if (!(elapsed < 0f) && soundedWash != plugin.HandWashStarted)
			{
				soundedWash = plugin.HandWashStarted;
				if (washClip == null)
				{
					// The clip is loaded lazily on the first wash and kept for later ones.
					washClip = GymAudio.Load("Washbasin", "Washbasin tap and hand rinse");
				}
				tapSound.Stop();
				// If the wash has already run past the clip's end, the tap stays silent. Otherwise
				// playback seeks to elapsed so that a late update stays in step. At 44100 Hz and
				// elapsed 1.5, the clip starts at sample 66150, clamped to the last sample.
				if (!(elapsed >= washClip.length))
				{
					tapSound.outputAudioMixerGroup = Music.Source.outputAudioMixerGroup;
					tapSound.clip = washClip;
					tapSound.timeSamples = Mathf.Min((int)(elapsed * washClip.frequency), washClip.samples - 1);
					tapSound.Play();
				}
			}
		}

		/// <summary>
		/// index is a Facility value cast to int. The slot is filled by Seat or BuildHandWash.
		/// </summary>
		internal Transform Anchor(int index)
		{
			return anchors[index];
		}

		/// <summary>
		/// Returns the world position of the trigger that Control stored for this facility.
		/// </summary>
		internal Vector3 UsePoint(int index)
		{
			return amenities[index].transform.position;
		}

		/// <summary>
		/// Fixtures stand at floor level (Y 0) and turn only about the vertical axis.
		/// </summary>
		private Transform Fixture(string name, float x, float z, float yaw = 0f)
		{
			Transform fixture = Group(hall, name, new Vector3(x, 0f, z));
			fixture.localRotation = Quaternion.Euler(0f, yaw, 0f);
			return fixture;
		}

		/// <summary>
		/// Stores the trigger in amenities, replacing any earlier one for f. The listener forwards
		/// to plugin.Use only when the interacting player is GymPlugin.LocalPlayer, so other
		/// players' interactions do nothing here.
		/// </summary>
		private void Control(Facility f, Transform parent, Vector3 at, Vector3 size, string pl, string en)
		{
			InteractTrigger trigger = TerminalControl(parent, f.ToString() + " interaction", at, size, pl, en);
			amenities[(int)f] = trigger;
			trigger.onInteract.AddListener(delegate(PlayerControllerB p)
			{
				if (p == GymPlugin.LocalPlayer)
				{
					plugin.Use(f);
				}
			});
		}

		/// <summary>
		/// Creates an InteractTrigger on the InteractableObject layer with the InteractTrigger tag
		/// and a box trigger of the given size. The hover tip is plugin.T of the two strings plus "
		/// [E]". onInteract is replaced with a fresh event, so the listener Control adds afterwards
		/// is the only one on it.
		/// </summary>
		private InteractTrigger TerminalControl(Transform parent, string name, Vector3 at, Vector3 size, string pl, string en)
		{
			GameObject control = Group(parent, name, at).gameObject;
			control.layer = LayerMask.NameToLayer("InteractableObject");
			control.tag = "InteractTrigger";
			BoxCollider box = control.AddComponent<BoxCollider>();
			box.isTrigger = true;
			box.size = size;
			InteractTrigger trigger = control.AddComponent<InteractTrigger>();
			trigger.hoverTip = plugin.T(pl, en) + " [E]";
			trigger.twoHandedItemAllowed = true;
			trigger.interactCooldown = true;
			trigger.cooldownTime = 0.35f;
			trigger.onInteract = new InteractEvent();
			return trigger;
		}

		/// <summary>
		/// side is ±1 and mirrors the cabinet to (±6, 3.12, ±0.65). It is yawed by -78 * side and
		/// pitched 8° downward. The loop builds a large lower driver (size 0.47) and a small upper
		/// one (size 0.22).
		/// </summary>
		private Transform BuildSpeaker(int side)
		{
			Transform speaker = Group(hall, "Quota FM loudspeaker", new Vector3(side * 6, 3.12f, side * 0.65f));
			speaker.localRotation = Quaternion.Euler(8f, -side * 78, 0f);
			Box(speaker, "Wall bracket", new Vector3(0f, 0.59f, 0f), new Vector3(0.095f, 1.16f, 0.14f), steel);
			Box(speaker, "Cabinet", Vector3.zero, new Vector3(0.68f, 1.06f, 0.42f), dark);
			foreach (float y in new float[2] { -0.18f, 0.29f })
			{
				float size = ((y < 0f) ? 0.47f : 0.22f);
				Transform surround = Primitive(speaker, "Woofer surround", PrimitiveType.Cylinder, new Vector3(0f, y, 0.222f), new Vector3(size, 0.024f, size), steel);
				// The cylinder's axis is turned from vertical to forward so the surround faces out
				// of the cabinet front.
				surround.localRotation = Quaternion.Euler(90f, 0f, 0f);
				Transform cone = Primitive(speaker, "Cone", PrimitiveType.Sphere, new Vector3(0f, y, 0.239f), new Vector3(size * 0.81f, size * 0.81f, 0.062f), rubber);
				Box(speaker, "Mesh rib", cone.localPosition + Vector3.forward * 0.035f, new Vector3(size * 0.8f, 0.017f, 0.014f), dark);
			}
			return speaker;
		}

		/// <summary>
		/// The materials are created first because Seat and the later build calls in this method
		/// draw with them. Each annex pile is centred at -47 and is 93 tall, so it spans -93.5 to
		/// -0.5, ending just below the floor slab. Seats at X ±12.25 are yawed ±90° toward the
		/// hall's centre.
		/// </summary>
		private void BuildLounge()
		{
			maple = Mat(new Color(0.56f, 0.33f, 0.15f), 0.03f, 0.42f);
			enamel = Mat(new Color(0.7f, 0.77f, 0.7f), 0.12f, 0.55f);
			leaf = Mat(new Color(0.13f, 0.4f, 0.17f), 0.02f, 0.31f);
			amber = Luminous(new Color(1f, 0.57f, 0.17f), 1.1f);
			Part("Galley floor", 0f, -0.26f, 10.56f, 11.7f, 0.52f, 7.12f, enamel, collider: true);
			foreach (float x in new float[2] { -5.83f, 5.83f })
			{
				Part("Annex side", x, 1.8f, 10.54f, 0.19f, 3.6f, 7.12f, shell, collider: true);
				Part("Annex girder", x, -0.76f, 10.6f, 0.36f, 0.65f, 7.27f, steel);
				Part("Annex pile", x, -47f, 13.65f, 0.57f, 93f, 0.57f, steel);
			}
			Part("Back wall", 0f, 1.8f, 14f, 11.85f, 3.6f, 0.19f, shell, collider: true);
			foreach (float x in new float[2] { -4.28f, 4.28f })
			{
				Part("Promenade lamp housing", x, 2.57f, 14.13f, 0.58f, 0.18f, 0.17f, steel);
				Part("Promenade diffuser", x, 2.49f, 14.2f, 0.46f, 0.045f, 0.12f, porcelain);
				AddLight(new Vector3(x, 2.37f, 14.45f), 650f, 4.6f, fill: false, null);
			}
			Part("Annex roof", 0f, 3.68f, 10.56f, 12.05f, 0.19f, 7.29f, shell, collider: true);
			Part("Bathroom wall", 1.82f, 1.8f, 11.97f, 0.14f, 3.6f, 4f, enamel, collider: true);
			Part("Bathroom return", 1.82f, 1.8f, 7.48f, 0.14f, 3.6f, 0.96f, enamel, collider: true);
			for (int i = -1; i <= 1; i++)
			{
				Part("Galley luminaire", i * 3.72f, 3.53f, 10.72f, 1.8f, 0.07f, 0.14f, porcelain);
				AddLight(new Vector3(i * 3.72f, 3.06f, 10.8f), 1750f, 6f, fill: true, null);
			}
			Transform sign = Part("Staff room sign", 0f, 2.93f, 6.86f, 2.65f, 0.36f, 0.08f, dark);
			Text(sign, plugin.T("ZAPLECZE", "CREW LOUNGE"), new Vector3(0f, 0f, -0.048f), 0.19f, Color.white, false, 2.4f);
			Seat(Facility.StrongmanBench, -12.25f, -3.95f, 90f, 2.15f);
			Seat(Facility.SprinterBench, 12.25f, -3.95f, -90f, 2.15f);
			Seat(Facility.EnduranceBench, -12.25f, 3.95f, 90f, 2.15f);
			Seat(Facility.AcrobatBench, 12.25f, 3.95f, -90f, 2.15f);
			Transform recoveryPoster = Fixture("Recovery poster", -12.6f, 0f, 90f);
			Transform enamelSign = Box(recoveryPoster, "Enamel sign", new Vector3(0f, 2.29f, 0f), new Vector3(2.55f, 1.19f, 0.075f), dark);
			Text(enamelSign, plugin.T("CZAS NA ODDECH", "TAKE A BREATHER"), new Vector3(0f, 0.27f, 0.042f), 0.23f, new Color(1f, 0.72f, 0.29f), true, 2.26f);
			Text(enamelSign, plugin.T("Odpocznij po treningu.\nWrócisz silniejszy.", "Rest after a workout.\nCome back stronger."), new Vector3(0f, -0.16f, 0.042f), 0.29f, Color.white, true, 2.2f);
			Transform bin = Fixture("Waste bin", -12.07f, 1.58f, 0f);
			Primitive(bin, "Galvanized bin", PrimitiveType.Cylinder, new Vector3(0f, 0.36f, 0f), new Vector3(0.53f, 0.36f, 0.53f), steel, collider: true);
			Primitive(bin, "Bin opening", PrimitiveType.Cylinder, new Vector3(0f, 0.73f, 0f), new Vector3(0.42f, 0.012f, 0.42f), dark);
			BuildGalley();
			BuildBathroom();
			BuildPersonalStatTerminal();
			Plant(-5.1f, 7.72f);
			Plant(0.96f, 13.4f);
		}

		/// <summary>
		/// The seat root becomes the facility's anchor. Posts sit 0.07 in from each end (±1.005 for
		/// width 2.15). The rear posts (postZ -0.19) are 1.0 tall so they reach the backrest, and
		/// the front ones are 0.48. The trigger spans the full seat width.
		/// </summary>
		private void Seat(Facility id, float x, float z, float yaw, float width)
		{
			Transform seat = Fixture(id.ToString(), x, z, yaw);
			anchors[(int)id] = seat;
			Box(seat, "Seat", new Vector3(0f, 0.53f, 0f), new Vector3(width, 0.12f, 0.54f), maple, collider: true);
			Box(seat, "Back", new Vector3(0f, 0.91f, -0.26f), new Vector3(width, 0.38f, 0.09f), maple, collider: true);
			foreach (int side in new int[2] { -1, 1 })
			{
				foreach (float postZ in new float[2] { -0.19f, 0.19f })
				{
					Box(seat, "Chair frame", new Vector3(side * (width * 0.5f - 0.07f), (postZ < 0f) ? 0.5f : 0.24f, postZ), new Vector3(0.06f, (postZ < 0f) ? 1f : 0.48f, 0.06f), steel);
				}
			}
			Control(id, seat, new Vector3(0f, 0.72f, 0.13f), new Vector3(width, 0.65f, 0.49f), "Usiądź", "Sit");
		}
	}
}
