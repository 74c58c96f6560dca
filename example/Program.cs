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

agxTerrain.Terrain terrain1 = scene.Terrain1.Native;
GranularBodySystem granular = terrain1.getSoilSimulationInterface().getGranularBodySystem();
agxCollide.Space space = AGXUnity.Simulation.Instance.Native.getSpace();
agxCollide.Geometry hopper = scene.Hopper.GetComponent<Shape>().NativeGeometry;
for (int frame = 1; frame <= 3; frame++)
{
    for (int i = 0; frame == 1 && i < 36; i++)
    {
        Vec2i vertex = new Vec2i(i / 6, i % 6);
        terrain1.setHeight(vertex, terrain1.getHeight(vertex) - 1);
    }
    foreach (agxTerrain.Terrain terrain in new[] { terrain1, terrain1, scene.Terrain2.Native })
    {
        ParticlePtr particle = terrain.getSoilSimulationInterface().getGranularBodySystem().createParticle();
        terrain.getToolCollection(scene.ShovelLoad.shovel.Native).getSoilParticleAggregate().getInnerBodyParticles().Add(particle);
    }
    for (int i = 0; i < frame; i++)
    {
        space.getParticleGeometryContacts().Add(new ParticleGeometryContactPtr(granular.createParticle(), hopper));
    }
    scene.RunFrame();
}
scene.Manager.ResetAllDeformableTerrainHeights();
