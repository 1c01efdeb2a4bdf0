// The prefabs the code loads by name (each car by its CarPrefabName, MenuMusicPrefab), and the ones scenes hold in
// inspector fields (joystick, direction arrow, name bubble, car features), kept as assets under host names.
using System;
using System.Linq;
using UnityEngine;
using Materials = CollisionSoundsService.AllowedMaterials;

public static class Prefabs
{
	public const string Joystick = "host/Joystick", CarDirectionArrow = "host/CarDirectionArrow", NameBubble = "host/NameBubble",
		CarFeatures = "host/CarFeatures", CollisionSoundsService = "host/CollisionSoundsService";

	public static void Register()
	{
		foreach (CarPrefabName car in Enum.GetValues(typeof(CarPrefabName)))
			Reg(car.ToString(), () => Car(car.ToString()));
		Reg("MenuMusicPrefab", () => SceneKit.Add<MenuMusic>("MenuMusic").gameObject);
		Reg(Joystick, () => AnchorLowerLeft(SceneKit.Add<MovableJoystick>("Joystick")).gameObject);
		Reg(CarDirectionArrow, () =>
		{
			var arrow = SceneKit.Add<CarDirectionArrow>("CarDirectionArrow");
			arrow.ArrowTurntable = SceneKit.NewObject("Turntable", arrow.transform).transform;
			arrow.ArrowMesh = Mesh("ArrowMesh", arrow.ArrowTurntable).transform;
			return arrow.gameObject;
		});
		Reg(NameBubble, () =>
		{
			var bubble = SceneKit.Add<NameBubble>("NameBubble");
			bubble.BubbleMeshRenderer = Mesh("Bubble", bubble.transform);
			bubble.FlagImageRenderer = Mesh("Flag", bubble.transform);
			return bubble.gameObject;
		});
		Reg(CarFeatures, CarFeaturesTree);
		Reg(CollisionSoundsService, () =>
		{
			// Silent placeholder clips from a knock to a crash, in rising impact, for every material.
			var service = SceneKit.Add<CollisionSoundsService>("CollisionSoundsService");
			service.Sounds = new[] { 0.25f, 0.5f, 1f }.Select(impact => new global::CollisionSoundsService.Sound
			{
				Impact = impact, Volume = 1f, AudioClip = new AudioClip { name = "Impact" + impact },
				AllowedMaterials = Materials.MetalOrRock | Materials.Wood | Materials.Hollow,
			}).ToArray();
			service.WheelHitGroundClip = new AudioClip { name = "WheelHitGround" };
			return service.gameObject;
		});
	}

	static void Reg(string name, Func<GameObject> build) => EngineHost.RegisterPrefab(name, () => SceneKit.Prefab(build));

	/// <summary>A car as CarScript, CarTypeConfig and CarPainter expect it: a rigidbody with four wheel colliders,
	/// a body mesh container holding a mesh in the paint material, and the probe and shadow children.</summary>
	static GameObject Car(string name)
	{
		GameObject car = SceneKit.NewObject(name);
		var config = car.AddComponent<CarTypeConfig>();
		car.AddComponent<Rigidbody>().mass = 1200f;
		var chassis = car.AddComponent<BoxCollider>();
		chassis.center = BodyCentre;
		chassis.size = BodySize;
		var script = car.AddComponent<CarScript>();
		script.CarFeaturesPrefab = Resources.Load<GameObject>(CarFeatures);
		car.AddComponent<WheelSuspensionPositioner>();
		var painter = car.AddComponent<CarPainter>();
		painter.MaterialToPaint = new Material((Shader)null) { name = "CarPaint" };
		config.BodyMeshesContainer = SceneKit.NewObject("Body", car.transform).transform;
		var body = SceneKit.Add<MeshRenderer>("BodyMesh", config.BodyMeshesContainer, typeof(MeshFilter));
		body.sharedMaterial = painter.MaterialToPaint;
		body.GetComponent<MeshFilter>().sharedMesh = Box(BodyCentre, BodySize);
		config.DeformableMesh = body.GetComponent<MeshFilter>();   // the body dents (Meshinator gives the damage for repair costs)
		config.WheelFL = Wheel("WheelFL", car.transform, -0.8f, 1.3f);
		config.WheelFR = Wheel("WheelFR", car.transform, 0.8f, 1.3f);
		config.WheelBL = Wheel("WheelBL", car.transform, -0.8f, -1.3f);
		config.WheelBR = Wheel("WheelBR", car.transform, 0.8f, -1.3f);
		SceneKit.NewObject("VolumeShadow", car.transform);
		SceneKit.NewObject("ProbeDirectlyAhead", car.transform).transform.localPosition = new Vector3(0f, 0.5f, 2.5f);
		return car;
	}

	/// <summary>A joystick keeps its place from the lower left of its container (MovableJoystick saves it so).</summary>
	public static MovableJoystick AnchorLowerLeft(MovableJoystick joystick)
	{
		var rect = (RectTransform)joystick.transform;
		rect.anchorMin = rect.anchorMax = Vector2.zero;
		return joystick;
	}

	static readonly Vector3 BodyCentre = new Vector3(0f, 0.8f, 0f), BodySize = new Vector3(1.8f, 1.2f, 4.2f);

	/// <summary>A blank box: its eight corners, two triangles a face.</summary>
	static Mesh Box(Vector3 centre, Vector3 size)
	{
		var corners = new Vector3[8];
		for (int i = 0; i < 8; i++)
			corners[i] = centre + Vector3.Scale(size / 2f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
		return new Mesh { vertices = corners, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
	}

	/// <summary>A blank unit quad drawn with a blank material.</summary>
	public static MeshRenderer Mesh(string name, Transform parent)
	{
		var renderer = SceneKit.Add<MeshRenderer>(name, parent, typeof(MeshFilter));
		renderer.GetComponent<MeshFilter>().sharedMesh = new Mesh
		{
			vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) },
			triangles = new[] { 0, 2, 1, 0, 3, 2 },
		};
		renderer.sharedMaterial = new Material((Shader)null);
		return renderer;
	}

	static WheelCollider Wheel(string name, Transform car, float x, float z)
	{
		var wheel = SceneKit.Add<WheelCollider>(name, car);
		wheel.transform.localPosition = new Vector3(x, 0.35f, z);
		var mesh = SceneKit.Add<MeshFilter>("WheelMesh", wheel.transform, typeof(MeshRenderer));
		mesh.sharedMesh = new Mesh();
		return wheel;
	}

	/// <summary>What CarScript copies onto each car: its audio sources (tyres, engine, collisions) and the smoke
	/// emitter it puts on each wheel.</summary>
	static GameObject CarFeaturesTree()
	{
		GameObject features = SceneKit.NewObject("CarFeatures");
		Transform audio = SceneKit.NewObject("AudioSources", features.transform).transform;
		foreach (string loop in new[] { "GravelScrape", "TyreSqueal", "TyresDrivingSlow", "TyresDrivingFast" })
			SceneKit.Add<AudioSource>(loop, audio);
		var engine = SceneKit.Add<EngineMixer>("Engine", audio);
		engine.EngineLoops = new[] { SceneKit.Add<AudioSource>("EngineLow", engine.transform), SceneKit.Add<AudioSource>("EngineHigh", engine.transform) };
		engine.RecordedRpms = new[] { 2500f, 6000f };
		SceneKit.Add<CollisionSounds>("CollisionSounds", audio).CollisionSoundsServicePrefab =
			Resources.Load<GameObject>(CollisionSoundsService).GetComponent<CollisionSoundsService>();
		SceneKit.Add<ParticleSystem>("SmokeEmitter", features.transform);
		return features;
	}
}
