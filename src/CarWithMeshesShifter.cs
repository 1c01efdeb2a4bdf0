using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Wraps one of the menu's selectable cars so that the car carousel can show it beside the scene's
/// driving player car. Every shown car is laid out relative to the player car, in the player car's
/// own frame: the player car keeps driving and only its meshes are shifted; any other car is moved
/// bodily onto the player car's pose plus the shift, keeping pace with it. With a zero shift, a car
/// lands exactly where the player car is, which is how a newly chosen car takes over seamlessly.
/// </summary>
public class CarWithMeshesShifter
{
	private readonly SceneSetup sceneSetup;
	private readonly Transform carTransform;
	private readonly Rigidbody carRigidbody;
	/// <summary>
	/// The car's topmost mesh-carrying transforms, and the shift (in the car's own frame) currently
	/// applied to them.
	/// </summary>
	private readonly Transform[] meshTransforms;
	private Vector3 appliedLocalMeshShift;

	public CarWithMeshesShifter(CarScript car, SceneSetup sceneSetup)
	{
		Car = car;
		CarPainter = car.GetComponent<CarPainter>();
		this.sceneSetup = sceneSetup;
		carTransform = car.transform;
		carRigidbody = car.GetComponent<Rigidbody>();
		meshTransforms = FindTopmostMeshTransforms(carTransform);
	}

	public CarScript Car { get; private set; }

	public CarPainter CarPainter { get; private set; }

	public bool IsUnlocked { get; set; }

	/// <summary>
	/// Where to show this car, in the scene player car's frame; e.g. Vector3.right * 4 shows it 4 m
	/// to the player car's right. Applied by RunPerFrameUpdate.
	/// </summary>
	public Vector3 MeshShiftRelativeToScenePlayerCar { get; set; }

	public void RunPerFrameUpdate()
	{
		var playerCar = sceneSetup.PlayerCar;
		if (playerCar == Car)
		{
			SetLocalMeshShift(MeshShiftRelativeToScenePlayerCar);
		}
		else
		{
			// The body itself follows the player car, so its meshes sit unshifted on it.
			SetLocalMeshShift(Vector3.zero);
			var playerTransform = playerCar.transform;
			carTransform.rotation = playerTransform.rotation;
			carTransform.position = playerTransform.TransformPoint(MeshShiftRelativeToScenePlayerCar);
			var playerRigidbody = playerCar.GetComponent<Rigidbody>();
			carRigidbody.velocity = playerRigidbody.velocity;
			carRigidbody.angularVelocity = playerRigidbody.angularVelocity;
		}
	}

	private void SetLocalMeshShift(Vector3 localShift)
	{
		var delta = localShift - appliedLocalMeshShift;
		if (delta == Vector3.zero)
			return;

		var worldDelta = carTransform.TransformVector(delta);
		for (int i = 0; i < meshTransforms.Length; i++)
		{
			var meshTransform = meshTransforms[i];
			meshTransform.localPosition += meshTransform.parent.InverseTransformVector(worldDelta);
		}
		appliedLocalMeshShift = localShift;
	}

	/// <summary>
	/// Mesh renderers below the car root whose ancestors (below the root) carry no mesh renderer
	/// themselves, so each mesh is moved exactly once, along with any child meshes.
	/// </summary>
	private static Transform[] FindTopmostMeshTransforms(Transform root)
	{
		var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
		var result = new List<Transform>();
		for (int i = 0; i < renderers.Length; i++)
		{
			var candidate = renderers[i].transform;
			if (candidate == root)
				continue;
			var hasMeshAncestor = false;
			for (var parent = candidate.parent; parent != root; parent = parent.parent)
			{
				if (parent.GetComponent<MeshRenderer>() != null)
				{
					hasMeshAncestor = true;
					break;
				}
			}
			if (!hasMeshAncestor)
				result.Add(candidate);
		}
		return result.ToArray();
	}
}
