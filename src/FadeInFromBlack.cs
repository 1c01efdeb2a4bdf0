/*
 * Fades the view in from black by drawing a full-screen quad after the camera renders, using a
 * shader whose _FadeAmount eases from 1 to 0. The fade clock starts 0.1 s after FadeIn (Invoke
 * uses scaled time), and the component disables itself once the fade is over.
 */
using UnityEngine;

public class FadeInFromBlack : MonoBehaviour
{
	public Shader fadeShader;

	private float fadeStartUnscaledTime;

	private float fadeStartAmount;

	private float fadeEndAmount;

	private float fadeDuration;

	private Material material;

	public void StartBlack()
	{
		// Uses a huge duration, so progress stays near 0 and the screen stays black until FadeIn
		// is called with a real duration.
		FadeIn(float.MaxValue);
	}

	public void FadeIn(float durationUnscaledTime)
	{
		fadeStartAmount = 1f;
		fadeEndAmount = 0f;
		fadeDuration = durationUnscaledTime;
		fadeStartUnscaledTime = -1f;
		base.enabled = true;
		Invoke("BeginFadeInNow", 0.1f);
	}

	private void BeginFadeInNow()
	{
		fadeStartUnscaledTime = Time.unscaledTime;
	}

	private void OnPostRender()
	{
		// Until BeginFadeInNow runs, elapsed is 0 and the screen is held at the starting amount.
		float elapsed = (fadeStartUnscaledTime < 0f) ? 0f : (Time.unscaledTime - fadeStartUnscaledTime);
		float progress = elapsed / fadeDuration;
		if (progress > 1f)
		{
			base.enabled = false;
			return;
		}
		if (material == null)
		{
			material = new Material(fadeShader);
		}
		float fadeAmount = Mathf.SmoothStep(fadeStartAmount, fadeEndAmount, progress);
		material.SetFloat("_FadeAmount", fadeAmount);
		material.SetPass(0);
		GL.PushMatrix();
		// In orthographic mode the viewport runs from 0 to 1, so this quad covers the whole
		// screen.
		GL.LoadOrtho();
		GL.Begin(GL.QUADS);
		GL.Vertex3(0f, 0f, -12f);
		GL.Vertex3(0f, 1f, -12f);
		GL.Vertex3(1f, 1f, -12f);
		GL.Vertex3(1f, 0f, -12f);
		GL.End();
		GL.PopMatrix();
	}
}
