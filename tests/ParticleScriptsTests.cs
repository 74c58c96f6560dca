/*
 * Checks the hopper and shovel-load behaviour by seeding particles and contacts into the scene,
 * running one frame, and reading back events, surviving particles and console output.
 */
using System.Collections.Generic;
using System.Linq;
using agx;
using agxCollide;
using AGXUnity.Collide;
using UnityEngine;
using Xunit;

public class ParticleScriptsTests : SceneTest
{
    [Fact]
    public void Hopper_CountsOnceAndRemovesEachParticleOnItsOwnGeometry()
    {
        GranularBodySystem granular = scene.Terrain1.Native.getSoilSimulationInterface().getGranularBodySystem();
        ParticlePtr[] particles = { granular.createParticle(), granular.createParticle(), granular.createParticle(), granular.createParticle() };
        Geometry hopper = scene.Hopper.GetComponent<Shape>().NativeGeometry;
        Geometry other = new GameObject().AddComponent<Shape>().NativeGeometry;
        List<ParticleGeometryContactPtr> contacts = AGXUnity.Simulation.Instance.Native.getSpace().getParticleGeometryContacts();
        // Three particles touch the hopper and one touches an unrelated geometry, so only three
        // should be counted and removed.
        contacts.AddRange(new ParticleGeometryContactPtr[] { new(particles[0], hopper), new(particles[1], hopper), new(particles[2], other), new(particles[3], hopper) });
        List<int> counts = new();
        scene.Hopper.OnMassVariation += counts.Add;

        scene.RunFrame();

        // Each hopper contact raises the event once with the running total, giving 1, 2, 3.
        Assert.Equal(new[] { 1, 2, 3 }, counts);
        // Only the particle on the other geometry is expected to survive.
        Assert.Equal(new[] { false, false, true, false }, new[] { 0u, 1u, 2u, 3u }.Select(id => granular.getParticle(id) != null));
    }

    [Fact]
    public void ShovelLoad_CountsTheShovelsParticlesOnEachTerrain_EveryFrame()
    {
        scene.PutIntoShovel(scene.Terrain1);
        scene.PutIntoShovel(scene.Terrain1);
        scene.PutIntoShovel(scene.Terrain2);

        // Console output is captured during the frame so the printed per-terrain counts can be
        // checked.
        string printed = Output(scene.RunFrame);

        Assert.Equal(2, scene.ShovelLoad.particlesInShovel.Length);
        // Two particles come from Terrain1 and one from Terrain2.
        Assert.Contains("p1  = 2 p2 1", printed);
    }
}
