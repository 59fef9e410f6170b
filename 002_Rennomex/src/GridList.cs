/*
 * Declares an empty generic class GridList<T> with no members.
 */
using UnityEngine;

public class GridList<T>
{
}
