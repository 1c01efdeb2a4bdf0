/*
 * Draws a camera-facing label bubble, with an optional flag image, above a target object and fades
 * it in and out. Init sets the text, builds the flag's material, UVs and quad, and widens the
 * bubble mesh to fit. SetTargetVisibility sets the fade target and re-enables the component.
 * Update then keeps the bubble facing the camera at a constant apparent size and steps alpha
 * toward the target. Once fully faded out, the component switches off its renderers and itself, so
 * Update stops running until visibility is requested again.
 */
using UnityEngine;

public class NameBubble : MonoBehaviour
{
	/// <summary>
	/// Scale per unit of distance along the camera's forward axis; at 40 units the bubble's scale
	/// is 1.
	/// </summary>
	const float NameBubbleSize = 0.025f;
	const float OriginalBubbleMeshWidthInWorldUnits = 5f;
	const float HorizontalPaddingInWorldUnits = 0.6f;
	const float HorizontalPaddingBetweenFlagAndTextInWorldUnits = 0.65f;
	/// <summary>
	/// At 3 per second, a full fade from 0 to 1 takes a third of a second.
	/// </summary>
	const float FadeAmountPerSec = 3f;

	public MeshRenderer BubbleMeshRenderer;
	public MeshRenderer TextMeshRenderer;
	public TMPro.TextMeshPro TextMesh;
	public MeshRenderer FlagImageRenderer;
	public Shader OpaqueFlagShader;

	private Mesh bubbleMesh;
	private Transform targetObject;
	private Transform thisTransform;
	private Transform cameraTransform;
	private Transform textMeshTransform;
	private Transform flagTransform;
	private Vector3 handleOffsetBeforeTransform;
	private Vector3 handleOffsetAfterTransform;
	private MirrorCamera mirrorCamera;
	float flagWidthWorldUnits;
	private float currentAlpha;
	private float targetAlpha;
	private Color32 textFullyVisibleColor;
	private Color[] bubbleVertexColors;
	private Mesh flagMesh;
	private Color[] flagVertexColors;

	private bool previousFrameWasTransparent;
	private Vector3 forwardDirection;
	private static Material FlagImageSharedAtlasMaterialTransparent;
	private static Material FlagImageSharedAtlasMaterialOpaque;

	public void Init(Transform targetObject, Camera gameCamera, string labelText, Sprite flagImage, Vector3 handleOffsetBeforeTransform, Vector3 handleOffsetAfterTransform)
	{
		this.targetObject = targetObject;
		thisTransform = transform;
		cameraTransform = gameCamera.transform;
		mirrorCamera = gameCamera.GetComponent<MirrorCamera>();

		TextMesh.text = labelText;
		textMeshTransform = TextMesh.transform;
		this.handleOffsetBeforeTransform = handleOffsetBeforeTransform;
		this.handleOffsetAfterTransform = handleOffsetAfterTransform;

		bubbleMesh = BubbleMeshRenderer.GetComponent<MeshFilter>().mesh;
		// One colour array is reused on every alpha update instead of being allocated each time.
		this.bubbleVertexColors = new Color[bubbleMesh.vertices.Length];
		textFullyVisibleColor = TextMesh.color;

		flagTransform = FlagImageRenderer.transform;
		if (flagImage != null)
		{
			// The shared materials are created once, from the first flag sprite's texture. Later
			// bubbles reuse that texture, so their sprites' UVs are only correct if they come from
			// the same texture.
			if (FlagImageSharedAtlasMaterialTransparent == null)
			{
				FlagImageSharedAtlasMaterialTransparent = new Material(FlagImageRenderer.sharedMaterial);
				FlagImageSharedAtlasMaterialTransparent.mainTexture = flagImage.texture;
				FlagImageSharedAtlasMaterialOpaque = new Material(FlagImageSharedAtlasMaterialTransparent);
				FlagImageSharedAtlasMaterialOpaque.shader = this.OpaqueFlagShader;
			}
			FlagImageRenderer.material = FlagImageSharedAtlasMaterialOpaque;

			flagMesh = FlagImageRenderer.GetComponent<MeshFilter>().mesh;

			// Texture UV coords
			Vector2 spriteUvMin = new Vector2(flagImage.textureRect.xMin / flagImage.texture.width, flagImage.textureRect.yMin / flagImage.texture.height);
			Vector2 spriteUvMax = new Vector2(flagImage.textureRect.xMax / flagImage.texture.width, flagImage.textureRect.yMax / flagImage.texture.height);
			flagMesh.uv = new Vector2[] { spriteUvMin, new Vector2(spriteUvMax.x, spriteUvMin.y), spriteUvMax, new Vector2(spriteUvMin.x, spriteUvMax.y) };

			// 4 vertices
			float originalWidth = flagMesh.vertices[1].x - flagMesh.vertices[0].x;
			float originalHeight = flagMesh.vertices[1].y - flagMesh.vertices[0].y;
			float originalSurfaceArea = (originalWidth * originalHeight);
			float aspectRatio = flagImage.textureRect.width / flagImage.textureRect.height;
			// Keeps the quad's area and matches the sprite's aspect ratio: with area 4 and aspect
			// 2, the height is √2 ≈ 1.41 and the width ≈ 2.83.
			float adjustedHeight = Mathf.Sqrt(originalSurfaceArea / aspectRatio);
			float adjustedWidth = originalSurfaceArea / adjustedHeight;
			const float smallScalingToMakeFit = 2f;
			// Halving gives half-extents around the origin, so the full quad measures
			// adjustedWidth by adjustedHeight.
			flagMesh.vertices = new Vector3[] { new Vector3(-adjustedWidth, -adjustedHeight, 0f) / smallScalingToMakeFit, new Vector3(adjustedWidth, -adjustedHeight, 0f) / smallScalingToMakeFit, new Vector3(adjustedWidth, adjustedHeight, 0f) / smallScalingToMakeFit, new Vector3(-adjustedWidth, adjustedHeight, 0f) / smallScalingToMakeFit };
			flagMesh.triangles = new int[] { 0, 2, 1, 0, 3, 2 };

			this.flagWidthWorldUnits = adjustedWidth;
			this.flagVertexColors = new Color[flagMesh.vertices.Length];

			// Shifts the text right by half the flag width to make room for the flag on its left.
			textMeshTransform.localPosition += Vector3.right * (flagWidthWorldUnits / 2);
		}
		else
		{
			flagWidthWorldUnits = 0f;
		}

		ResizeToMatchText();
	}

	public void SetTargetVisibility(bool shouldBeVisible)
	{
		// Re-enabling on any change, including a change to hidden, lets Update run the fade-out
		// before it disables everything again.
		int newTargetAlpha = shouldBeVisible ? 1 : 0;
		if (newTargetAlpha != targetAlpha)
		{
			targetAlpha = newTargetAlpha;
			SetAllEnablementInstant(true);
		}
	}
	
	public Vector3 GetCurrentTextMeshCentre()
	{
		UpdatePosition();		
		return textMeshTransform.position;
	}
	
	private void Update()
	{
		// When fully hidden, alpha is written once more and then the component disables itself,
		// which stops further Update calls.
		if (currentAlpha == 0f && targetAlpha == 0f)
		{
			UpdateAlpha();
			SetAllEnablementInstant(false);
		}
		else
		{
			UpdatePosition();
			
			if (currentAlpha != targetAlpha)
			{
				// Because the target is exactly 0 or 1, Clamp01 lands exactly on it, so the
				// inequality check above ends the fade.
				currentAlpha = Mathf.Clamp01(currentAlpha + (Mathf.Sign(targetAlpha - currentAlpha) * FadeAmountPerSec * Time.deltaTime));
				UpdateAlpha();
			}
		}
	}

	private void UpdatePosition()
	{
		// The bubble faces along the camera's rotation of forwardDirection, so in rear-view mode
		// it turns to face backwards.
		thisTransform.LookAt(thisTransform.position + (cameraTransform.rotation * forwardDirection), Vector3.up);
		Vector3 relativePosition = thisTransform.position - cameraTransform.position;
		float distanceInDirectionOfCameraForward = Vector3.Dot(cameraTransform.forward, relativePosition);
		// Scale grows linearly with depth, which keeps the on-screen size constant.
		float worldSpotSizeRequired = distanceInDirectionOfCameraForward * NameBubbleSize;
		thisTransform.localScale = new Vector3(worldSpotSizeRequired, worldSpotSizeRequired, worldSpotSizeRequired);

		// The after-transform offset is treated as a world-space vector and turned into the
		// target's local space, so it keeps its world direction whichever way the target rotates.
		thisTransform.localPosition = handleOffsetBeforeTransform + targetObject.InverseTransformVector(handleOffsetAfterTransform);
	}

	private void UpdateAlpha()
	{
		// Text
		TextMesh.color = new Color32(textFullyVisibleColor.r, textFullyVisibleColor.g, textFullyVisibleColor.b, (byte)(textFullyVisibleColor.a * currentAlpha));
		
		Color[] newBubbleColors = this.bubbleVertexColors;
		Color newAlphaColor = new Color(1f, 1f, 1f, currentAlpha);
		for (int i = newBubbleColors.Length - 1; i >= 0; i--)
		{
			newBubbleColors[i] = newAlphaColor;
		}
		bubbleMesh.colors = newBubbleColors;

		if (flagMesh != null)
		{
			for (int i = flagVertexColors.Length - 1; i >= 0; i--)
			{
				flagVertexColors[i] = newAlphaColor;
			}
			flagMesh.colors = flagVertexColors;
		}

		// The opaque flag material is used only at full alpha. The transparent one is swapped in
		// only on a change, because the first fade from 0 switches away from the opaque material
		// set in Init.
		bool isTransparent = (currentAlpha < 1);
		if (isTransparent != previousFrameWasTransparent)
		{
			previousFrameWasTransparent = isTransparent;
			FlagImageRenderer.material = isTransparent ? FlagImageSharedAtlasMaterialTransparent : FlagImageSharedAtlasMaterialOpaque;
		}
	}

	private void SetAllEnablementInstant(bool enabledInstant)
	{
		if (this.enabled != enabledInstant)
		{
			this.enabled = TextMeshRenderer.enabled = BubbleMeshRenderer.enabled = enabledInstant;
			// The flag renderer is turned on only when Init received a flag image.
			FlagImageRenderer.enabled = flagWidthWorldUnits > 0f && enabledInstant;

			if (enabledInstant)
			{
				// Mirror in rear-view mode
				forwardDirection = mirrorCamera.enabled ? Vector3.back : Vector3.forward;
				// The -0.02 local z offset moves text and flag slightly toward the viewing side of
				// the bubble, and its sign flips along with forwardDirection.
				textMeshTransform.localPosition = new Vector3(textMeshTransform.localPosition.x, textMeshTransform.localPosition.y, -0.02f * forwardDirection.z);
				flagTransform.localPosition = new Vector3(flagTransform.localPosition.x, flagTransform.localPosition.y, -0.02f * forwardDirection.z);
			}
		}
	}

	private void ResizeToMatchText()
	{
		TextMesh.ForceMeshUpdate();
		float paddingToUse = (flagWidthWorldUnits > 0f) ? HorizontalPaddingBetweenFlagAndTextInWorldUnits : 0f;
		// Example: text 6 wide and a flag 2.83 wide give 6 + 2.83 + 0.65 + 2 × 0.6 = 10.68.
		SetBubbleWidth(TextMesh.bounds.size.x + flagWidthWorldUnits + paddingToUse + HorizontalPaddingInWorldUnits * 2);
		// The flag's centre is placed half of the text, flag and gap width to the left of the text
		// centre.
		flagTransform.localPosition = new Vector3(textMeshTransform.localPosition.x - (TextMesh.bounds.size.x + flagWidthWorldUnits + paddingToUse) / 2, flagTransform.localPosition.y, flagTransform.localPosition.z);
	}

	private void SetBubbleWidth(float widthInWorldUnits)
	{
		Mesh bubbleMesh = BubbleMeshRenderer.GetComponent<MeshFilter>().mesh;
		Vector3[] vertices = bubbleMesh.vertices;
		// The offset is relative to the 5-unit original, so this expects an unwidened mesh; Init
		// calls it once. A width of 9 moves each end outward by 2.
		float sideScaling = (widthInWorldUnits - OriginalBubbleMeshWidthInWorldUnits) / 2f;
		for (int i = 0; i < vertices.Length; i++)
		{
			// Vertices beyond ±2 in local y are the ends and move outward, while vertices in the
			// middle band stay in place.
			int sideScalingDirection = (vertices[i].y < -2f) ? -1 : ((vertices[i].y > 2f) ? 1 : 0);
			vertices[i] = new Vector3(vertices[i].x, vertices[i].y + (sideScaling * sideScalingDirection), vertices[i].z);
		}
		bubbleMesh.vertices = vertices;
	}
}
