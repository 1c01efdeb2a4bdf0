/*
 * Replaces materials on a transform's mesh renderers with copies that have the SCREENDOOR_HALF
 * shader keyword enabled, but only on renderers MeshTransparencyManager reports as screendoorable.
 * Copies are cached per original material, so renderers that shared a material end up sharing one
 * ghosted copy.
 */
using System.Collections.Generic;
using UnityEngine;

public class GhostedMaterialManager : MonoBehaviour
{
    private bool initialised;
    private Dictionary<Material, Material> originalMaterialToGhostedEquivalent;

    void EnsureInitialised()
    {
        if (!initialised)
        {
            initialised = true;
            originalMaterialToGhostedEquivalent = new Dictionary<Material, Material>();
        }
    }

    public void MakeGhosted(Transform transform)
    {
        EnsureInitialised();
        var meshRenderersInSelfAndDescendants = transform.GetComponentsInChildren<MeshRenderer>();
        for (var i = 0; i < meshRenderersInSelfAndDescendants.Length; i++)
        {
            if (MeshTransparencyManager.HasScreendoorableMaterial(meshRenderersInSelfAndDescendants[i]))
            {
                MakeMeshRendererGhosted(meshRenderersInSelfAndDescendants[i]);
            }
        }
    }

    private void MakeMeshRendererGhosted(MeshRenderer meshRenderer)
    {
        meshRenderer.sharedMaterial = GetOrCreateGhostedEquivalent(meshRenderer.sharedMaterial);
    }

    private Material GetOrCreateGhostedEquivalent(Material originalMaterial)
    {
        if (!originalMaterialToGhostedEquivalent.ContainsKey(originalMaterial))
        {
            // The copy takes the original's shader and properties, and only the copy gets the
            // keyword, so other objects using the original material are left unchanged.
            var ghostedEquivalent = new Material(originalMaterial);
            ghostedEquivalent.EnableKeyword("SCREENDOOR_HALF");
            originalMaterialToGhostedEquivalent.Add(originalMaterial, ghostedEquivalent);
        }

        return originalMaterialToGhostedEquivalent[originalMaterial];
    }
}
