/*
 * Scatters points over a mesh's triangles on the GPU and stores them in a grass data asset.
 * GenerateGrass reads the triangles of the mesh's first submesh and converts them to world space.
 * It uploads them with a zero-filled output buffer that holds pointCountPerTriangle slots per
 * triangle, then dispatches the compute kernel. It reads the results back synchronously, replaces
 * the asset's point list with them and then releases both GPU buffers.
 */
using System.Collections.Generic;
using UnityEngine;

public class Generate_Grass : MonoBehaviour
{
    [Header("Input")]
    public ComputeShader createPointsShader;
    public GameObject gameObjectWithMesh;

    [Header("Settings")]
    public int pointCountPerTriangle = 10;
    public float pointsPerUnit = 1;
    [Range(0, 2)] public float seed = 1;
    public bool randomSeed = true;

    [Header("Output (existing children will be killed)")]
    public GrassPositionScriptableObject output;
    public Vector3 scaleRandom;

    public void GenerateGrass()
    {
        int kernelHandle = createPointsShader.FindKernel("ConvertTrianglesToDotsKernel");

        Mesh sharedMesh = gameObjectWithMesh.GetComponent<MeshFilter>().sharedMesh;

        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();

        sharedMesh.GetVertices(vertices);
        // Only submesh 0 is read; its indices come in groups of three per triangle.
        sharedMesh.GetTriangles(triangles, 0);

        // Integer division, e.g. 30 indices give 10 triangles.
        int trianglesCount = triangles.Count / 3;

        if(randomSeed)
            seed = Random.Range(0f, 2f);

        Vector3[] dotPositions = new Vector3[pointCountPerTriangle * trianglesCount];

        Triangle[] drawTriangles = new Triangle[trianglesCount];
        for (int i = 0; i < trianglesCount; i++)
        {
            int baseIndex = i * 3;

            // The indices are taken in reverse order, which flips each triangle's winding, and
            // TransformPoint puts the points in world space rather than mesh-local space.
            drawTriangles[i] = new Triangle(
                gameObjectWithMesh.transform.TransformPoint(vertices[triangles[baseIndex + 2]]),
                gameObjectWithMesh.transform.TransformPoint(vertices[triangles[baseIndex + 1]]),
                gameObjectWithMesh.transform.TransformPoint(vertices[triangles[baseIndex + 0]])
                    
                );
        }

        // The strides must match the element sizes: a Triangle is three 12-byte Vector3s, which
        // gives 36 bytes, and each output is one Vector3 of 12 bytes.
        ComputeBuffer triangleBuffer = new ComputeBuffer(drawTriangles.Length, 36);
        ComputeBuffer dotPositionsBuffer = new ComputeBuffer(dotPositions.Length, 12);

        triangleBuffer.SetData(drawTriangles);
        dotPositionsBuffer.SetData(dotPositions);

        createPointsShader.SetBuffer(kernelHandle, "triangles", triangleBuffer);
        createPointsShader.SetBuffer(kernelHandle, "positionOutputs", dotPositionsBuffer);

        createPointsShader.SetInt("pointCountPerTriangle", pointCountPerTriangle);
        createPointsShader.SetFloat("pointsPerUnit", pointsPerUnit);
        createPointsShader.SetFloat("seed", seed);

        // Dispatches one thread group along x for each triangle.
        createPointsShader.Dispatch(kernelHandle, drawTriangles.Length, 1, 1);

        // GetData blocks until the GPU finishes.
        dotPositionsBuffer.GetData(dotPositions);
        // Replaces the asset's points wholesale; cells and occlusionCells are left as they were.
        output.points = new List<Vector3>(dotPositions);

        triangleBuffer.Release();
        dotPositionsBuffer.Release();
    }

    struct Triangle
    {
        Vector3 p1;
        Vector3 p2;
        Vector3 p3;

        public Triangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
        }
    }
}
