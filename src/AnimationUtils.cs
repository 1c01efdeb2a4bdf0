/*
 * Coroutine helpers for UI animation, timed with unscaled time so they keep running when
 * Time.timeScale is zero or changing. Most public animations capture a starting value, then hand a
 * per-frame callback to the private Tween, which feeds it the elapsed fraction of the duration and
 * finally exactly 1. Callers start the returned enumerators with StartCoroutine; the scroll
 * helpers start their own nested coroutines on the ScrollRect. The ease functions map a 0..1
 * fraction to an eased 0..1 value and can be passed wherever a Tweening is accepted.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public static class AnimationUtils
{
	/// <summary>
	/// Easing curve: takes a linear fraction from 0 to 1 and returns the fraction used for
	/// interpolation.
	/// </summary>
	public delegate float Tweening( float time );

	public static IEnumerator WaitForSecondsIgnoreTimescale( float duration )
	{
		float startUnscaledTime = Time.unscaledTime;
		// Because the test is <=, the wait lasts at least one frame even for a zero duration.
		while( Time.unscaledTime - startUnscaledTime <= duration )
		{
			yield return null;
		}
	}

	public static IEnumerator CrossfadeAlpha( CanvasGroup canvasGroup, float targetAlpha, float duration, System.Action completedCallback = null)
	{
		// These methods are not iterators, so the start alpha is read when the method is called,
		// not when the coroutine first runs; a delayed start still fades from this captured value.
		float startAlpha = canvasGroup.alpha;
		return Tween( duration, (float t) =>
			{
				canvasGroup.alpha = Mathf.Lerp( startAlpha, targetAlpha, t);
				// Tween's last call always passes exactly 1, so the callback fires when the fade
				// is complete.
				if( t == 1 && completedCallback != null )
				{
					completedCallback();
				}
			}
		);
	}

	public static IEnumerator TweenPreferredHeight( LayoutElement layoutElement, float targetHeight, float duration, Tweening tweening = null ) {
		float startHeight = layoutElement.preferredHeight;
		return Tween( duration, (float t) =>
			{
				layoutElement.preferredHeight = Mathf.Lerp( startHeight, targetHeight, ( tweening == null ) ? t : tweening(t) );
				return;
			}
		);
	}

	public static IEnumerator ExpandFlyout( RectTransform transform )
	{
		return Tween( 0.3f, (t) =>
		{
			// Ease-out cubic: at t = 0.5 this gives 1 - 0.125 = 0.875, so the scale is 0.9 + 0.1 *
			// 0.875 = 0.9875, already near full size halfway through.
			float tExpandFlyout = 1 + Mathf.Pow( t - 1, 3 );
			var scale = Mathf.Lerp( 0.9f, 1f, tExpandFlyout );
			transform.localScale = new Vector3( scale, scale, 1 );
		});
	}

	public static IEnumerator FloatUpOverlay( RectTransform transform )
	{
		var origPos = transform.anchoredPosition;
		return Tween( 0.30f, (t) =>
		{
			float tFloatUpOverlay = 1 + Mathf.Pow( t - 1, 3 );
			var yOffset = Mathf.Lerp( 10, 0, tFloatUpOverlay );
			var scale = Mathf.Lerp( 0.95f, 1f, tFloatUpOverlay );
			// Starts 10 units below the captured position and rises to it, so the element must
			// already be at its resting position when this is called.
			transform.anchoredPosition = origPos - Vector2.up * yOffset;
			transform.localScale = new Vector3( scale, scale, 1 );
		});
	}

	public static IEnumerator ShrinkLayoutElementPreferredWidthToZero( LayoutElement layoutElement )
	{
		var initialWidth = layoutElement.preferredWidth;
		return Tween( 1f, ( t ) =>
			{
				// easeInOutCubic(0.25) = 0.0625 leaves about 94% of the width; at 1 the width
				// reaches zero.
				layoutElement.preferredWidth = initialWidth * ( 1 - easeInOutCubic(t) );
			}
		);
	}

	public static IEnumerator ValidationWobble( RectTransform transform )
	{
		var origPos = transform.anchoredPosition;
		return Tween( 0.4f, (t) =>
		{
			float sinMultiplier = ( t == 1 ) ? 0 : Mathf.Sin( t * 4 * 3.141592f ); // Guarantee that back height is zero at end of animation
			float heightMultiplier = 5 * Mathf.Sin( Mathf.Lerp( 3.141592f / 3, 3.141592f, t ) ); // Max height by middle of animation then back down to zero by end
			// The envelope starts at 5 * sin(60°) ≈ 4.33, peaks at 5 when t = 0.25 and reaches
			// zero at t = 1; multiplied by two full sine oscillations it shakes the element
			// vertically about origPos.
			var yOffset = sinMultiplier * heightMultiplier;
			transform.anchoredPosition = origPos + Vector2.up * yOffset;
		});
	}

	public static IEnumerator SlideToOffsetAndHide( RectTransform transform, Vector2 offset, float duration, Tweening tweening )
	{
		var startPos = transform.anchoredPosition;
		var endPos = startPos + offset;
		var canvasGroup = transform.GetComponent<CanvasGroup>();
		// Remembers the group's raycast setting so it can be restored once hidden; without a
		// CanvasGroup this value is unused.
		bool canvasGroupDidBlockRaycasts = ( canvasGroup != null ) ? canvasGroup.blocksRaycasts : true;
		if( canvasGroup != null )
		{
			// Clicks are disabled for the whole slide so the leaving element can't be pressed.
			canvasGroup.blocksRaycasts = false;
		}
		return Tween( duration, ( linearT ) =>
			{
				// tweening is called unconditionally, so a non-null easing function is required
				// here, unlike the optional one in TweenPreferredHeight.
				float t = tweening(linearT);
				transform.anchoredPosition = Vector2.Lerp( startPos, endPos, t );
				if( canvasGroup != null )
				{
					canvasGroup.alpha = Mathf.Lerp( 1, 0, t );
				}
				// Tests the raw linearT because the eased value may not be exactly 1 at the end.
				if( linearT == 1 )
				{
					// After deactivating, position, alpha and raycast blocking are put back so a
					// later SlideFromOffsetAndShow starts from the original layout.
					transform.gameObject.SetActive( false );
					transform.anchoredPosition = startPos;
					if( canvasGroup != null )
					{
						canvasGroup.alpha = 1;
						canvasGroup.blocksRaycasts = canvasGroupDidBlockRaycasts;
					}
				}
			}
		);
	}

	public static IEnumerator SlideFromOffsetAndShow( RectTransform transform, Vector2 offset, float duration, Tweening tweening )
	{
		// The current position is the destination; the element is moved to position + offset and
		// made transparent before activation, so its first visible frame is at the start of the
		// slide.
		var startPos = transform.anchoredPosition + offset;
		var endPos = transform.anchoredPosition;
		var canvasGroup = transform.GetComponent<CanvasGroup>();
		transform.anchoredPosition = startPos;
		if( canvasGroup != null )
		{
			canvasGroup.alpha = 0;
		}
		transform.gameObject.SetActive( true );
		return Tween( duration, ( linearT ) =>
			{
				float t = tweening(linearT);
				transform.anchoredPosition = Vector2.Lerp( startPos, endPos, t );
				if( canvasGroup != null )
				{
					canvasGroup.alpha = Mathf.Lerp( 0, 1, t );
				}
				if( linearT == 1 )
				{
					transform.gameObject.SetActive( true );
				}
			}
		);
	}
	
	public static IEnumerator AnimateScrollBarToPosition(ScrollRect scrollRect, float desiredScrollPos, float duration, Tweening tweening = null)
	{
		// It's important to wait because some things (like updating Scroll View Rect size) won't update instantly
		yield return scrollRect.StartCoroutine(WaitForSecondsIgnoreTimescale(0.1f));

		float beginTime = Time.unscaledTime;
		float initialProportion = scrollRect.verticalNormalizedPosition;

		float elapsedTime;
		while((elapsedTime = Time.unscaledTime - beginTime) <= duration)
		{
			float proportion = elapsedTime / duration;
			float newValue;
			if(tweening == null) {
				// Without a tweening function SmoothStep eases both ends.
				newValue = Mathf.SmoothStep(initialProportion, desiredScrollPos, proportion);
			}
			else {
				newValue = Mathf.Lerp(initialProportion, desiredScrollPos, tweening(proportion));
			}
			scrollRect.verticalNormalizedPosition = newValue;
			yield return null;
		}
		// The final frame rarely lands on duration, so the target is set after the loop.
		scrollRect.verticalNormalizedPosition = desiredScrollPos;
	}

	public static IEnumerator AnimateScrollBarToChildRect( ScrollRect scrollRect, RectTransform childRect, float duration, float delay )
	{
		// Negates the child's anchored y, treating it as distance down from the top of the
		// content.
		float yPos = -childRect.anchoredPosition.y;
		// The target is computed before the delay, from the layout as it is at call time.
		float scrollProportion = GetScrollRectNormalizedPositionWhenOffsetIsAtCenter( scrollRect, yPos );
		if( delay > 0 )
		{
			yield return scrollRect.StartCoroutine( WaitForSecondsIgnoreTimescale( delay ) );
		}
		yield return scrollRect.StartCoroutine( AnimateScrollBarToPosition( scrollRect, scrollProportion, duration ) );
	}

	private static float GetScrollRectNormalizedPositionWhenOffsetIsAtCenter( ScrollRect scrollRect, float verticalOffset )
	{
		var viewport = scrollRect.GetComponent< RectTransform >().rect;
		var content = scrollRect.content.rect;

		float verticalOffsetNormalized = verticalOffset / content.height;
		// Top edge of the viewport that would center the offset, divided by the scrollable range.
		// Example: content 1000, viewport 200, offset 500 gives (500 - 100) / 800 = 0.5; offset 50
		// gives a negative value, clamped to 0.
		float useNormalized = ( ( verticalOffsetNormalized * content.height ) - ( viewport.height / 2f ) ) / ( content.height - viewport.height );
		// Inverted because a vertical normalized position of 1 is the top, so offset 50 above
		// returns 1.
		float scrollNormalized = 1f - Mathf.Clamp01( useNormalized );
		return scrollNormalized;
	}

	public static IEnumerator AnimateTimeScale(float targetTimeScale, float durationInUnscaledTime)
	{
		float initialTimeScale = Time.timeScale;
		return Tween(durationInUnscaledTime, (proportion) =>
			{
				// While paused the time scale is left alone, but the fraction keeps advancing, so
				// on unpausing it resumes at the current point of the curve.
				if(!PauseMenu.IsPaused)
				{
					Time.timeScale = Mathf.Lerp(initialTimeScale, targetTimeScale, proportion);
				}
			}
		);
	}

	private static IEnumerator Tween(float duration, System.Action<float> frameCallback)
	{
		float beginTime = Time.unscaledTime;

		float elapsedTime;
		while((elapsedTime = Time.unscaledTime - beginTime) <= duration)
		{
			// The <= test keeps the fraction within 0..1 during the loop.
			float proportion = elapsedTime / duration;
			frameCallback(proportion);
			yield return null;
		}
		frameCallback(1); // final render
	}

	public static IEnumerator Tween01(float duration, System.Action<float> frameCallback, Tweening tweening)
	{
		// The easing function is applied first, so frameCallback receives the eased value.
		return Tween(duration, (float t) => frameCallback(tweening(t)));
	}

	public static float easeInOutCubic(float t)
	{
		// Example: t = 0.25 doubles to 0.5 and returns 0.0625; t = 0.75 becomes 1.5, shifts to
		// -0.5 and returns 0.5 * (-0.125 + 2) = 0.9375.
		t *= 2;
		if(t < 1) return 0.5f*t*t*t;
		t -= 2;
		return 0.5f*(t*t*t + 2);
	}

	public static float easeInOutQuart(float t)
	{
		// Same split at the midpoint as easeInOutCubic with fourth powers; 0.5 maps to 0.5.
		t *= 2;
		if(t < 1) return 0.5f*t*t*t*t;
		t -= 2;
		return -0.5f*(t*t*t*t - 2);
	}

	public static float easeOutCubic (float t)
	{
		// Shifting t by one mirrors easeInCubic: 0.5 gives 1 - 0.125 = 0.875.
		t--;
		return 1+t*t*t;
	}

	public static float easeInCubic (float t)
	{
		return t*t*t;
	}

	public static float easeOutBounce(float t) 
	{
		// Piecewise parabolas: the first reaches 1 at t = 1/2.75, and later segments dip to 0.75,
		// 0.9375 and 0.984375 at their centers before returning to 1, giving shrinking bounces.
		if (t < (1/2.75f)) {
			return (7.5625f*t*t);
		} else if (t < (2/2.75f)) {
			float postFix = t-=(1.5f/2.75f);
			return (7.5625f*(postFix)*t + .75f);
		} else if (t < (2.5/2.75)) {
			float postFix = t-=(2.25f/2.75f);
			return (7.5625f*(postFix)*t + .9375f);
		} else {
			float postFix = t-=(2.625f/2.75f);
			return (7.5625f*(postFix)*t + .984375f);
		}
	}
}
