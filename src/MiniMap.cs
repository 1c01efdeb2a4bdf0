/*
 * Draws a strip of car markers across this RectTransform, with each marker's x set by its car's
 * lap progress. AddCar flags a mesh rebuild. Update rebuilds the mesh when flagged, eases each
 * marker toward its progress, and draws the mesh through a matrix that maps the 0-1 range onto the
 * rect. The mesh has one quad per marker, all four corners share one position, and the UVs and
 * colours set in RebuildMesh are what tell the corners apart.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class MiniMap : MonoBehaviour
{
    public Material MarkerMaterial;

    /// <summary>
    /// Maps local (p, 1) to the rect's left edge plus p times its width, at half its height.
    /// Example: a 400x40 rect with bottom-left (100, 50) and p 0.25 gives (200, 70).
    /// </summary>
    private Matrix4x4 projectionMatrix;
    private Vector3[] meshVertices;
    private Mesh mesh;
    private Material editableMaterial;
    private List<MiniMapMarker> markers = new List<MiniMapMarker>();
    /// <summary>
    /// Starts true, so the first Update builds a mesh even when there are no markers.
    /// </summary>
    private bool needsMeshRebuild = true;

    public void AddCar(LapProgressWatcher lapProgressWatcher, Color color, bool isPlayer)
    {
        var newMarker = new MiniMapMarker() {
            LapProgressWatcher = lapProgressWatcher,
            Color = color,
            IsPlayer = isPlayer
        };

        // Add markers in reverse order, so earlier markers will be drawn on top.
        if (newMarker.IsPlayer) {
            // The player marker goes to the end of the list; every other car goes to the front.
            this.markers.Add(newMarker);
        }
        else {
            this.markers.Insert(0, newMarker);
        }
        this.needsMeshRebuild = true;
    }

    private class MiniMapMarker
    {
        public LapProgressWatcher LapProgressWatcher;
        public Color Color;
        public bool IsPlayer;
    }

    public void ForceUpdateLayout()
    {
        var canvasScaler = GameObject.FindObjectOfType<CanvasScaler>();
        // Forces the whole canvas layout to rebuild first, so the world corners read next are
        // current.
        LayoutRebuilder.ForceRebuildLayoutImmediate(canvasScaler.GetComponent<RectTransform>());
        UpdateProjectionMatrix();
    }

    void Start()
    {
        // A copy of the material, so SetFloat below leaves the shared MarkerMaterial unchanged.
        this.editableMaterial = new Material(MarkerMaterial);
        UpdateProjectionMatrix();
    }

    void UpdateProjectionMatrix()
    {
        var rect = GetComponent<RectTransform>();
        var worldCorners = new Vector3[4];
        rect.GetWorldCorners(worldCorners);
        const int bottomLeftCorner = 0;
        const int topRightCorner = 2;

        Vector3 sizeOfRect = worldCorners[topRightCorner] - worldCorners[bottomLeftCorner];
        Vector3 bottomLeftOfRect = worldCorners[bottomLeftCorner];

        this.projectionMatrix = Matrix4x4.TRS(bottomLeftOfRect, Quaternion.identity, new Vector3(sizeOfRect.x, sizeOfRect.y / 2f, 1f));
        // Example: a 400x40 rect gives 0.5 * 40 / 400 = 0.05.
        this.editableMaterial.SetFloat("_MarkerAspectRatioCorrection", 0.5f * sizeOfRect.y / sizeOfRect.x);
    }

    void Update()
    {
        if (this.needsMeshRebuild)
        {
            // Rebuilds first, because the vertex array's length depends on the marker count.
            RebuildMesh();
            this.needsMeshRebuild = false;
        }

        int vertIdx = 0;
        for (int c = 0; c < this.markers.Count; c++)
        {
            var m = markers[c];
            float lapProgress = m.LapProgressWatcher.ProportionOfLapCompleted;

            // Smoothed animation.
            float currentPos = this.meshVertices[vertIdx].x;
            float diff = Mathf.Abs(lapProgress - currentPos);
            // Example: at 0.95 with progress 0.02 the gap is 0.93, so the marker jumps to 0.02
            // instead of sliding back across the strip.
            float newPos = (diff > 0.8f) /*lapped, or loop back to the start*/ ? lapProgress /* teleport */ : ExpTween.Next(currentPos, lapProgress, Time.unscaledDeltaTime, halfLifeTime: 0.3f);

            var pos = new Vector3(newPos, y: 1f, z: 0f);

            this.meshVertices[vertIdx++] = pos;
            this.meshVertices[vertIdx++] = pos;
            this.meshVertices[vertIdx++] = pos;
            this.meshVertices[vertIdx++] = pos;
        }
        this.mesh.vertices = this.meshVertices;

        // Graphics.DrawMesh draws for one frame only, so it is called every Update, on this
        // object's layer.
        Graphics.DrawMesh(this.mesh, this.projectionMatrix, this.editableMaterial, gameObject.layer);
    }

    void RebuildMesh()
    {
        // Each marker uses 4 vertices and 2 triangles.
        int numVerts = this.markers.Count * 4;
        int numTris = this.markers.Count * 2;
        this.meshVertices = new Vector3[numVerts];
        var triangles = new int[numTris * 3];
        var uvs = new Vector2[numVerts];
        var colors = new Color[numVerts];

        for (int i = 0; i < this.markers.Count; i++)
        {
            // Ordering of quad corners, by index modulus (i % 4):
            //
            // 3--0  /  3--0
            // | /  or  /| 
            // 2/1    1--2

            triangles[i * 6 + 0] = (i * 4) + 1;
            // The first triangle is corners 1, 3, 0.
            triangles[i * 6 + 1] = (i * 4) + 3;
            triangles[i * 6 + 2] = (i * 4) + 0;

            // The second triangle is corners 1, 2, 3. Together the two triangles cover the quad
            // along the diagonal from 1 to 3.
            triangles[i * 6 + 3] = (i * 4) + 1;
            triangles[i * 6 + 4] = (i * 4) + 2;
            triangles[i * 6 + 5] = (i * 4) + 3;

            // The corners differ only in UV: 0 (0,0), 1 (0,1), 2 (1,1), 3 (1,0).
            uvs[i*4+0] = new Vector2(0f, 0f);
            uvs[i*4+1] = new Vector2(0f, 1f);
            uvs[i*4+2] = new Vector2(1f, 1f);
            uvs[i*4+3] = new Vector2(1f, 0f);

            // All four corners take the car's colour, so the whole marker is one colour.
            colors[i*4+0] = this.markers[i].Color;
            colors[i*4+1] = this.markers[i].Color;
            colors[i*4+2] = this.markers[i].Color;
            colors[i*4+3] = this.markers[i].Color;
        }

        this.mesh = new Mesh();
        this.mesh.vertices = this.meshVertices;
        this.mesh.uv = uvs;
        this.mesh.triangles = triangles;
        this.mesh.colors = colors;
        this.mesh.RecalculateNormals();
    }
}
