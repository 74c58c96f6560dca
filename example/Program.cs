using agx;
using AGXUnity.Collide;
using UnityEngine;

// Starts the scene, then plays the physics for three frames: the first lowers 36 vertices of terrain 1, and each
// puts two particles into the shovel on terrain 1, one on terrain 2, and as many as the frame's number onto the hopper.
Scene scene = new Scene();
scene.Manager.SubscribeToTerrainUpdates(
    (terrainId, vertices) => Debug.Log($"[DeformableTerrain] terrain {terrainId} modified: {vertices.Count} vertices"),
    terrainId => Debug.Log($"[DeformableTerrain] terrain {terrainId} reset"));
scene.Hopper.OnMassVariation += particles => Debug.Log($"[Hopper] particles in the hopper: {particles}");

GranularBodySystem granular = scene.Terrain1.Native.getSoilSimulationInterface().getGranularBodySystem();
agxCollide.Space space = AGXUnity.Simulation.Instance.Native.getSpace();
agxCollide.Geometry hopper = scene.Hopper.GetComponent<Shape>().NativeGeometry;
for (int frame = 1; frame <= 3; frame++)
{
    if (frame == 1)
    {
        Scene.Lower(scene.Terrain1, 36);
    }
    scene.PutIntoShovel(scene.Terrain1);
    scene.PutIntoShovel(scene.Terrain1);
    scene.PutIntoShovel(scene.Terrain2);
    for (int i = 0; i < frame; i++)
    {
        space.getParticleGeometryContacts().Add(new ParticleGeometryContactPtr(granular.createParticle(), hopper));
    }
    scene.RunFrame();
}
scene.Manager.ResetAllDeformableTerrainHeights();
