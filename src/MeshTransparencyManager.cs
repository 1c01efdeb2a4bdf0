/*
 * Fades a set of mesh renderers through a screen-door shader by swapping their shared materials
 * for private copies while alpha is below 1. The constructor keeps only renderers whose shared
 * material carries the SupportsScreendoorEffect tag, remembers each renderer's original material,
 * and makes one copy per distinct shared material. SetAlpha moves renderers onto the copies when
 * alpha leaves 1 and back to the originals when it returns to 1, writing alpha into every copy.
 * SetShaderMode switches the shader keywords on the copies.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class MeshTransparencyManager {

	public enum ShaderMode
	{
		Alpha,
		AlphaPlusHalf
	}

	private const string SupportsScreendoorEffectShaderTag = "SupportsScreendoorEffect";
	private const string SupportsScreendoorEffectShaderTagValue = "Yes";

	private float previousAlpha;

	private MeshRenderer[] meshRenderers;
	private Dictionary<MeshRenderer, Material> originalSharedMaterials;
	private Dictionary<Material, Material> sharedMaterialToPrivateCopy;
	private List<Material> privateCopiesOfMaterials;
	private ShaderMode shaderMode;

	public MeshTransparencyManager(params MeshRenderer[] possiblyScreendoorEnabledMeshRenderers) {
		List<MeshRenderer> meshRenderers = new List<MeshRenderer>();
		for (int i = 0; i < possiblyScreendoorEnabledMeshRenderers.Length; i++) {
			MeshRenderer meshRenderer = possiblyScreendoorEnabledMeshRenderers[i];
			if (HasScreendoorableMaterial(meshRenderer)) {
				meshRenderers.Add(meshRenderer);
			}
		}
		this.meshRenderers = meshRenderers.ToArray();

		// Starting at 1 matches renderers still using their shared materials, so the first
		// SetAlpha below 1 performs the swap.
		this.previousAlpha = 1;


		originalSharedMaterials = new Dictionary<MeshRenderer, Material> ();
		sharedMaterialToPrivateCopy = new Dictionary<Material, Material>();
		privateCopiesOfMaterials = new List<Material>();
		
		for (int i = 0; i < this.meshRenderers.Length; i++) {
			Material material = this.meshRenderers[i].sharedMaterial;
			originalSharedMaterials.Add(this.meshRenderers[i], material);

			// Renderers with the same material share one copy, so a single SetFloat per copy
			// updates all of them.
			if (!sharedMaterialToPrivateCopy.ContainsKey(material)) {
				Material materialCopy = new Material(material);
				// Copies start in Alpha mode unless SetShaderMode ran earlier, since Alpha is the
				// enum's zero value.
				ApplyShaderMode(materialCopy);
				sharedMaterialToPrivateCopy.Add(material, materialCopy);

				privateCopiesOfMaterials.Add(materialCopy);
			}
		}
	}

	public static bool HasScreendoorableMaterial(Renderer renderer)
	{
		Material material = renderer.sharedMaterial;
		return material != null && material.GetTag (SupportsScreendoorEffectShaderTag, false) == SupportsScreendoorEffectShaderTagValue;
	}

	public void SetShaderMode(ShaderMode shaderMode)
	{
		this.shaderMode = shaderMode;

		foreach (var material in privateCopiesOfMaterials) {
			ApplyShaderMode(material);
		}
	}

	private void ApplyShaderMode(Material material)
	{
		switch (shaderMode) {
		case ShaderMode.Alpha:
			material.DisableKeyword("SCREENDOOR_ALPHA_PLUS_HALF");
			material.EnableKeyword("SCREENDOOR_ALPHA");
			break;
		case ShaderMode.AlphaPlusHalf:
			material.DisableKeyword("SCREENDOOR_ALPHA");
			material.EnableKeyword("SCREENDOOR_ALPHA_PLUS_HALF");
			break;
		default:
			throw new ArgumentException("Unknown shader mode: " + shaderMode);
		}
	}

	public void SetAlpha(float alpha)
	{
		// Repeating the same alpha does nothing, e.g. two SetAlpha(0.5) calls touch the materials
		// once.
		if (alpha == previousAlpha) { return; }

		if (alpha == 1) {
			// Return to the shared materials
			for (int i = 0; i < meshRenderers.Length; i++) {
				meshRenderers[i].material = originalSharedMaterials[meshRenderers[i]];
			}

		} else {
			// Must switch to the private copy before we start changing this,
			// otherwise we'll change the fixed car and the ghosts
			if (previousAlpha == 1) {
				for (int i = 0; i < meshRenderers.Length; i++) {
					Material originalSharedMaterial = originalSharedMaterials[meshRenderers[i]];
					meshRenderers[i].material = sharedMaterialToPrivateCopy[originalSharedMaterial];
				}
			}

			for (int i = 0; i < privateCopiesOfMaterials.Count; i++) {
				privateCopiesOfMaterials[i].SetFloat ("_ScreendoorAlpha", alpha);
			}
		}

		this.previousAlpha = alpha;
	}
}
