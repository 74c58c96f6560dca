/*
 * Gives a terrain object a numeric id and reaches its terrain collider.
 */
using UnityEngine;

public class DeformableTerrainDescriptor : MonoBehaviour
{
    public int TerrainId;

    public TerrainCollider TerrainCollider => GetComponent<TerrainCollider>();
}
