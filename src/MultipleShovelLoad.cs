/*
 * Each frame reads how many inner-body particles the shovel's soil aggregate holds for terrain1
 * and terrain2, stores them in p1 and p2, and prints both.
 */
using UnityEngine;
using AGXUnity.Collide;
using AGXUnity.Model;
using agxCollide;
using agxTerrain;
using agx;

public class MultipleShovelLoad : MonoBehaviour
{
    public DeformableTerrain[] terrain;
    public DeformableTerrainShovel shovel;

    public float[] particlesInShovel; 
 
    public DeformableTerrain terrain1; 
    public DeformableTerrain terrain2;

    public float p1, p2;
    private void Start()
    {
        // Sized to the terrain array's length, with one zeroed entry per terrain; Update reads
        // only terrain1 and terrain2.
        particlesInShovel = new float[terrain.Length]; 
    }

    void Update()

    {
        agxTerrain.Shovel shovelNative = shovel.Native;

        // Parts of terrain currently intersecting with the cutting edge
        agxTerrain.TerrainToolCollection toolsCollectionForTerrain1 = terrain1.Native.getToolCollection(shovelNative);
        p1 = toolsCollectionForTerrain1.getSoilParticleAggregate().getInnerBodyParticles().Count;

        agxTerrain.TerrainToolCollection toolsCollectionForTerrain2 = terrain2.Native.getToolCollection(shovelNative);
        p2 = toolsCollectionForTerrain2.getSoilParticleAggregate().getInnerBodyParticles().Count;
         



        print("p1  = " + p1.ToString() + " p2 " + p2.ToString());
    }




  
          

}
