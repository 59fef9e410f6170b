/*
 * Fills a grid of slots between start and end with random book prefabs. The horizontal part of end
 * minus start is split into booksInX columns and the vertical part into booksInY rows. Each slot
 * gets a random number of books spaced bookStep along the object's forward and turned by
 * bookRotation. Placed books are tracked so they can be destroyed. ConvertToMeshes groups them by
 * shared material, adds one empty child per group and then destroys them.
 */
using System.Collections.Generic;
using UnityEngine;

public class Place_Books : MonoBehaviour
{
    [Header("Settings")]
    public bool placeBooksOnStart = true;

    [Header("Values")]
    public List<Vector3> bookPositions = new List<Vector3>();
    [HideInInspector]
    public Quaternion bookRotation;
    [HideInInspector]
    public List<GameObject> placedBooks = new List<GameObject>();

    public GameObject[] possibleBooks;

    public int minBooksOnSlot;
    public int maxBooksOnSlot;
    public float bookStep;

    public Vector3 start;
    public Vector3 end;
    public int booksInX;
    public int booksInY;

    public bool resetRot;

    /// <summary>
    /// Start (0,0,0), end (4,1,0), three columns and two rows give steps (2,0,0) and (0,1,0) and
    /// six slots. Both counts need to be at least 2 because each is divided by its count minus one.
    /// </summary>
    public void GeneratePositions()
    {
        bookPositions.Clear();

        Vector3 full = end - start;
        // Projecting onto up splits the span into a vertical row part and a horizontal column
        // part.
        Vector3 globalDirectionY = Vector3.Project(full, Vector3.up);
        Vector3 globalDirectionX = (full - globalDirectionY) / (booksInX - 1);
        globalDirectionY /= (booksInY - 1);

        for (int x = 0; x < booksInX; x++)
        {
            for (int y = 0; y < booksInY; y++)
            {
                bookPositions.Add(start + (globalDirectionX * x) + (globalDirectionY * y));
            }
        }
    }

    public void DestroyPlacedObjects()
    {
        foreach (var item in placedBooks)
        {
            // Skips entries already destroyed.
            if (item != null) Destroy(item);
        }
        placedBooks.Clear();
    }

    public void PlaceBooks()
    {
        if (resetRot) bookRotation = Quaternion.identity;

        DestroyPlacedObjects();
        GeneratePositions();

        // The min and max settings work in either order.
        int minBooks = Mathf.Min(minBooksOnSlot, maxBooksOnSlot);
        int maxBooks = Mathf.Max(minBooksOnSlot, maxBooksOnSlot);

        GameObject RandomBook()
        {
            return possibleBooks[Random.Range(0, possibleBooks.Length)];
        }

        foreach (Vector3 pos in bookPositions)
        {
            // The integer Random.Range excludes the max, so 2 and 5 give 2 to 4 books, and equal
            // values give exactly that count.
            int booksOnSlot = Random.Range(minBooks, maxBooks);
            // Books are centred on the slot, from -(n-1)/2 to (n-1)/2; 4 books give offsets -1.5 to
            // 1.5 steps.
            for (float j = -(booksOnSlot - 1) / 2f; j <= (booksOnSlot - 1) / 2f; j++)
            {
                // The slot offset is added without the object's rotation, while the stacking
                // direction does use it.
                Vector3 finalPos = transform.position + pos + bookRotation * transform.rotation * Vector3.forward * j * bookStep;
                placedBooks.Add(Instantiate(RandomBook(), finalPos, bookRotation * transform.rotation, transform));
            }
        }
    }

    /// <summary>
    /// One material with every mesh filter that uses it.
    /// </summary>
    class MeshHelper
    {
        public MeshHelper(MeshFilter meshFilter, Material mat)
        {
            meshFilters = new List<MeshFilter>();
            meshFilters.Add(meshFilter);

            this.mat = mat;
        }

        public Material mat;
        public List<MeshFilter> meshFilters;
    }

    public void ConvertToMeshes()
    {
        List<MeshHelper> helpers = new List<MeshHelper>();

        foreach (var item in placedBooks)
        {
            // Expects each book's first child to carry the mesh filter and renderer.
            var mesh = item.transform.GetChild(0).GetComponent<MeshFilter>();
            var mat = item.transform.GetChild(0).GetComponent<MeshRenderer>().sharedMaterial;

            // Books are grouped by shared material reference.
            var potentialHelper = helpers.Find(n => n.mat == mat);
            if (potentialHelper != null)
            {
                potentialHelper.meshFilters.Add(mesh);
            }
            else
            {
                helpers.Add(new MeshHelper(mesh, mat));
            }
        }

        foreach (var helper in helpers)
        {
            if (helper == null) continue;
            if (helper.mat == null) continue;

            new GameObject().transform.SetParent(transform);
        }

        DestroyPlacedObjects();
    }
}
