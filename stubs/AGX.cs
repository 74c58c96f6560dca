// Stand-in for AGX Dynamics and its Unity plug-in (AGXUnity, agx, agxSDK, agxCollide, agxTerrain), which are
// not to be had here: only the members this project calls. Nothing is simulated: the example or a test plays
// the physics by setting native terrain heights, adding particles to a shovel's soil aggregate and adding
// particle-geometry contacts to the space, and Simulation.DoStep hands that on as one step.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AGXUnity
{
    // The natives below are made on first use, so a component is always ready.
    public class ScriptComponent : MonoBehaviour
    {
        /// <summary>
        /// This only casts, while AGXUnity's version also runs the component's initialization once
        /// and gives null when that fails.
        /// </summary>
        public T GetInitialized<T>() where T : ScriptComponent => this as T;
    }

    public class Simulation : ScriptComponent
    {
        public class StepCallbackFunctions
        {
            public Action PostStepForward, SimulationPost;
        }

        public StepCallbackFunctions StepCallbacks { get; } = new();
        public agxSDK.Simulation Native { get; } = new();

        // The simulation of the live scene, added to it on first use.
        public static Simulation Instance => FindObjectsOfType<Simulation>().FirstOrDefault() ?? new GameObject().AddComponent<Simulation>();

        // The height changes made since the last step become this step's modified vertices and are written to
        // the Unity terrains, then the callbacks run, and this step's particle contacts are used up.
        public void DoStep()
        {
            foreach (Model.DeformableTerrain terrain in FindObjectsOfType<Model.DeformableTerrain>())
            {
                terrain.Native.step();
                foreach (agx.Vec2i index in terrain.Native.getModifiedVertices())
                {
                    terrain.WriteBack(index);
                }
            }
            StepCallbacks.PostStepForward?.Invoke();
            StepCallbacks.SimulationPost?.Invoke();
            Native.getSpace().getParticleGeometryContacts().Clear();
        }
    }
}

namespace AGXUnity.Model
{
    // Native vertex (x, y) is the Unity terrain's heights[res - 1 - y, res - 1 - x], and a native height is the
    // Unity height * heightmapScale.y + MaximumDepth.
    public class DeformableTerrain : ScriptComponent
    {
        agxTerrain.Terrain native;
        public float MaximumDepth = 20;

        public TerrainData TerrainData => GetComponent<Terrain>().terrainData;

        public agxTerrain.Terrain Native
        {
            get
            {
                if (native == null)
                {
                    TerrainData data = TerrainData;
                    int last = data.heightmapResolution - 1;
                    double[,] heights = new double[last + 1, last + 1];
                    foreach ((int x, int y) in Cells())
                    {
                        heights[x, y] = data.heights[last - y, last - x] * data.heightmapScale.y + MaximumDepth;
                    }
                    native = new agxTerrain.Terrain(heights);
                }
                return native;
            }
        }

        public void ResetHeights()
        {
            Native.resetHeights();
            foreach ((int x, int y) in Cells())
            {
                WriteBack(new agx.Vec2i(x, y));
            }
        }

        internal void WriteBack(agx.Vec2i index)
        {
            TerrainData data = TerrainData;
            int last = data.heightmapResolution - 1;
            data.heights[last - index.y, last - index.x] = (float)((Native.getHeight(index) - MaximumDepth) / data.heightmapScale.y);
        }

        IEnumerable<(int x, int y)> Cells()
        {
            int resolution = TerrainData.heightmapResolution;
            return Enumerable.Range(0, resolution * resolution).Select(i => (i / resolution, i % resolution));
        }
    }

    public class DeformableTerrainShovel : ScriptComponent
    {
        public agxTerrain.Shovel Native { get; } = new();
    }
}

namespace AGXUnity.Collide
{
    public class Shape : ScriptComponent
    {
        agxCollide.Geometry geometry;

        // Made on first use and added to the simulation's space.
        public agxCollide.Geometry NativeGeometry
        {
            get
            {
                if (geometry == null)
                {
                    geometry = new agxCollide.Geometry();
                    Simulation.Instance.Native.getSpace().add(geometry);
                }
                return geometry;
            }
        }
    }
}

namespace agx
{
    public record struct Vec2i(int x, int y);

    public class Uuid
    {
        readonly Guid value = Guid.NewGuid();
        public bool EqualWith(Uuid other) => other != null && value == other.value;
    }

    public class ParticlePtr
    {
        public uint id;
    }

    public class GranularBodySystem
    {
        readonly List<ParticlePtr> particles = new();
        uint nextId;

        public ParticlePtr createParticle()
        {
            ParticlePtr particle = new ParticlePtr { id = nextId++ };
            particles.Add(particle);
            return particle;
        }

        public ParticlePtr getParticle(uint id) => particles.Find(particle => particle.id == id);
        public void removeParticle(ParticlePtr particle) => particles.Remove(particle);
    }

    public class ParticleGeometryContactPtr
    {
        uint particleId;
        readonly uint geometryId;

        public ParticleGeometryContactPtr(ParticlePtr particle, agxCollide.Geometry geometry)
        {
            particleId = particle.id;
            geometryId = geometry.id;
        }

        public uint getGeometry() => geometryId;
        public uint getParticleId() => particleId;
        public void setParticleId(uint id) => particleId = id;
    }
}

namespace agxSDK
{
    public class Simulation
    {
        readonly agxCollide.Space space = new();
        public agxCollide.Space getSpace() => space;
    }
}

namespace agxCollide
{
    public class Geometry
    {
        readonly agx.Uuid uuid = new();
        internal uint id;
        public agx.Uuid getUuid() => uuid;
    }

    public class Space
    {
        readonly List<Geometry> geometries = new();
        readonly List<agx.ParticleGeometryContactPtr> contacts = new();

        public void add(Geometry geometry)
        {
            geometry.id = (uint)geometries.Count;
            geometries.Add(geometry);
        }

        public Geometry getGeometry(uint id) => geometries[(int)id];
        public List<agx.ParticleGeometryContactPtr> getParticleGeometryContacts() => contacts;
    }
}

namespace agxTerrain
{
    public class ModifiedVerticesVector : List<agx.Vec2i>
    {
    }

    public class Terrain
    {
        readonly double[,] heights, start;
        readonly HashSet<agx.Vec2i> changed = new();
        ModifiedVerticesVector modified = new();
        readonly Dictionary<Shovel, TerrainToolCollection> toolCollections = new();
        readonly SoilSimulationInterface soilSimulation = new();

        public Terrain(double[,] heights)
        {
            this.heights = heights;
            start = (double[,])heights.Clone();
        }

        public double getHeight(agx.Vec2i index) => heights[index.x, index.y];

        public void setHeight(agx.Vec2i index, double height)
        {
            heights[index.x, index.y] = height;
            changed.Add(index);
        }

        public ModifiedVerticesVector getModifiedVertices() => modified;

        public TerrainToolCollection getToolCollection(Shovel shovel)
        {
            if (!toolCollections.TryGetValue(shovel, out TerrainToolCollection collection))
            {
                collection = toolCollections[shovel] = new TerrainToolCollection();
            }
            return collection;
        }

        public SoilSimulationInterface getSoilSimulationInterface() => soilSimulation;

        internal void step()
        {
            modified = new ModifiedVerticesVector();
            modified.AddRange(changed);
            changed.Clear();
        }

        internal void resetHeights()
        {
            Array.Copy(start, heights, start.Length);
            changed.Clear();
        }
    }

    public class Shovel
    {
    }

    public class TerrainToolCollection
    {
        readonly SoilParticleAggregate aggregate = new();
        public SoilParticleAggregate getSoilParticleAggregate() => aggregate;
    }

    public class SoilParticleAggregate
    {
        readonly List<agx.ParticlePtr> innerBodyParticles = new();
        public List<agx.ParticlePtr> getInnerBodyParticles() => innerBodyParticles;
    }

    public class SoilSimulationInterface
    {
        readonly agx.GranularBodySystem granularBodySystem = new();
        public agx.GranularBodySystem getGranularBodySystem() => granularBodySystem;
    }
}
