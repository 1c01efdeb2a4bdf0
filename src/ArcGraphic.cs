/*
 * Builds a UI mesh for an elliptical arc with an arrowhead at its end and a short tick across each
 * end, fitted to this Graphic's pixel-adjusted rect. Update asks for a geometry rebuild every
 * frame. OnPopulateMesh then calls UpdateVerticesArray, which rewrites the quad arrays allocated
 * in Start, and copies every quad into the VertexHelper. The body takes the shorter way round
 * between the start and end angles, and IsClockwise records which way that is. Quads 0-15 form the
 * body, quad 16 is the arrowhead and quads 17-18 are the two end ticks.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws a curved arc line like a section of a circle, for UI use.
/// </summary>
public class ArcGraphic : Graphic
{
    /// <summary>
    /// Degrees run clockwise from the top of the rect, because CalculateQuadCornerPos puts sin on x
    /// and cos on y: 0 is the top and 90 is the right. Any value is accepted and wrapped into 0-360
    /// for the body.
    /// </summary>
    public float StartDegrees;
    public float EndDegrees = 60f;
    public float LineWidthProportion = 0.1f;
    public Color EndLinesColor = Color.white;

    public bool IsClockwise { get; private set; }
    /// <summary>
    /// Passed with color and with EndLinesColor to ColorUtils.ColorWithAlpha on every rebuild, so a
    /// change shows on the next frame.
    /// </summary>
    [HideInInspector] public float Alpha;

    UIVertex[][] vertices;

    private const float TWO_PI = 2f * Mathf.PI;
    private const int NUM_QUADS_IN_ARC = 16;
    private const int NUM_QUADS_IN_ARROWHEAD = 1;
    private const int NUM_QUADS_IN_END_LINES = 2;
    private const float ARROWHEAD_SIZE_ANGLE = 8f;
    private const float ARROWHEAD_SIZE_BASE_WIDTH = 0.11f;
    private const float END_LINE_START_PROPORTION = 0.76f;
    private const float END_LINE_END_PROPORTION = 1.1f;
    private const float END_LINE_WIDTH = 1.0f;
    /// <summary>
    /// 16 + 1 + 2 = 19 quads, which is the length of the vertices array.
    /// </summary>
    private const int NUM_QUADS = NUM_QUADS_IN_ARC + NUM_QUADS_IN_ARROWHEAD + NUM_QUADS_IN_END_LINES;

    protected override void Start()
    {
        // The arrays are allocated once here and overwritten in place on each rebuild.
        vertices = new UIVertex[NUM_QUADS][];
        for (int i = 0; i < NUM_QUADS; i++) {
            vertices[i] = new UIVertex[4];
        }
    }

    void Update()
    {
        // Rebuilds the mesh every frame, so edits to the public fields and Alpha appear without
        // any other trigger.
        UpdateGeometry();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Refreshes every quad before the VertexHelper is cleared and refilled.
        UpdateVerticesArray();

        vh.Clear();
        for (int i = 0; i < vertices.Length; i++) {
            // Each four-vertex quad becomes two triangles in the UI mesh.
            vh.AddUIVertexQuad(vertices[i]);
        }
    }

    void UpdateVerticesArray()
    {
        var r = GetPixelAdjustedRect();

        // Calculate start and end angles in a consistent range.
        float normStartDegrees = Mathf.Repeat(StartDegrees, 360f);
        float normEndDegrees = Mathf.Repeat(EndDegrees, 360f);

        // Calculate whether the arc is clockwise and its shortest angle span.
        float signedArcSpanDegrees = Mathf.Repeat(normEndDegrees - normStartDegrees + 180f, 360f) - 180f;
        IsClockwise = (signedArcSpanDegrees > 0f);

        // The arrowhead takes 8 degrees, but never more than half the span. A 10-degree arc gets a
        // 5-degree arrowhead.
        float arrowheadAngleSizeDegrees = Mathf.Clamp(ARROWHEAD_SIZE_ANGLE, 0f, Mathf.Abs(signedArcSpanDegrees * 0.5f));

        // The body begins one degree in from the start, in the direction of travel, matching the
        // one-degree width of the start tick.
        float bodyStartDegrees = IsClockwise ? normStartDegrees + 1f : normStartDegrees - 1f;
        // The body stops short of the end by the arrowhead's angle, so the arrowhead fills the
        // rest. For 350 to 20 the body runs from 351 to 12.
        float bodyEndDegrees = IsClockwise ? normEndDegrees - arrowheadAngleSizeDegrees : normEndDegrees + arrowheadAngleSizeDegrees;

        var colorWithAlpha = ColorUtils.ColorWithAlpha(this.color, Alpha);

        Vector2 prevQuadTop = CalculateQuadCornerPos(r, bodyStartDegrees, 1f);
        // 1 is the rect's ellipse, and 1 - LineWidthProportion is the inner edge. The default of
        // 0.1 puts the inner edge at 90% of the radius.
        Vector2 prevQuadBottom = CalculateQuadCornerPos(r, bodyStartDegrees, (1f - LineWidthProportion));
        for (int i = 0; i < NUM_QUADS_IN_ARC; i++) {

            // LerpAngle follows the shortest way, so 351 to 12 crosses 0 instead of sweeping back
            // through 180.
            float quadEndDegrees = Mathf.LerpAngle(bodyStartDegrees, bodyEndDegrees, (float)(i+1) / (float)NUM_QUADS_IN_ARC);

            Vector2 quadTop = CalculateQuadCornerPos(r, quadEndDegrees, 1f);
            Vector2 quadBottom = CalculateQuadCornerPos(r, quadEndDegrees, (1f - LineWidthProportion));

            // Each quad starts at the previous quad's end edge, so the 16 segments join without
            // gaps.
            SetQuadPosition(i, prevQuadTop, prevQuadBottom, quadTop, quadBottom, colorWithAlpha);

            prevQuadTop = quadTop;
            prevQuadBottom = quadBottom;
        }

        float arrowheadBaseDegrees = bodyEndDegrees;
        float arrowheadTipDegrees = normEndDegrees;

        // The arrowhead base is wider than the body by ARROWHEAD_SIZE_BASE_WIDTH, split evenly.
        // Its outer edge sits at 1.055 and its inner edge at 1 - 0.1 - 0.055 = 0.845 with the
        // default width.
        Vector2 arrowheadBaseTop = CalculateQuadCornerPos(r, arrowheadBaseDegrees, 1f + ARROWHEAD_SIZE_BASE_WIDTH * 0.5f);
        Vector2 arrowheadBaseBottom = CalculateQuadCornerPos(r, arrowheadBaseDegrees, 1f - LineWidthProportion - ARROWHEAD_SIZE_BASE_WIDTH * 0.5f);
        // The tip sits on the outer edge at the exact end angle.
        Vector2 arrowheadTip = CalculateQuadCornerPos(r, arrowheadTipDegrees, 1f);
        // Both far corners are the tip, so this quad draws as a triangle.
        SetQuadPosition(NUM_QUADS_IN_ARC, arrowheadBaseTop, arrowheadBaseBottom, arrowheadTip, arrowheadTip, colorWithAlpha);

        var colorEndLinesWithAlpha = ColorUtils.ColorWithAlpha(this.EndLinesColor, Alpha);

        // Start end-line
        Vector2 sideLineStartTop = CalculateQuadCornerPos(r, StartDegrees, END_LINE_START_PROPORTION);
        // The end ticks use the unwrapped StartDegrees and EndDegrees, which sin and cos treat the
        // same as the wrapped values. Each tick is one degree wide and runs from 0.76 to 1.1 of
        // the radius, so it crosses the body and extends past the ellipse.
        Vector2 sideLineStartBottom = CalculateQuadCornerPos(r, StartDegrees, END_LINE_END_PROPORTION);
        Vector2 sideLineEndTop = CalculateQuadCornerPos(r, StartDegrees + END_LINE_WIDTH, END_LINE_START_PROPORTION);
        Vector2 sideLineEndBottom = CalculateQuadCornerPos(r, StartDegrees + END_LINE_WIDTH, END_LINE_END_PROPORTION);
        // Quads 17 and 18 use EndLinesColor instead of the Graphic's color.
        SetQuadPosition(NUM_QUADS_IN_ARC + NUM_QUADS_IN_ARROWHEAD + 0, sideLineStartBottom, sideLineStartTop, sideLineEndBottom, sideLineEndTop, colorEndLinesWithAlpha);

        // End end-line
        sideLineStartTop = CalculateQuadCornerPos(r, EndDegrees, END_LINE_START_PROPORTION);
        sideLineStartBottom = CalculateQuadCornerPos(r, EndDegrees, END_LINE_END_PROPORTION);
        sideLineEndTop = CalculateQuadCornerPos(r, EndDegrees + END_LINE_WIDTH, END_LINE_START_PROPORTION);
        sideLineEndBottom = CalculateQuadCornerPos(r, EndDegrees + END_LINE_WIDTH, END_LINE_END_PROPORTION);
        SetQuadPosition(NUM_QUADS_IN_ARC + NUM_QUADS_IN_ARROWHEAD + 1, sideLineStartBottom, sideLineStartTop, sideLineEndBottom, sideLineEndTop, colorEndLinesWithAlpha);
    }

    /// <summary>
    /// Returns a point on the ellipse inscribed in r, scaled toward the centre. Example: a 200x100
    /// rect centred on the origin, at 90 degrees with proportion 1, gives (100, 0); at 0 degrees it
    /// gives (0, 50).
    /// </summary>
    Vector2 CalculateQuadCornerPos(Rect r, float angleDegs, float distanceProportion)
    {
        float angleRads = angleDegs * Mathf.Deg2Rad;
        Vector2 rotatedOffset = new Vector2(
            r.width * Mathf.Sin(angleRads),
            r.height * Mathf.Cos(angleRads)) / 2f;
        return r.center + rotatedOffset * distanceProportion;
    }

    /// <summary>
    /// Writes the corners in the order previous-bottom, previous-top, top, bottom. This goes round
    /// the quad in a loop, as AddUIVertexQuad needs, with UVs (0,0), (0,1), (1,1), (1,0).
    /// </summary>
    void SetQuadPosition(int quad, Vector2 prevQuadTop, Vector2 prevQuadBottom, Vector2 quadTop, Vector2 quadBottom, Color color)
    {
        var quadVertices = vertices[quad];

        var vTemplate = UIVertex.simpleVert;
        vTemplate.color = color;

        vTemplate.position = prevQuadBottom;
        vTemplate.uv0 = new Vector2(0f, 0f);
        quadVertices[0] = vTemplate;

        vTemplate.position = prevQuadTop;
        vTemplate.uv0 = new Vector2(0f, 1f);
        quadVertices[1] = vTemplate;

        vTemplate.position = quadTop;
        vTemplate.uv0 = new Vector2(1f, 1f);
        quadVertices[2] = vTemplate;

        vTemplate.position = quadBottom;
        vTemplate.uv0 = new Vector2(1f, 0f);
        quadVertices[3] = vTemplate;
    }
}
