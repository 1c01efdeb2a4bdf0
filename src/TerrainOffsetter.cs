/*
 * At start, raises or lowers terrain heights by blending per-layer offsets according to how much
 * of each texture layer is painted there. Splat amounts come from a custom material's _ControlTex
 * when present, otherwise from the terrain's own alphamaps, behind a small interface. The adjusted
 * heights go into a new TerrainData that replaces the terrain's only when ApplyToMesh is set;
 * Revert puts the saved original back on both the terrain and its collider.
 */
using UnityEngine;
using System;

[RequireComponent(typeof(Terrain))]
public class TerrainOffsetter : MonoBehaviour
{
	public float Splat0Offset = 0;
	public float Splat1Offset = 0;
	public float Splat2Offset = 0;
	public float Splat3Offset = 0;
	public float Splat0Bias = 0;
	public float Splat0Multiplier = 1;
	public float Exponent = 2;

	public bool ApplyToMesh = false;

	TerrainData origTerrainData;

	void Start()
	{
		var unityTerrain = GetComponent<Terrain>();
		origTerrainData = unityTerrain.terrainData;
		var terrainHeights = origTerrainData.GetHeights(0, 0, origTerrainData.heightmapWidth, origTerrainData.heightmapHeight);
		var controlTexture = GetControlTexture(GetComponent<Terrain>());

		// Only layer 0 gets a bias and multiplier; the other layers pass through unchanged before
		// the exponent.
		float[] splatOffsets = { Splat0Offset, Splat1Offset, Splat2Offset, Splat3Offset };
		float[] splatMultipliers = { Splat0Multiplier, 1, 1, 1 };
		float[] splatBiases = { Splat0Bias, 0, 0, 0 };

		var srcSplatAmounts = new float[controlTexture.NumChannels];
		// Offsets are in heightmap steps: with resolution 513, an offset of 10 adds 10 / 513 ≈
		// 0.0195 to the normalized height.
		var unitInUnityDistanceUnits = 1.0f / origTerrainData.heightmapResolution;

		for (int y = 0; y < origTerrainData.heightmapHeight; y++)
		{
			for (int x = 0; x < origTerrainData.heightmapWidth; x++)
			{
				var norm = 0f;
				for (int i = 0; i < controlTexture.NumChannels; i++)
				{
					var splat = controlTexture.GetSplatAmountZeroToOne((float)x / origTerrainData.heightmapWidth, (float)y / origTerrainData.heightmapHeight, i);
					splat = Mathf.Max(0, (splat + splatBiases[i]) * splatMultipliers[i]);
					// Raising to Exponent sharpens dominance: with Exponent 2, amounts 0.6 and 0.4
					// become 0.36 and 0.16, normalizing to weights of about 0.69 and 0.31.
					srcSplatAmounts[i] = Mathf.Pow(splat, Exponent);
					norm += srcSplatAmounts[i];
				}
				// Where every weight is zero the height is left unchanged, avoiding division by
				// zero.
				if (norm > 0f)
				{
					for (int i = 0; i < controlTexture.NumChannels; i++)
					{
						var splatWeight = srcSplatAmounts[i] / norm;
						terrainHeights[y, x] += splatWeight * splatOffsets[i] * unitInUnityDistanceUnits;
					}
				}
			}
		}

		// A new TerrainData leaves origTerrainData untouched so Revert can restore it.
		var newTerrainData = new TerrainData();
		newTerrainData.heightmapResolution = origTerrainData.heightmapResolution;
		newTerrainData.size = origTerrainData.size;
		newTerrainData.SetHeights(0, 0, terrainHeights);
		if (ApplyToMesh)
		{
			unityTerrain.terrainData = newTerrainData;
		}
	}

	[ContextMenu("RevertToOriginal")]
	public void Revert()
	{
		GetComponent<Terrain>().terrainData = origTerrainData;
		GetComponent<TerrainCollider>().terrainData = origTerrainData;
	}

	private IControlTexture GetControlTexture(Terrain terrain)
	{
		if (terrain.materialType == Terrain.MaterialType.Custom)
		{
			var terrainMaterial = terrain.materialTemplate;
			if (terrainMaterial.HasProperty("_ControlTex"))
			{
				var controlTextureObject = terrainMaterial.GetTexture("_ControlTex");
				var controlTexture2D = controlTextureObject as Texture2D;
				if (controlTexture2D != null)
				{
					return new ImageControlTexture(controlTexture2D);
				}
			}
		}
		return new NativeTerrainDataControlTexture(terrain.terrainData);
	}

	private interface IControlTexture
	{
		int NumChannels { get; }
		float GetSplatAmountZeroToOne(float xProportion, float yProportion, int channel);
	}

	private class NativeTerrainDataControlTexture : IControlTexture
	{
		TerrainData terrainData;
		float[,,] alphaMaps;

		public NativeTerrainDataControlTexture(TerrainData terrainData)
		{
			this.terrainData = terrainData;
			this.alphaMaps = terrainData.GetAlphamaps(0, 0, terrainData.alphamapWidth, terrainData.alphamapHeight);
		}

		public int NumChannels
		{
			get
			{
				return terrainData.alphamapLayers;
			}
		}

		public float GetSplatAmountZeroToOne(float xProportion, float yProportion, int channel)
		{
			// Nearest lookup by truncation; the fractions passed in stay below 1, so the indices
			// stay in range.
			return alphaMaps[(int)(yProportion * terrainData.alphamapHeight), (int)(xProportion * terrainData.alphamapWidth), channel];
		}
	}

	private class ImageControlTexture : IControlTexture
	{
		readonly Texture2D controlTexture2D;
		public ImageControlTexture(Texture2D controlTexture2D)
		{
			this.controlTexture2D = controlTexture2D;
		}

		public int NumChannels
		{
			get
			{
				return 4;
			}
		}

		public float GetSplatAmountZeroToOne(float xProportion, float yProportion, int channel)
		{
			var controlColor = controlTexture2D.GetPixelBilinear(xProportion, yProportion);
			switch (channel)
			{
				case 0:
					return controlColor.r;
				case 1:
					return controlColor.g;
				case 2:
					return controlColor.b;
				case 3:
					// The fourth weight uses inverted alpha, so fully opaque alpha gives zero
					// weight.
					return 1 - controlColor.a;
				default:
					throw new System.IndexOutOfRangeException("This control texture has " + NumChannels + " channels. You asked for channel " + channel);
			}
		}
	}
}
