/*
 * Applies a CarPaintStyle's color, specular and reflection values to a car's body meshes through a
 * MaterialPropertyBlock, so renderers that share one material can each show a different paint.
 * Start calls UpdateMeshColor, which does work only when PaintStyle differs from the last style it
 * applied, and then RefreshMaterialPropertyBlock builds one block and sets it on the
 * body-container MeshRenderers whose shared material name matches MaterialToPaint. The static
 * AddPaintStyleProperties overloads write the same style values into either a block or a Material
 * through a small wrapper struct. The reflection texture is read from the skybox once and then
 * kept in a field.
 */
using System;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(CarTypeConfig)), ExecuteInEditMode]
public class CarPainter : MonoBehaviour
{
    private SceneSetup SceneSetup
    {
        get
        {
            if (sceneSetup == null)
            {
                sceneSetup = FindObjectOfType<SceneSetup>();
            }
            return sceneSetup;
        }
    }

    public Material MaterialToPaint;

    public CarPaintStyle PaintStyle;

    public Texture DiffuseTexture;

    public Texture MaterialMapTexture;

    private Texture reflectionTexture;

    /// <summary>
    /// If empty, we look for the main camera.
    /// </summary>
    public Camera RenderCamera;

    private SceneSetup sceneSetup;
    /// <summary>
    /// Null until the first application, so the first UpdateMeshColor call always paints; the
    /// comparison uses CarPaintStyle.Equals, which also checks name, display name, SKU and price,
    /// not only the look.
    /// </summary>
    private CarPaintStyle? _lastAppliedPaintStyle = null;

    private void Start()
    {
        UpdateMeshColor();
    }

    /// <summary>
    /// Swaps in new car paint materials
    /// </summary>
    public void UpdateMeshColor()
    {
        // Editing PaintStyle later has no visible effect until UpdateMeshColor is called again.
        if (_lastAppliedPaintStyle == null || !_lastAppliedPaintStyle.Equals(PaintStyle))
        {
            _lastAppliedPaintStyle = PaintStyle;
            RefreshMaterialPropertyBlock(blank: false);
        }
    }

    /// <summary>
    /// With blank set to true, an empty block is set, so matching renderers fall back to the shared
    /// material's own values. Returns quietly when the CarTypeConfig has no body mesh container.
    /// </summary>
    public void RefreshMaterialPropertyBlock(bool blank)
    {
        var meshParent = GetComponent<CarTypeConfig>().BodyMeshesContainer;
        if (meshParent == null)
        {
            return;
        }
        var paintStyleBlock = blank ? new MaterialPropertyBlock() : GetMaterialPropertyBlockForPaintStyle(PaintStyle);
        var meshRenderers = meshParent.FindComponentsInChildrenEvenIfDisabled<MeshRenderer>();

        for (int i = 0; i < meshRenderers.Count; i++)
        {
            var meshRenderer = meshRenderers[i];

            // Matching is by material name, so only renderers whose shared material has exactly
            // MaterialToPaint's name get the block.
            if (meshRenderer.sharedMaterial.name == MaterialToPaint.name)
            {
                meshRenderer.SetPropertyBlock(paintStyleBlock);
            }
        }
    }

    /// <summary>
    /// Build a property block with the right values. They aren't applied to the material, so you can share the material, for juicy performance improvements.
    /// </summary>
    private MaterialPropertyBlock GetMaterialPropertyBlockForPaintStyle(CarPaintStyle paintStyle)
    {
        var block = new MaterialPropertyBlock();

        if (DiffuseTexture != null)
        {
            block.SetTexture("_DiffuseTex", DiffuseTexture);
        }

        if (MaterialMapTexture != null)
        {
            block.SetTexture("_SpecMapTex", MaterialMapTexture);
        }

        // Looked up once, then reused: later skybox changes are not picked up. A Skybox component
        // on RenderCamera, or on Camera.main when RenderCamera is unset, takes priority over
        // RenderSettings.skybox.
        if (reflectionTexture == null)
        {
            var cameraSkybox = (RenderCamera != null ? RenderCamera : Camera.main).GetComponent<Skybox>();
            var skyboxMaterial = cameraSkybox != null ? cameraSkybox.material : RenderSettings.skybox;
            
            // Fetch the reflection texture to use from the skybox
            // It's easier than calculating it ourself (which requires the old complicated cube-sphere position matrix calculations...)
            reflectionTexture = skyboxMaterial.GetTexture("_Tex");
        }

        block.SetTexture("_ReflectionTex", reflectionTexture);
        
        AddPaintStyleProperties(paintStyle, block);
        return block;
    }

    public static void AddPaintStyleProperties(CarPaintStyle paintStyle, MaterialPropertyBlock block)
    {
        AddPaintStyleProperties(paintStyle, new MaterialOrMaterialPropertyBlock(block));
    }

    public static void AddPaintStyleProperties(CarPaintStyle paintStyle, Material material)
    {
        AddPaintStyleProperties(paintStyle, new MaterialOrMaterialPropertyBlock(material));
    }

    private static void AddPaintStyleProperties(CarPaintStyle paintStyle, MaterialOrMaterialPropertyBlock target)
    {
        // Example: Magnet's #C30202 parses to about (0.765, 0.008, 0.008), which is sent as about
        // (-0.235, -0.992, -0.992); alpha is left unchanged.
        target.SetColor("_BodyBaseColorMinusOne", AddToRGB(paintStyle.BodyColor, -1)); // See the notes on xray_carbody.cginc for why this is -1.
        target.SetFloat("_BodyReflectionStrength", paintStyle.BodyReflectionStrength);
        target.SetFloat("_BodySpecularExponent", paintStyle.BodySpecularExponent);
        target.SetFloat("_BodySpecularStrength", paintStyle.BodySpecularStrength);
        // The specular color is the body color scaled so that its brightest channel is 1. For
        // Magnet this is about (1, 0.010, 0.010), which is sent as about (0, -0.990, -0.990).
        target.SetColor("_BodySpecularColorMinusOne", AddToRGB(PureHueSaturation(paintStyle.BodyColor), -1));
    }

    private static Color AddToRGB(Color col, float val)
    {
        return new Color(col.r + val, col.g + val, col.b + val, col.a);
    }

    /// <summary>
    /// Returns a colour using the same hue and saturation if possible, but where the largest colour
    /// channel is 1.
    /// </summary>
    private static Color PureHueSaturation(Color col)
    {
        float max = Mathf.Max(Mathf.Max(col.r, col.g), col.b);
        // Dividing by a near-zero maximum would inflate tiny channels. For example, Panther's
        // #000000 gives white, which is sent as (0, 0, 0) after the minus one.
        if (max < 0.001f)
        {
            // Black is black no matter the hue.
            return Color.white;
        }
        return new Color(col.r/max, col.g/max, col.b/max, 1);
    }

    /// <summary>
    /// Because MaterialPropertyBlock doesn't derive from IMaterial, sadly...
    /// </summary>
    private struct MaterialOrMaterialPropertyBlock
    {
        private Material material;
        private MaterialPropertyBlock block;

        public MaterialOrMaterialPropertyBlock(Material material)
        {
            this.material = material;
            block = null;
        }

        public MaterialOrMaterialPropertyBlock(MaterialPropertyBlock block)
        {
            this.block = block;
            material = null;
        }

        public void SetColor(string propertyName, Color value)
        {
            if (material != null)
            {
                material.SetColor(propertyName, value);
            }
            else if (block != null)
            {
                block.SetColor(propertyName, value);
            }
            else
            {
                throw new InvalidOperationException("No target specified");
            }
        }

        public void SetFloat(string propertyName, float value)
        {
            if (material != null)
            {
                material.SetFloat(propertyName, value);
            }
            else if (block != null)
            {
                block.SetFloat(propertyName, value);
            }
            else
            {
                throw new InvalidOperationException("No target specified");
            }
        }
    }
}
